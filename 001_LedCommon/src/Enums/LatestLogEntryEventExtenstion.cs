/*
 * Maps a latest-log-entry event type to the label shown beside its date.
 */
using Led.Common.Resources;
using System;

namespace Led.Common.Enums
{
    public static class LatestLogEntryEventExtenstion
    {
        public static string Display(this LatestLogEntryEvent logEntryEvent)
        {
            switch (logEntryEvent)
            {
                case LatestLogEntryEvent.ConfigurationChanges:
                    return StringRes.LastConfigurationChange;
                case LatestLogEntryEvent.MetricsReset:
                    // MetricsReset is labelled with the user metric start date text.
                    return StringRes.UserMetricStartDate;
                default:
                    // Any other value throws NotImplementedException.
                    throw new NotImplementedException();
            }
        }
    }
}
