// Stand-in for Android's process start and activity manager: runs one app's main thread and its activities.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Android.Content;
using Android.OS;

namespace Android.App
{
    /// <summary>
    /// Plays Android's part for one app: creates the application context, runs the main thread's
    /// loop, takes activities through their lifecycle (OnCreate, OnStart, OnResume … OnDestroy) on
    /// that thread and answers the system screens an activity starts for a result.
    /// </summary>
    public sealed class ActivityHost
    {
        private readonly List<Activity> _Stack = new List<Activity>();
        private readonly ManualResetEventSlim _Started = new ManualResetEventSlim();
        private readonly ManualResetEventSlim _Exited = new ManualResetEventSlim();
        private readonly CancellationTokenSource _Exiting = new CancellationTokenSource();
        private Looper _Looper;

        private ActivityHost()
        {
        }

        public Application Application { get; private set; }

        /// <summary>The activity on top, or null.</summary>
        public Activity Activity
        {
            get
            {
                lock (_Stack)
                    return _Stack.Count > 0 ? _Stack[_Stack.Count - 1] : null;
            }
        }

        /// <summary>The exception that ended the main thread, or null.</summary>
        public Exception Crash => _Looper?.Crash;

        /// <summary>
        /// Starts the app on a new main thread with TActivity as the launched activity (intent
        /// action MAIN unless an intent is given), and returns once it has been resumed.
        /// </summary>
        public static ActivityHost Start<TActivity>(Intent intent = null) where TActivity : Activity
        {
            var host = new ActivityHost();
            var launch = intent ?? new Intent(Intent.ActionMain, null, null, typeof(TActivity));
            var thread = new Thread(() => host.Main(launch)) { Name = "main", IsBackground = true };
            thread.Start();
            host._Started.Wait();
            if (host.Crash != null)
                throw new InvalidOperationException("The app stopped at start", host.Crash);
            return host;
        }

        /// <summary>Runs the action on the main thread.</summary>
        public bool Post(Action action) => _Looper.Enqueue(action);

        /// <summary>Runs the function on the main thread and waits for its result.</summary>
        public T Invoke<T>(Func<T> func)
        {
            if (_Looper.IsCurrentThread)
                return func();
            T result = default;
            using (var done = new ManualResetEventSlim())
            {
                Exception error = null;
                if (!Post(() => { try { result = func(); } catch (Exception ex) { error = ex; } finally { done.Set(); } }))
                    throw new InvalidOperationException("The app isn't running");
                done.Wait();
                if (error != null)
                    throw new TargetInvocationException(error);
            }
            return result;
        }

        /// <summary>The user leaves the app (Home): the activity on top goes through OnPause and OnStop.</summary>
        public void Background() => Invoke(() =>
        {
            Activity.PerformPause();
            Activity.PerformStop();
            return 0;
        });

        /// <summary>The user comes back to the app: the activity on top goes through OnRestart, OnStart and OnResume.</summary>
        public void Foreground() => Invoke(() =>
        {
            Activity.PerformRestart();
            Activity.PerformStart();
            Activity.PerformResume();
            return 0;
        });

        /// <summary>Takes every activity through OnPause, OnStop and OnDestroy and ends the main thread.</summary>
        public void Stop()
        {
            Post(() =>
            {
                lock (_Stack)
                {
                    for (int i = _Stack.Count - 1; i >= 0; i--)
                    {
                        var activity = _Stack[i];
                        if (activity.Resumed)
                            activity.PerformPause();
                        if (i == _Stack.Count - 1)
                            activity.PerformStop();
                        activity.PerformDestroy();
                    }
                    _Stack.Clear();
                }
                _Looper.Quit();
            });
            if (!_Looper.IsCurrentThread)
                WaitForExit();
        }

        /// <summary>Blocks until the main thread has ended, by Stop or by a crash.</summary>
        public void WaitForExit() => _Exited.Wait();

        private void Main(Intent launch)
        {
            try
            {
                Looper.PrepareMainLooper();
                _Looper = Looper.MyLooper();
                Application = new Application();
                Application.Phone.Host = this;
                Application.SetCurrent(Application);
                _Looper.Enqueue(() =>
                {
                    Application.OnCreate();
                    _ = Firebase.Messaging.FirebaseMessaging.DeliverAsync(launch.ComponentType.Assembly, _Exiting.Token);
                    Launch(launch, null, -1);
                    _Started.Set();
                });
                Looper.Loop();
            }
            finally
            {
                _Exiting.Cancel();
                _Started.Set();
                _Exited.Set();
            }
        }

