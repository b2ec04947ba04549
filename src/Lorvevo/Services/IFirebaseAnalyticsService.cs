using System.Collections.Generic;

namespace Lorvevo.Services
{
    /// <summary>
    /// Analytics back end that a host may hand to <see cref="AnalyticsService"/>; the desktop apps pass none.
    /// </summary>
    public interface IFirebaseAnalyticsService
    {
        void LogEvent(string eventName, Dictionary<string, string> args);

        void SetUserId(string userId);
    }
}
