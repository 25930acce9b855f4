// Stand-in for Android.OS: bundles, the build version, and the main thread's message loop.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Android.OS
{
    public enum BuildVersionCodes
    {
        O = 26,
        P = 28,
        Q = 29,
    }

    public class Build : Java.Lang.Object
    {
        public class VERSION : Java.Lang.Object
        {
            /// <summary>The simulated phone runs Android 9 (Pie).</summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.P;
        }
    }

    /// <summary>A map of string keys to values, as intents carry their extras.</summary>
    public sealed class Bundle : Java.Lang.Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public string GetString(string key) => _values.TryGetValue(key, out var value) ? value as string : null;

        public void PutString(string key, string value) => _values[key] = value;
    }

    public sealed class ParcelUuid : Java.Lang.Object
    {
        public ParcelUuid(Java.Util.UUID uuid)
        {
            Uuid = uuid;
        }

        public Java.Util.UUID Uuid { get; }

        public static ParcelUuid FromString(string uuid) => new ParcelUuid(Java.Util.UUID.FromString(uuid));

        public override string ToString() => Uuid.ToString();
    }

    /// <summary>
    /// A thread's message queue. Loop runs the posted work on its own thread, with a
    /// SynchronizationContext that posts back to it, until Quit. An exception that escapes a
    /// message ends the loop, as an uncaught exception on Android's main thread ends the app.
    /// </summary>
    public sealed class Looper : Java.Lang.Object
    {
        [ThreadStatic]
        private static Looper _Current;

        private readonly BlockingCollection<Action> _Queue = new BlockingCollection<Action>();

        private Looper()
        {
            Thread = Thread.CurrentThread;
        }

        public static Looper MainLooper { get; private set; }

        public Thread Thread { get; }

        public bool IsCurrentThread => Thread.CurrentThread == Thread;

        /// <summary>The exception that ended the loop, or null.</summary>
        public Exception Crash { get; private set; }

        public static Looper MyLooper() => _Current;

        public static void Prepare()
        {
            if (_Current != null)
                throw new InvalidOperationException("Only one Looper may be created per thread");
            _Current = new Looper();
        }

        public static void PrepareMainLooper()
        {
            Prepare();
            MainLooper = _Current;
        }

        public static void Loop()
        {
            var looper = _Current ?? throw new InvalidOperationException("No Looper; Looper.Prepare() wasn't called on this thread.");
            SynchronizationContext.SetSynchronizationContext(new LooperSynchronizationContext(looper));
            foreach (var message in looper._Queue.GetConsumingEnumerable())
            {
                try
                {
                    message();
                }
                catch (Exception ex)
                {
                    looper.Crash = ex;
                    Android.Util.Log.Error("AndroidRuntime", $"FATAL EXCEPTION: {looper.Thread.Name}\n{ex}");
                    looper.Quit();
                }
            }
            // Unlike Android, where MyLooper and MainLooper stay set after the loop ends, this
            // stub clears both, so Prepare can be called again on the same thread.
            if (MainLooper == looper)
                MainLooper = null;
            _Current = null;
        }

        /// <summary>
        /// Messages already queued still run before Loop returns, because the consuming enumeration
        /// drains the queue after CompleteAdding; Android's quit() instead drops pending messages
        /// that have not been delivered.
        /// </summary>
        public void Quit() => _Queue.CompleteAdding();

        internal bool Enqueue(Action message)
        {
            try
            {
                _Queue.Add(message);
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        private sealed class LooperSynchronizationContext : SynchronizationContext
        {
            private readonly Looper _Looper;

            public LooperSynchronizationContext(Looper looper)
            {
                _Looper = looper;
            }

            public override void Post(SendOrPostCallback d, object state) => _Looper.Enqueue(() => d(state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (_Looper.IsCurrentThread)
                {
                    d(state);
                    return;
                }
                using (var done = new ManualResetEventSlim())
                {
                    Exception error = null;
                    if (!_Looper.Enqueue(() => { try { d(state); } catch (Exception ex) { error = ex; } finally { done.Set(); } }))
                        throw new InvalidOperationException("The looper has quit");
                    done.Wait();
                    if (error != null)
                        throw error;
                }
            }

            public override SynchronizationContext CreateCopy() => this;
        }
    }

    /// <summary>Posts work to a Looper's thread.</summary>
    public class Handler : Java.Lang.Object
    {
        private readonly Looper _Looper;

        public Handler(Looper looper)
        {
            _Looper = looper;
        }

        public bool Post(Action action) => _Looper.Enqueue(action);

        /// <summary>
        /// Always returns true, even when the looper has quit, unlike Android, which returns false
        /// if the message can't be queued; here an enqueue that fails after the delay is silently
        /// lost.
        /// </summary>
        public bool PostDelayed(Action action, long delayMillis)
        {
            System.Threading.Tasks.Task.Delay(TimeSpan.FromMilliseconds(delayMillis)).ContinueWith(_ => _Looper.Enqueue(action));
            return true;
        }
    }
}
