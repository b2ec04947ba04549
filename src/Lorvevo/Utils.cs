using System;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Lorvevo.Services;
using Lorvevo.Models;
using Lorvevo.Core.Resources;

namespace Lorvevo
{
    public static partial class Utils
    {
        /// <summary>
        /// Settings of the running app, set by the front end at start-up (read by Links, AppInstallerUrl, IsInternetAvailable, ProcessVersionXml).
        /// </summary>
        public static SettingsService Settings { get; set; }

        /// <summary>
        /// Address of the Lorvevo service, ending in '/': the environment variable LORVEVO_SERVER_URL, else the setting server_url.
        /// </summary>
        public static string GetServerUrl(SettingsService settings)
        {
            var url = Environment.GetEnvironmentVariable("LORVEVO_SERVER_URL");
            if (string.IsNullOrEmpty(url))
            {
                url = settings?.Get<string>("server_url");
            }
            if (string.IsNullOrEmpty(url))
            {
                throw new InvalidOperationException("No Lorvevo service address: set LORVEVO_SERVER_URL or the setting server_url.");
            }
            return url.EndsWith("/") ? url : url + "/";
        }

        /// <summary>
        /// Installer of the newest version for this platform (Windows .exe, else Mac .pkg), published by the service.
        /// </summary>
        public static string AppInstallerUrl => GetServerUrl(Settings) + (OperatingSystem.IsWindows() ? "downloads/LorvevoTransfer.Win.exe" : "downloads/LorvevoTransfer.Mac.pkg");

        /// <summary>
        /// True when the Lorvevo service answers a connection within 3 seconds.
        /// </summary>
        public static bool IsInternetAvailable()
        {
            try
            {
                var server = new Uri(GetServerUrl(Settings));
                using (var client = new TcpClient())
                {
                    return client.ConnectAsync(server.Host, server.Port).Wait(3000) && client.Connected;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads a version file (&lt;AppVersion&gt;&lt;Build&gt;n&lt;/Build&gt;&lt;MinimumBuild&gt;m&lt;/MinimumBuild&gt;&lt;/AppVersion&gt;, Build may repeat),
        /// stores the newest build under the setting VersionAvailable and returns true when the minimum build is above the
        /// running one (runningBuild, else the entry assembly's build): the front end then shows the force-update screen.
        /// </summary>
        public static bool ProcessVersionXml(string versionXml, int? runningBuild = null)
        {
            var doc = XDocument.Parse(versionXml);
            var builds = doc.Descendants("Build").Select(x => (int)x).ToList();
            if (builds.Count > 0)
            {
                Settings.Set("VersionAvailable", builds.Max());
            }
            var minimum = doc.Descendants("MinimumBuild").Select(x => (int)x).DefaultIfEmpty(0).Max();
            return minimum > (runningBuild ?? Assembly.GetEntryAssembly()?.GetName().Version?.Build ?? 0);
        }

        public static string GetMd5Checksum(Stream stream)
        {
            try
            {
                var md5 = MD5.Create();
                var hashBytes = md5.ComputeHash(stream);
                var sb = new StringBuilder();
                for (var i = 0; i < hashBytes.Length; i++)
                {
                    sb.Append(hashBytes[i].ToString("x2"));
                }

                return sb.ToString();
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static string GetResponseErrorMessage<T>(this ResponseResultGeneric<T> response, string customGenericMessage = null)
        {
            if (response != null && response.ShowToUser)
            {
                if (!string.IsNullOrEmpty(response?.ErrorMessage))
                {
                    return response.ErrorMessage;
                }
            }

            return customGenericMessage ?? CommonStrings.toast_error_something_wrong;
        }

        public static bool IsValidEmail(string email)
        {
            var regex = new Regex(@"^(([^<>()\[\]\\.,;:\s@""]+(\.[^<> ()\[\]\\.,;:\s@""]+)*)|("".+ ""))@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\])|(([a-zA-Z\-0-9]+\.)+[a-zA-Z]{2,}))$", RegexOptions.IgnoreCase);
            return regex.IsMatch(email);
        }

        public static string TruncateText(string text, int maxChars)
        {
            if (text.Length > maxChars)
            {
                text = text.Substring(0, maxChars - 3);
                text += "...";
            }

            return text;
        }

        public static TimeSpan ComputeRefreshFireDate(string expirationDate, DateTimeOffset? responseDate)
        {
            DateTime expirationDateTime;
            long expirationDateUnit;
            if (long.TryParse(expirationDate, out expirationDateUnit))
            {
                expirationDateTime = DateTimeOffset.FromUnixTimeSeconds(expirationDateUnit).DateTime;
            }
            else
            {
                expirationDateTime = DateTime.ParseExact(expirationDate, "yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);

            }
            TimeSpan durationBeforeRefresh = default(TimeSpan);
            if (responseDate.HasValue)
            {
                durationBeforeRefresh = expirationDateTime.Subtract(responseDate.Value.DateTime);
            }

            if (durationBeforeRefresh < TimeSpan.Zero)
            {
                //fallback to 30 mn before refresh
                durationBeforeRefresh = TimeSpan.FromMinutes(30);
            }

            return durationBeforeRefresh;
        }
    }
}
