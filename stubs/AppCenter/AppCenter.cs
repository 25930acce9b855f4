// Stand-in for Microsoft.AppCenter: no service is reachable, so Start only logs what it was asked.
using System;
using System.Diagnostics;
using System.Linq;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        public static void Start(string appSecret, params Type[] services)
        {
            Trace.TraceInformation("AppCenter stand-in: Start with services " + string.Join(", ", services.Select(s => s.Name)));
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    /// <summary>Named only as a service type given to AppCenter.Start.</summary>
    public static class Analytics
    {
    }
}
