/*
 * Enums numbered like Serilog's own level and rolling-interval enums, which lets Logger cast
 * levels straight across.
 */
namespace MITEVEX.Utility.Core
{
  public class SerilogConfig
  {
    public enum e_LogEventLevel
    {
      Verbose = 0,
      Debug = 1,
      Information = 2,
      Warning = 3,
      Error = 4,
      Fatal = 5
    }
    public enum e_RollingInterval
    {
      Infinite = 0,
      Year = 1,
      Month = 2,
      Day = 3,
      Hour = 4,
      Minute = 5,
    }
  }
}
