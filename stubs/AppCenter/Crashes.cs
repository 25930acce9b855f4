// Stand-in for Microsoft.AppCenter.Crashes: errors are written to the trace log; no crash report is ever sent.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Microsoft.AppCenter.Crashes
{
    public class ErrorReport
    {
    }

    public class ErrorAttachmentLog
    {
        public string FileName { get; private set; }

        /// <summary>
        /// Keeps only the file name; the bytes and content type are dropped, whereas the App Center
        /// class carries them with the attachment.
        /// </summary>
        public static ErrorAttachmentLog AttachmentWithBinary(byte[] data, string filename, string contentType)
            => new ErrorAttachmentLog { FileName = filename };
    }

    public delegate IEnumerable<ErrorAttachmentLog> GetErrorAttachmentsCallback(ErrorReport report);

    public class SendingErrorReportEventArgs : EventArgs
    {
    }

    public class SentErrorReportEventArgs : EventArgs
    {
    }

    public class FailedToSendErrorReportEventArgs : EventArgs
    {
    }

    public delegate void SendingErrorReportEventHandler(object sender, SendingErrorReportEventArgs e);
    public delegate void SentErrorReportEventHandler(object sender, SentErrorReportEventArgs e);
    public delegate void FailedToSendErrorReportEventHandler(object sender, FailedToSendErrorReportEventArgs e);

    /// <summary>The callback and the report events are kept, but with no crash reports sent they are never called.</summary>
    public static class Crashes
    {
        public static GetErrorAttachmentsCallback GetErrorAttachments { get; set; }

        public static event SendingErrorReportEventHandler SendingErrorReport;
        public static event SentErrorReportEventHandler SentErrorReport;
        public static event FailedToSendErrorReportEventHandler FailedToSendErrorReport;

        public static void TrackError(Exception exception, IDictionary<string, string> properties = null, params ErrorAttachmentLog[] attachments)
        {
            var props = properties == null ? "" : " properties {" + string.Join(", ", properties.Select(p => p.Key + "=" + p.Value)) + "}";
            var files = attachments == null || attachments.Length == 0 ? "" : " attachments [" + string.Join(", ", attachments.Where(a => a != null).Select(a => a.FileName)) + "]";
            Trace.TraceError("AppCenter stand-in: TrackError " + exception?.GetType().Name + ": " + exception?.Message + props + files);
        }
    }
}
