namespace MITEVEX.Utility.Core
{
  /// <summary>
  /// Builds the platform's Serilog logger; Logger calls Create when it first logs.
  /// </summary>
  public interface ISerilogCreator
  {
    Serilog.ILogger Create();
  }
}
