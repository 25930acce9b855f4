// Stand-in for the SNTP time query: no time server is reachable here, so the machine clock serves.
using System;

namespace MITEVEX.Utility.Core
{
  public static class SNTPProvider
  {
    public static bool SNTPCurrentTimestampUnixSeconds(out uint timestamp, Action<string> log = null, Action<string> err = null)
    {
      timestamp = Utility.DateTimeToSNTP();
      log?.Invoke("SNTP: machine clock " + timestamp.ToString());
      return true;
    }
  }
}
