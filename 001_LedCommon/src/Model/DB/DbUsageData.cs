using Realms;

namespace Led.Common.Model.DB
{
    /// <summary>
    /// App usage counters, kept in a single row that DbService creates on first use. DeviceId is
    /// not filled in here; the sender sets the phone's id on the mapped model.
    /// </summary>
    public class DbUsageData : RealmObject
    {
        public string DeviceId { get; set; }

        public int ConnectionsToDevicesCount { get; set; }

        public int BluetoothConnectionTime { get; set; }

        public int DeviceDetailsScreenTimeSpent { get; set; }

        public int ConfigurationScreensTimeSpent { get; set; }

        public int MetricsRefreshCount { get; set; }

        public int EventLogRefreshCount { get; set; }

        public int AppLaunchCount { get; set; }
    }
}
