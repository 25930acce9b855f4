// Stand-in for MvvmCross (main-thread dispatch): Xamarin.Forms' Device dispatcher when the platform is up, else inline.
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace MvvmCross.Base
{
    public static class MvxMainThread
    {
        /// <summary>True when Xamarin.Forms has platform services (Device.PlatformServices throws when it has none).</summary>
        private static bool HasPlatform
        {
            get
            {
                try { return Device.PlatformServices != null; }
                catch (InvalidOperationException) { return false; }
            }
        }

        /// <summary>Runs the work on the main thread: inline when already there or with no platform, else posted to it.</summary>
        public static Task ExecuteAsync(Func<Task> work)
        {
            if (!HasPlatform || !Device.IsInvokeRequired)
                return work();
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    await work();
                    done.SetResult(true);
                }
                catch (Exception ex)
                {
                    done.SetException(ex);
                }
            });
            return done.Task;
        }

        public static async Task<T> ExecuteAsync<T>(Func<Task<T>> work)
        {
            T result = default;
            await ExecuteAsync(async () => { result = await work(); });
            return result;
        }

        public static void Execute(Action action) => ExecuteAsync(() =>
        {
            action();
            return Task.CompletedTask;
        });
    }
}
