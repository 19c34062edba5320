using System;
using System.Collections.Generic;
using Led.Common.Enums;
using Realms;

namespace Led.Common.Model.DB
{
    /// <summary>
    /// A known controller keyed by its Bluetooth id. Statuses is get-only because Realm manages
    /// list contents; items are added to the list, never assigned.
    /// </summary>
    public class DbDevice : RealmObject
    {
        [PrimaryKey]
        public string BluetoothId { get; set; }

        public string Key { get; set; }

        public string Address { get; set; }

        public string Name { get; set; }

        public int Version { get; set; }

        public string Pin { get; set; }

        public DateTimeOffset? ConfigurationUpdateTime { get; set; }

        public DbFirmwareUpdate FirmwareUpdate { get; set; }

        public IList<DbDeviceStatus> Statuses { get; }

        public DbConfiguration Configuration { get; set; }

        public DbUsageData UsageData { get; set; }

        public IEnumerable<DbUsageDataHistory> UsageDataHistories { get; set; }

        public IEnumerable<DbMetricCounter> Metrics { get; set; }

        public IEnumerable<DbMetricHistogram> Histograms { get; set; }
    }
}
