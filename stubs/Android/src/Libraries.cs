// Stand-in for the Android parts of the libraries ZALRAVEL.Droid and MITEVEX.Log.Droid use: Syncfusion's popup renderer, Serilog's AndroidLog sink, Xamarin.Essentials' Platform.
using System;
using System.IO;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Display;

namespace Syncfusion.XForms.Android.PopupLayout
{
    /// <summary>Nothing is rendered here, so there is no renderer to register.</summary>
    public static class SfPopupLayoutRenderer
    {
        public static void Init(object context)
        {
        }
    }
}

namespace Serilog
{
    public static class LoggerConfigurationMonoAndroidExtensions
    {
        /// <summary>Writes each event to the Android log (logcat), formatted by outputTemplate.</summary>
        public static LoggerConfiguration AndroidLog(this LoggerSinkConfiguration sinkConfiguration, LogEventLevel restrictedToMinimumLevel = LevelAlias.Minimum,
            string outputTemplate = "[{Level}] {Message:l{NewLine:l}{Exception:l}", IFormatProvider formatProvider = null)
        {
            return sinkConfiguration.Sink(new AndroidLogSink(new MessageTemplateTextFormatter(outputTemplate, formatProvider)), restrictedToMinimumLevel);
        }

        private sealed class AndroidLogSink : ILogEventSink
        {
            private readonly MessageTemplateTextFormatter _Formatter;

            public AndroidLogSink(MessageTemplateTextFormatter formatter)
            {
                _Formatter = formatter;
            }

            public void Emit(LogEvent logEvent)
            {
                var text = new StringWriter();
                _Formatter.Format(logEvent, text);
                var tag = logEvent.Properties.TryGetValue("SourceContext", out var source) ? (source as ScalarValue)?.Value?.ToString() : null;
                var priority = logEvent.Level switch
                {
                    LogEventLevel.Verbose => global::Android.Util.LogPriority.Verbose,
                    LogEventLevel.Debug => global::Android.Util.LogPriority.Debug,
                    LogEventLevel.Information => global::Android.Util.LogPriority.Info,
                    LogEventLevel.Warning => global::Android.Util.LogPriority.Warn,
                    LogEventLevel.Error => global::Android.Util.LogPriority.Error,
                    _ => global::Android.Util.LogPriority.Assert,
                };
                global::Android.Util.Log.WriteLine(priority, tag ?? "mono-stdout", text.ToString().TrimEnd('\r', '\n'));
            }
        }
    }
}

namespace Xamarin.Essentials
{
    /// <summary>Essentials' hook into the Android activity: it keeps the current activity.</summary>
    public static class Platform
    {
        public static global::Android.App.Activity CurrentActivity { get; private set; }

        public static void Init(global::Android.App.Activity activity, global::Android.OS.Bundle bundle)
        {
            CurrentActivity = activity;
        }

        /// <summary>Permission requests are answered at once by the Essentials stand-in, so none is pending here.</summary>
        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, global::Android.Content.PM.Permission[] grantResults)
        {
        }
    }
}
