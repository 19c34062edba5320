using System;
using Led.Common.Enums;
using Realms;

namespace Led.Common.Model.DB
{
    /// <summary>
    /// A histogram snapshot with exactly ten bins. HistogramType keeps the HistogramType value as a
    /// byte, and bins beyond ten have no place to go.
    /// </summary>
    public class DbMetricHistogram : RealmObject
    {
        [PrimaryKey]
        public string Id { get; set; }

        public byte HistogramType { get; set; }

        public uint Bin1 { get; set; }

        public uint Bin2 { get; set; }

        public uint Bin3 { get; set; }

        public uint Bin4 { get; set; }

        public uint Bin5 { get; set; }

        public uint Bin6 { get; set; }

        public uint Bin7 { get; set; }

        public uint Bin8 { get; set; }

        public uint Bin9 { get; set; }

        public uint Bin10 { get; set; }

        public DateTimeOffset? RecordTime { get; set; }
    }
}
