/*
 * Static front over Serilog with a general logger and a communication logger, which is the same
 * logger tagged with a COM property. Init only stores folder, file names, levels and the
 * ISerilogCreator; Create builds the loggers lazily, and every logging method calls it first.
 * BugReportStart closes them and blocks re-creation until BugReportStop rebuilds them and restores
 * the default levels. While no logger exists, the text methods print to the console and the
 * byte-dump methods IS, DS, VS and WS drop their output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Serilog;
using static MITEVEX.Utility.Core.SerilogConfig;

namespace MITEVEX.Utility.Core
{
  public class Logger
  {
    public static string OutputTemplate = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] ({Caller}) {Message:lj}{NewLine}{Exception}";
    public static string PropertyNameCaller = "Caller";
    private static ISerilogCreator _LogCreator = null;
    private static Serilog.ILogger _Log = null;
    private static Serilog.ILogger _LogComm = null;
    /// <summary>
    /// True between BugReportStart and BugReportStop; Create does nothing while it is set.
    /// </summary>
    private static bool _Reporting = false;
    /// <summary>
    /// Levels given to Init, put back by BugReportLogLevel(false).
    /// </summary>
    private static Serilog.Events.LogEventLevel _DefaultLevel;
    private static Serilog.Events.LogEventLevel _DefaultLevelCom;
    public static string Folder;
    public static string File;
    public static string FileCom;
    /// <summary>
    /// Both paths need Init first, as Path.Combine throws on a null Folder.
    /// </summary>
    public static string FullPath { get { return Path.Combine(Folder, File); } }
    public static string FullPathCom { get { return Path.Combine(Folder, FileCom); } }
    public static Serilog.Core.LoggingLevelSwitch LogLevel;
    public static Serilog.Core.LoggingLevelSwitch LogLevelCom;
    public static SerilogConfig.e_RollingInterval RollingInterval;
    public static string Prefix;
    public static string DatabaseFullPath;
    /// <summary>
    /// False when no logger exists yet, since Create is not called here.
    /// </summary>
    public static bool Verbose { get { return _Log?.IsEnabled(Serilog.Events.LogEventLevel.Verbose) ?? false; } }
    public static bool VerboseCom { get { return _LogComm?.IsEnabled(Serilog.Events.LogEventLevel.Verbose) ?? false; } }
    /// <summary>
    /// Stores settings only and creates no logger; it must run before BugReportLogLevel or FullLog,
    /// which dereference the level switches made here. Levels are cast by number because
    /// e_LogEventLevel uses Serilog's values, so Warning (3) maps to Serilog's Warning.
    /// </summary>
    public static void Init(string prefix, string folder, string logFileName, string logFileNameCom, ISerilogCreator logCreator, e_LogEventLevel level, e_LogEventLevel levelCom, string databaseFullPath)
    {
      Folder = folder;
      File = logFileName;
      FileCom = logFileNameCom;
      _DefaultLevel = (Serilog.Events.LogEventLevel)level;
      _DefaultLevelCom = (Serilog.Events.LogEventLevel)levelCom;
      LogLevel = new Serilog.Core.LoggingLevelSwitch((Serilog.Events.LogEventLevel)(e_LogEventLevel)level);
      LogLevelCom = new Serilog.Core.LoggingLevelSwitch((Serilog.Events.LogEventLevel)(e_LogEventLevel)levelCom);
      Prefix = prefix;
      RollingInterval = e_RollingInterval.Day;
      _LogCreator = logCreator;
      DatabaseFullPath = databaseFullPath;
    }
    /// <summary>
    /// Makes both fields Serilog's global logger, so communication entries carry no COM property;
    /// Create then leaves them alone because _Log is already set.
    /// </summary>
    public static void InitASP()
    {
      _Log = Serilog.Log.Logger;
      _LogComm = Serilog.Log.Logger;
    }
    /// <summary>
    /// Raises both switches to Verbose, or with false puts back the Init levels; the notice is
    /// written at Fatal level before the change.
    /// </summary>
    public static void BugReportLogLevel(bool activate = true)
    {
      Logger.F("Activating full log {FullLog}", activate);
      if (activate)
      {
        LogLevel.MinimumLevel = (Serilog.Events.LogEventLevel)e_LogEventLevel.Verbose;
        LogLevelCom.MinimumLevel = (Serilog.Events.LogEventLevel)e_LogEventLevel.Verbose;
      }
      else
      {
        LogLevel.MinimumLevel = _DefaultLevel;
        LogLevelCom.MinimumLevel = _DefaultLevelCom;
      }
    }
    public static bool FullLog { get { return LogLevel.MinimumLevel == Serilog.Events.LogEventLevel.Verbose; } }
    /// <summary>
    /// Call order is BugReportStart, work on the log files, then BugReportStop, as LogZipper does
    /// in a finally block so logging always resumes.
    /// </summary>
    public static void BugReportStart()
    {
      Logger._Reporting = true;
      Close();
    }
    public static void BugReportStop()
    {
      Logger._Reporting = false;
      // Create must come after clearing _Reporting, or it would return without building the
      // logger.
      Create();
      BugReportLogLevel(false);
    }
    public static Serilog.ILogger CallerLogger(string caller) { return _Log?.ForContext(PropertyNameCaller, caller); }
    private static void Create()
    {
      if (Logger._Reporting)
        return;
      // If the creator is missing or returns null, _Log stays null and the next logging call tries
      // again.
      if (_Log == null)
      {
        _Log = _LogCreator?.Create();
        _LogComm = _Log?.ForContext("COM", true);
      }
    }
    private static void Close()
    {
      // Flushes Serilog's static Log.Logger and drops both cached loggers so the next Create
      // builds new ones.
      Serilog.Log.CloseAndFlush();
      _Log = null;
      _LogComm = null;
    }
    public static void V(string template, params object[] propertyValues)
    {
      Create();
      if (_Log == null)
      {
        System.Console.WriteLine("AASWXX.V: " + template + (propertyValues == null ? "" : string.Join(",", propertyValues)));
        return;
      }
      _Log?.Verbose(template, propertyValues);
    }
    public static void i(string template, params object[] propertyValues)
    {
      Create();
      if (_Log == null)
      {
        System.Console.WriteLine("AASWXX.i: " + template + (propertyValues == null ? "" : string.Join(",", propertyValues)));
        return;
      }
      _Log?.Information(template, propertyValues);
    }
    public static void E(Exception ex, string template, params object[] propertyValues)
    {
      Create();
      if (_Log == null)
      {
        System.Console.WriteLine("AASWXX.E: " + template + (propertyValues == null ? "" : string.Join(",", propertyValues)));
        return;
      }
      _Log?.Error(ex, template, propertyValues);
    }
    /// <summary>
    /// The message is appended to a template starting with {Callerz}, which the calling member's
    /// name from CallerMemberName fills; any braces inside message are read as template holes.
    /// </summary>
    public static void I(string message, [CallerMemberName] string caller = "")
    {
      Create();
      if (_Log == null)
      {
        System.Console.WriteLine("AASWXX.I: " + caller + ": " + message);
        return;
      }
      _Log?.Information("{Callerz}." + message, caller);
    }
    public static void D(string message, [CallerMemberName] string caller = "")
    {
      Create();
      if (_Log == null)
      {
        System.Console.WriteLine("AASWXX.D: " + caller + ": " + message);
        return;
      }
      _Log?.Debug("{Callerz}." + message, caller);
    }
    public static void W(string message, [CallerMemberName] string caller = "")
    {
      Create();
      if (_Log == null)
      {
        System.Console.WriteLine("AASWXX.W: " + caller + ": " + message);
        return;
      }
      _Log?.Warning("{Callerz}." + message, caller);
    }
    public static void E(string message, Exception ex = null, [CallerMemberName] string caller = "")
    {
      Create();
      if (_Log == null)
      {
        System.Console.WriteLine("AASWXX.E: " + caller + ": " + message + ". " + ex);
        return;
      }
      _Log?.Error(ex, "{Callerz}." + message, caller);
    }
    /// <summary>
    /// Writes at Fatal, the highest level, so it passes any minimum level set on the switches.
    /// </summary>
    public static void F(string template, params object[] propertyValues)
    {
      Create();
      if (_Log == null)
      {
        System.Console.WriteLine("AASWXX.F: " + template + (propertyValues == null ? "" : string.Join(",", propertyValues)));
        return;
      }
      _Log?.Fatal(template, propertyValues);
    }
    /// <summary>
    /// Unlike the text methods there is no console fallback: when no logger exists the dump is
    /// dropped; cut goes to Utility.Stringify with the bytes.
    /// </summary>
    public static void IS(string msg, byte[] comm, int? cut = null, [CallerMemberName] string caller = "")
    {
      Create();
      _LogComm?.Information("{Callerz}." + msg + ": {Raw}", caller, Utility.Stringify(comm, cut));
    }
    public static void DS(string msg, byte[] comm, int? cut = null, [CallerMemberName] string caller = "")
    {
      Create();
      _LogComm?.Debug("{Callerz}." + msg + ": {Raw}", caller, Utility.Stringify(comm, cut));
    }
    public static void VS(string msg, byte[] comm, int? cut = null, [CallerMemberName] string caller = "")
    {
      Create();
      _LogComm?.Verbose("{Callerz}." + msg + ": {Raw}", caller, Utility.Stringify(comm, cut));
    }
    public static void WS(string msg, byte[] comm, int? cut = null, [CallerMemberName] string caller = "")
    {
      Create();
      _LogComm?.Warning("{Callerz}." + msg + ": {Raw}", caller, Utility.Stringify(comm, cut));
    }
    /// <summary>
    /// Checks _Log but writes to _LogComm, which Create derives from _Log; Stringify gets no cut
    /// here.
    /// </summary>
    public static void ES(string msg, byte[] comm, Exception ex = null, [CallerMemberName] string caller = "")
    {
      Create();
      if (_Log == null)
      {
        System.Console.WriteLine("AASWXX.ES: " + caller + ": " + msg + ". " + ex);
        return;
      }
      _LogComm?.Error(ex, "{Callerz}." + msg + ": {Raw}", caller, Utility.Stringify(comm));
    }
    /// <summary>
    /// Keeps the first cut characters and appends "..." only when longer: with cut 10 a
    /// 16-character token gives its first 10 plus "...", while a 10-character token or null comes
    /// back unchanged.
    /// </summary>
    public static string TrimToken(string token, int cut = 10)
    {
      return token?.Length > cut ? token.Remove(cut) + "..." : token;
    }
  }
}
