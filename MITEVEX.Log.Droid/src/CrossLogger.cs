using Serilog;
using Serilog.Events;
using MITEVEX.Utility.Core;

namespace MITEVEX.Log.Droid
{
    public class CrossLogger : ILog
    {
        /// <summary>
        /// Null message is passed on as an empty string, not as the text "null".
        /// </summary>
        public void Write(object message)
        {
            Android.Util.Log.Debug("SW15", message?.ToString() ?? string.Empty);
        }
    }
}
