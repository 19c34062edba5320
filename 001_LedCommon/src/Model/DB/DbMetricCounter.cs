using System;
using Led.Common.Enums;
using Realms;

namespace Led.Common.Model.DB
{
    /// <summary>
    /// One metric of a device with its user and factory values. MetricId identifies which metric
    /// it is.
    /// </summary>
    public class DbMetricCounter : RealmObject
    {
        [PrimaryKey]
        public string Id { get; set; }

        public int MetricId { get; set; }

        public float UserValue { get; set; }

        public float FactoryValue { get; set; }

        public DateTimeOffset? RecordTime { get; set; }

        public DbDevice Device { get; set; }
    }
}
