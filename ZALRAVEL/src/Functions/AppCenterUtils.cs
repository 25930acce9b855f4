/*
 * Wires the App Center SDK into the app's own logger and attaches zipped local logs to error
 * reports. Start registers crash callbacks and then starts the SDK with Analytics and Crashes.
 * Both the crash attachment callback and TrackError get their attachments from the AttachLogs
 * property, which zips the most recent log again on each read. TrackError writes the error to the
 * local log before sending it, and neither TrackError nor AttachLogs lets an exception escape.
 */
using System;
using System.Collections.Generic;
using Microsoft.AppCenter.Crashes;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;

namespace ZALRAVEL.Functions
{
    public class AppCenterUtils
    {
        public static void Start(string appSecret)
        {
            // Runs when a crash report is prepared; the returned array comes from a fresh zip of
            // the latest log and is null when no zip was produced or zipping failed.
            Crashes.GetErrorAttachments = (report) =>
            {
                MITEVEX.Utility.Core.Logger.W("Attaching log and database: '" + MITEVEX.Utility.Core.Logger.DatabaseFullPath + "'");

                return AttachLogs;
            };

            Crashes.SendingErrorReport += (sender, e) =>
            {
                MITEVEX.Utility.Core.Logger.I("Sending crash report....");
            };

            Crashes.SentErrorReport += (sender, e) =>
            {
                MITEVEX.Utility.Core.Logger.I("Crash report sent OK");
            };

            Crashes.FailedToSendErrorReport += (sender, e) =>
            {
                MITEVEX.Utility.Core.Logger.E("Sending crash report failed", null);
            };

            // The callbacks are assigned before the SDK starts, so they are in place for any crash
            // report it handles once started.
            AppCenter.Start(appSecret, typeof(Analytics), typeof(Crashes));
        }

        /// <summary>
        /// Microsoft.AppCenter.Analytics.TrackEvent is limited to max 20 props because of max 5.800 byte for whole event
        /// nor arrays or aggregates are supported, only string
        /// Limits can be seen at https://docs.microsoft.com/it-it/appcenter/diagnostics/limits
        /// </summary>
        public static void TrackError(string @class, string message, Exception ex, bool attachLog = false, Dictionary<string, string> props = null, [CallerMemberName] string method = "")
        {
            // Any failure, including one inside Crashes.TrackError, is caught and written to the
            // local log, so callers never see an exception from tracking.
            try
            {
                MITEVEX.Utility.Core.Logger.E(message, ex, @class + "." + method);

                Microsoft.AppCenter.Crashes.ErrorAttachmentLog[] logs = null;

                if (attachLog)
                    logs = AppCenterUtils.AttachLogs;

                // Chooses the overload from the optional parts that exist: with attachLog false or
                // no zip available, logs stays null and only props, if given, are sent.
                if ((null != props) && (null != logs))
                    Crashes.TrackError(ex, props, logs);
                else if (null != props)
                    Crashes.TrackError(ex, props);
                else if (null != logs)
                    Crashes.TrackError(ex, null, logs);
                else
                    Crashes.TrackError(ex);

                MITEVEX.Utility.Core.Logger.W("Error tracked OK", @class + "." + method);

            }
            catch (Exception ex2)
            {
                MITEVEX.Utility.Core.Logger.E("Error tracking error '" + message + "'", ex2, @class + "." + method);
            }

        }

        /// <summary>
        /// get the most recent local log
        /// </summary>
        public static ErrorAttachmentLog[] AttachLogs
        {
            get
            {
                // Stays null unless a non-blank zip path is returned, so callers receive null
                // rather than an empty array when there is nothing to attach.
                ErrorAttachmentLog[] ret = null;

                try
                {
                    using (var logZipper = new MITEVEX.Utility.Core.LogZipper())
                    {
                        string zip = logZipper.ZipLastLog(false, false, false);

                        MITEVEX.Utility.Core.Logger.W("Attaching '" + zip + "'");

                        if (!string.IsNullOrWhiteSpace(zip))
                        {
                            MITEVEX.Utility.Core.Logger.W("Attaching " + zip);

                            string filename = Path.GetFileName(zip);
                            string mimeType = "application/octet-stream";

                            // The whole zip is read into memory and sent as one binary attachment
                            // under its own file name with a generic binary MIME type.
                            var attachment = ErrorAttachmentLog.AttachmentWithBinary(File.ReadAllBytes(zip), filename, mimeType);
                            ret = new ErrorAttachmentLog[] { attachment };
                        }
                    }
                }
                catch (Exception ex)
                {
                    MITEVEX.Utility.Core.Logger.E("Can't attach", ex);
                }

                return ret;
            }
        }


    }
}
