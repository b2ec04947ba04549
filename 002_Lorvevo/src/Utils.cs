using System;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Lorvevo.Services;
using Lorvevo.Models;
using Lorvevo.Core.Resources;

namespace Lorvevo
{
    public static class Utils
    {
        
        public static string GetMd5Checksum(Stream stream)
        {
            try
            {
                var md5 = MD5.Create();
                new UTF8Encoding();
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

        public static string GetResponseErrorMessage<T>(ResponseResultGeneric<T> response, string customGenericMessage = null)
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
                text = text.Substring(0, maxChars - 2);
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
