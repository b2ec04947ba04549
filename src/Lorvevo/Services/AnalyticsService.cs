using System;
using System.Collections.Generic;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Lorvevo.Services;

namespace Lorvevo.Services
{
    public class AnalyticsService
    {
        private IFirebaseAnalyticsService _firebaseAnalytics;

        public AnalyticsService(IFirebaseAnalyticsService firebaseAnalytics = null)
        {
            _firebaseAnalytics = firebaseAnalytics;
        }

        public virtual void LogEvent(string eventName, Dictionary<string, string> args = null)
        {
            Analytics.TrackEvent(eventName, args);
            _firebaseAnalytics?.LogEvent(eventName, args);

        }

        public virtual void LogException(string method, Exception ex)
        {
            var args = new Dictionary<string, string>
            {
                {"Method", method},
                {"Exception", ex.ToString() }
            };
            Crashes.TrackError(ex, args);
            _firebaseAnalytics?.LogEvent("Exception", args);
        }

        public virtual void SetUserId(string userId)
        {
            _firebaseAnalytics?.SetUserId(userId);
        }
    }
}
