/*
 * Stores one device metric's user and factory values as floats under its metric id, with a fresh
 * Guid Id.
 */
namespace Led.Common.Model.Diagnostics
{
    public class DeviceMetricCounterModel
    {
        public System.Guid Id { get; set; } = System.Guid.NewGuid();
        public int MetricId { get; set; }
        public float UserValue { get; set; }
        public float FactoryValue { get; set; }
    }
}
