using System;
using System.Collections.Generic;
using Android.App;
using Android.OS;
using Firebase.Analytics;
using Firebase.Crashlytics;
using Led.Common.Interfaces;

namespace Led.Droid.Services
{
    /// <summary>
    /// Events go to Firebase Analytics, handled exceptions to Crashlytics.
    /// </summary>
    public class AnalyticsService : IAnalyticsService
    {
        public void LogEvent(string category, Dictionary<string, string> parameters)
        {
            var bundle = new Bundle();
            foreach (var parameter in parameters)
            {
                bundle.PutString(parameter.Key, parameter.Value);
            }
            FirebaseAnalytics.GetInstance(Application.Context).LogEvent(category, bundle);
        }

        public void LogNonFatalCrash(Exception exception)
        {
            FirebaseCrashlytics.Instance.RecordException(Java.Lang.Throwable.FromException(exception));
        }
    }
}
