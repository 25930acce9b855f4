// Stand-in for Syncfusion.Licensing: takes the call as written, validates no key and makes none.
using System.Diagnostics;

namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        /// <summary>This stand-in holds no key check, so no key is valid: the log says the controls run unlicensed.</summary>
        public static void RegisterLicense(string licenseKey)
        {
            Trace.TraceWarning("Syncfusion stand-in: licence key not validated; the controls run unlicensed");
        }
    }
}
