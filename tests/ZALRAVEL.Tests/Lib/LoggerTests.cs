/*
 * Checks that Logger's bug-report switch turns on full logging and later restores the levels given
 * to Init. The two levels Init receives are the ones asserted after switching back.
 */
using System.IO;
using MITEVEX.Utility.Core;
using Serilog;
using Serilog.Events;
using Xunit;

namespace ZALRAVEL.Tests.Lib
{
    public class LoggerTests
    {
        private class LevelCreator : ISerilogCreator
        {
            /// <summary>
            /// The created logger's minimum level follows Logger.LogLevel, so level changes made
            /// through Logger apply to it.
            /// </summary>
            public Serilog.ILogger Create() => new LoggerConfiguration().MinimumLevel.ControlledBy(Logger.LogLevel).CreateLogger();
        }

        [Fact]
        public void BugReportLogLevel_TurnsFullLogOnAndRestoresTheDefaults()
        {
            Logger.Init("T", Path.GetTempPath(), "t.log", "t.logcom", new LevelCreator(), SerilogConfig.e_LogEventLevel.Information, SerilogConfig.e_LogEventLevel.Warning, null);
            Assert.False(Logger.FullLog);

            Logger.BugReportLogLevel(true);
            Assert.True(Logger.FullLog);
            // In bug-report mode the second level, LogLevelCom, drops to Verbose.
            Assert.Equal(LogEventLevel.Verbose, Logger.LogLevelCom.MinimumLevel);

            Logger.BugReportLogLevel(false);
            Assert.False(Logger.FullLog);
            Assert.Equal(LogEventLevel.Information, Logger.LogLevel.MinimumLevel);
            Assert.Equal(LogEventLevel.Warning, Logger.LogLevelCom.MinimumLevel);
        }
    }
}
