// Stand-in for Android starting the app: the program's start command.
using System;
using System.Runtime.InteropServices;
using Android.App;

namespace Launcher
{
    /// <summary>
    /// Starts the app as Android does (application context, MainActivity through OnCreate,
    /// OnStart and OnResume, the main thread's loop) and keeps it running until Ctrl+C or SIGTERM,
    /// which take MainActivity through OnPause, OnStop and OnDestroy.
    /// </summary>
    public static class Program
    {
        public static int Main()
        {
            ActivityHost host;
            try
            {
                host = ActivityHost.Start<ZALRAVEL.Droid.MainActivity>();
            }
            catch (InvalidOperationException ex)
            {
                Console.Error.WriteLine(ex.InnerException ?? ex);
                return 1;
            }
            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop))
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop))
            {
                host.WaitForExit();
            }
            return host.Crash == null ? 0 : 1;

            void Stop(PosixSignalContext context)
            {
                context.Cancel = true;
                host.Stop();
            }
        }
    }
}
