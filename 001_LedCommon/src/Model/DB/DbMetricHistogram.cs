using System;
using Led.Common.Enums;
using Realms;

namespace Led.Common.Model.DB
{
    /// <summary>
    /// One bin of a device histogram with its user and factory values. HistogramId is the bin's
    /// 1-based position and HistogramType keeps the HistogramType value as a number.
    /// </summary>
    public class DbMetricHistogram : RealmObject
    {
        [PrimaryKey]
        public string Id { get; set; }

        public byte HistogramType { get; set; }

        public int HistogramId { get; set; }

        public long UserValue { get; set; }

        public long FactoryValue { get; set; }

        public DateTimeOffset? RecordTime { get; set; }

        public DbDevice Device { get; set; }
    }
}
