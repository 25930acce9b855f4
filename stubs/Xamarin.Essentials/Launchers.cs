// Stand-in for Xamarin.Essentials Browser and Email: no browser or mail app here, so each request is logged.
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Browser
    {
        public static Task OpenAsync(string uri)
        {
            // Any text is logged as given, whereas Xamarin.Essentials first parses it as a Uri and
            // throws on an invalid one.
            Trace.TraceInformation("Browser stand-in: open " + uri);
            return Task.CompletedTask;
        }
    }

    public class EmailAttachment
    {
        public EmailAttachment(string fullPath)
        {
            FullPath = fullPath;
        }

        public string FullPath { get; }
    }

    public class EmailMessage
    {
        public string Subject { get; set; }
        public string Body { get; set; }
        public List<string> To { get; set; } = new List<string>();
        public List<EmailAttachment> Attachments { get; set; } = new List<EmailAttachment>();
    }

    public static class Email
    {
        public static Task ComposeAsync(EmailMessage message)
        {
            Trace.TraceInformation("Email stand-in: compose to " + string.Join(", ", message.To ?? new List<string>())
                + " subject '" + message.Subject + "' attachments [" + string.Join(", ", (message.Attachments ?? new List<EmailAttachment>()).Select(a => Path.GetFileName(a.FullPath))) + "]");
            return Task.CompletedTask;
        }
    }
}
