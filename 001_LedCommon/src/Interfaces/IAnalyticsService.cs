/*
 * Logs named events with string key-value parameters and records exceptions as non-fatal crashes.
 */
using System;
using System.Collections.Generic;

namespace Led.Common.Interfaces
{
    public interface IAnalyticsService
    {
        void LogEvent(string category, Dictionary<string, string> parameters);

        void LogNonFatalCrash(Exception exception);
    }
}
