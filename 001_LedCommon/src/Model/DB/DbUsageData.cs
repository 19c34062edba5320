using Realms;

namespace Led.Common.Model.DB
{
    /// <summary>
    /// Usage statistics keyed by DeviceId. The counters are uint, while the IDataUsageDbService
    /// methods take int values, so a negative value must not reach them.
    /// </summary>
    public class DbUsageData : RealmObject
    {
        [PrimaryKey]
        public string DeviceId { get; set; }

        public BooleanDataUsage IsFirstVisit { get; set; }

        public uint ConnectionsToDevicesCount { get; set; }

        public uint BluetoothConnectionTime { get; set; }

        public uint DeviceDetailsScreenTimeSpent { get; set; }

        public BooleanDataUsage ReadParametersButton { get; set; }

        public uint ConfigurationScreensTimeSpent { get; set; }

        public BooleanDataUsage CloneConfigurationButton { get; set; }

        public BooleanDataUsage WriteParametersButton { get; set; }

        public uint MetricsRefreshCount { get; set; }

        public BooleanDataUsage ResetAllMetricsButton { get; set; }

        public uint EventLogRefreshCount { get; set; }

        public BooleanDataUsage ClearEventLogButton { get; set; }

        public BooleanDataUsage RunTest { get; set; }

        public BooleanDataUsage ClearAlarm { get; set; }

        public BooleanDataUsage ForgetDevice { get; set; }

        public uint AppLaunchCount { get; set; }
    }
}