        internal void StartActivity(Intent intent, Activity caller, int requestCode)
        {
            if (intent.ComponentType == null && !IsSystemScreen(intent.Action))
                throw new ActivityNotFoundException($"No Activity found to handle Intent {{ act={intent.Action} }}");
            Post(() => Launch(intent, caller, requestCode));
        }

        internal void FinishActivity(Activity activity)
        {
            Post(() =>
            {
                lock (_Stack)
                {
                    int index = _Stack.IndexOf(activity);
                    if (index < 0)
                        return;
                    bool top = index == _Stack.Count - 1;
                    if (activity.Resumed)
                        activity.PerformPause();
                    _Stack.RemoveAt(index);
                    if (top && _Stack.Count > 0)
                    {
                        var below = _Stack[_Stack.Count - 1];
                        below.PerformRestart();
                        below.PerformStart();
                        below.PerformResume();
                    }
                    activity.PerformStop();
                    activity.PerformDestroy();
                }
            });
        }

        private static bool IsSystemScreen(string action) =>
            action == Android.Bluetooth.BluetoothAdapter.ActionRequestEnable || action == Android.Provider.Settings.ActionLocationSourceSettings;

        private void Launch(Intent intent, Activity caller, int requestCode)
        {
            if (intent.ComponentType == null)
            {
                ShowSystemScreen(intent, caller, requestCode);
                return;
            }

            lock (_Stack)
            {
                var top = _Stack.Count > 0 ? _Stack[_Stack.Count - 1] : null;
                var mode = intent.ComponentType.GetCustomAttribute<ActivityAttribute>()?.LaunchMode;
                var existing = mode == Android.Content.PM.LaunchMode.SingleTask ? _Stack.Find(a => a.GetType() == intent.ComponentType) : null;
                if (existing != null)
                {
                    // A single-task activity comes back to the top: those above it are destroyed
                    // and it gets the new intent.
                    if (top.Resumed)
                        top.PerformPause();
                    for (int i = _Stack.Count - 1; _Stack[i] != existing; i--)
                    {
                        _Stack[i].PerformStop();
                        _Stack[i].PerformDestroy();
                        _Stack.RemoveAt(i);
                    }
                    if (existing != top)
                    {
                        existing.PerformRestart();
                        existing.PerformStart();
                    }
                    existing.PerformNewIntent(intent);
                    existing.PerformResume();
                    return;
                }

                var activity = (Activity) Activator.CreateInstance(intent.ComponentType);
                activity.Intent = intent;
                if (top?.Resumed == true)
                    top.PerformPause();
                _Stack.Add(activity);
                activity.PerformCreate(null);
                activity.PerformStart();
                activity.PerformResume();
                if (top != null)
                {
                    top.PerformStop();
                    if (top.IsFinishing || top.GetType().GetCustomAttribute<ActivityAttribute>()?.NoHistory == true)
                    {
                        top.PerformDestroy();
                        _Stack.Remove(top);
                    }
                }
            }
        }

        /// <summary>
        /// The screens the system shows for an intent with no activity class: the user accepts
        /// (Bluetooth is switched on, location is turned on) and the caller gets Result.Ok.
        /// </summary>
        private void ShowSystemScreen(Intent intent, Activity caller, int requestCode)
        {
            if (caller?.Resumed == true)
                caller.PerformPause();
            if (intent.Action == Android.Bluetooth.BluetoothAdapter.ActionRequestEnable)
                ((Android.Bluetooth.BluetoothManager) Application.GetSystemService(Context.BluetoothService)).Adapter.Enable();
            else if (intent.Action == Android.Provider.Settings.ActionLocationSourceSettings)
                ((Android.Locations.LocationManager) Application.GetSystemService(Context.LocationService)).SetGpsEnabled(true);
            if (caller != null)
            {
                if (requestCode >= 0)
                    caller.PerformActivityResult(requestCode, Result.Ok, null);
                caller.PerformResume();
            }
        }
    }
}

namespace Android.Content
{
    public class ActivityNotFoundException : Exception
    {
        public ActivityNotFoundException(string message) : base(message)
        {
        }
    }
}
