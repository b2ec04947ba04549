// Stand-in for the App Center SDK (Microsoft.AppCenter.Analytics / .Crashes), which is not served here.
// It records each event or error it is given as one line in appcenter.log under the temp folder
// (or the file named by the APPCENTER_LOG environment variable).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.AppCenter
{
    internal static class AppCenterLog
    {
        private static readonly object _lock = new object();

        internal static string FilePath => Environment.GetEnvironmentVariable("APPCENTER_LOG") ?? Path.Combine(Path.GetTempPath(), "appcenter.log");

        internal static void Write(string kind, string name, IDictionary<string, string> properties)
        {
            var props = properties == null ? "" : string.Join("; ", properties.Select(p => $"{p.Key}={p.Value?.Replace(Environment.NewLine, " ")}"));
            lock (_lock)
            {
                File.AppendAllText(FilePath, $"{DateTime.UtcNow:O}\t{kind}\t{name}\t{props}{Environment.NewLine}");
            }
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        public static void TrackEvent(string name, IDictionary<string, string> properties = null) => AppCenterLog.Write("event", name, properties);
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public static class Crashes
    {
        public static void TrackError(Exception exception, IDictionary<string, string> properties = null) => AppCenterLog.Write("error", exception?.GetType().FullName, properties);
    }
}
