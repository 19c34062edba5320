using System;
using System.Collections.Generic;
using System.Linq;
using Led.Common.Enums;
using Realms;

namespace Led.Common.Model.DB
{
    /// <summary>
    /// A known controller keyed by its device address (Id); BleId keeps its Bluetooth id as text.
    /// The event, index, metric and latest-log collections are get-only backlinks that Realm fills
    /// from each child's Device link.
    /// </summary>
    public class DbDevice : RealmObject
    {
        [PrimaryKey]
        public string Id { get; set; }

        public string Key { get; set; }

        public string BleId { get; set; }

        public string Name { get; set; }

        public string FirmwareVersion { get; set; }

        public string PinCode { get; set; }

        public string ConfigurationUpdateTime { get; set; }

        public bool IsRemember { get; set; }

        public bool DeviceAddressUpdated { get; set; }

        public DateTimeOffset LastConnectedTime { get; set; }

        public DateTimeOffset EventLastUpdate { get; set; }

        public DateTimeOffset MetricLastUpdate { get; set; }

        public DbDeviceStatus DeviceStatus { get; set; }

        public DbConfiguration Configuration { get; set; }

        [Backlink(nameof(DbDeviceEvent.Device))]
        public IQueryable<DbDeviceEvent> Events { get; }

        [Backlink(nameof(DbEventIndexRange.Device))]
        public IQueryable<DbEventIndexRange> EventIndexes { get; }

        [Backlink(nameof(DbMetricCounter.Device))]
        public IQueryable<DbMetricCounter> MetricCounters { get; }

        [Backlink(nameof(DbMetricHistogram.Device))]
        public IQueryable<DbMetricHistogram> MetricHistograms { get; }

        [Backlink(nameof(DbLatestLogEntry.Device))]
        public IQueryable<DbLatestLogEntry> LatestLogs { get; }
    }
}
