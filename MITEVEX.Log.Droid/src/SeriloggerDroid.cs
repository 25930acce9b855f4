/*
 * Builds the Android Serilog logger and installs it as the global Serilog.Log.Logger. Events are
 * routed by whether they carry a "COM" property: those without it go to logcat and the main file
 * under Logger.LogLevel, and those with it go to logcat and a separate file under
 * Logger.LogLevelCom.
 */
using Serilog;
using Serilog.Events;
using MITEVEX.Utility.Core;

namespace MITEVEX.Log.Droid
{
    public class SeriloggerDroid : ISerilogCreator
    {
        /// <summary>
        /// 20 * 1024 * 1024 = 20,971,520 bytes per file.
        /// </summary>
        public long FileSizeLimit => 20 * 1024 * 1024;

        /// <summary>
        /// Each file sink keeps at most two files and deletes older rolled ones.
        /// </summary>
        public int FileCountLimit => 2;

        public ILogger Create()
        {
   
            // The root minimum is Verbose so only each sub-logger's level switch decides what
            // passes; the opposite COM filters send each event to exactly one sink pair.
            var serilog = new LoggerConfiguration()
                .MinimumLevel.Verbose()
                .Enrich.WithProperty("SourceContext", Logger.Prefix)
                .WriteTo.Logger(
                    lc => lc.WriteTo.AndroidLog(
                        LogEventLevel.Verbose,
                        Logger.OutputTemplate,
                        null)
                            .MinimumLevel.ControlledBy(Logger.LogLevel)
                            .Filter.ByExcluding(e => e.Properties.ContainsKey("COM")),
                         LogEventLevel.Verbose)
                .WriteTo.Logger(
                    lc => lc.WriteTo.AndroidLog(
                        LogEventLevel.Verbose,
                        Logger.OutputTemplate,
                        null)
                            .MinimumLevel.ControlledBy(Logger.LogLevelCom)
                            .Filter.ByIncludingOnly(e => e.Properties.ContainsKey("COM")),
                        LogEventLevel.Verbose)
            
                .WriteTo.Logger(
                    lc => lc.WriteTo.File(Logger.FullPath, LogEventLevel.Verbose, Logger.OutputTemplate, rollingInterval: (RollingInterval) Logger.RollingInterval, retainedFileCountLimit: FileCountLimit, fileSizeLimitBytes: FileSizeLimit)
                            .MinimumLevel.ControlledBy(Logger.LogLevel)
                            .Filter.ByExcluding(e => e.Properties.ContainsKey("COM")),
                    LogEventLevel.Verbose)
                .WriteTo.Logger(
                    lc => lc.WriteTo.File(Logger.FullPathCom, LogEventLevel.Verbose, Logger.OutputTemplate, rollingInterval: (RollingInterval) Logger.RollingInterval, retainedFileCountLimit: FileCountLimit, fileSizeLimitBytes: FileSizeLimit)
                            .MinimumLevel.ControlledBy(Logger.LogLevelCom)
                            .Filter.ByIncludingOnly(e => e.Properties.ContainsKey("COM")),
                    LogEventLevel.Verbose)
                .CreateLogger();

            // Set before the writes below so the start markers reach these sinks.
            Serilog.Log.Logger = serilog;
            // Fatal passes any level switch, so this separator always marks a new start; it has no
            // COM property, so only the main sinks get it.
            Serilog.Log.Fatal("");
            Serilog.Log.Fatal("---");
            Serilog.Log.Fatal("");
            // Both lines go to the main sinks only, and show only at Verbose.
            Serilog.Log.Verbose("Started new serilogger {SeriloggerDroid} on file {File}", this, Logger.FullPath);
            Serilog.Log.Verbose("Started new serilogger {SeriloggerDroid} on file {File}", this, Logger.FullPathCom);

            return serilog;
        }
    }
}
