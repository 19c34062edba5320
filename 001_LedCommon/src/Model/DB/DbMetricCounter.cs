using System;
using Led.Common.Enums;
using Realms;

namespace Led.Common.Model.DB
{
    /// <summary>
    /// One metric value at a recorded time. MetricIndex identifies which metric it is.
    /// </summary>
    public class DbMetricCounter : RealmObject
    {
        [PrimaryKey]
        public string Id { get; set; }

        public byte MetricIndex { get; set; }

        public float Value { get; set; }

        public DateTimeOffset? RecordTime { get; set; }
    }
}
