/*
 * Holds one device histogram entry, pairing a user value with a factory value under a histogram id
 * and type.
 */
using Led.Common.Enums;

namespace Led.Common.Model.Diagnostics
{
    public class DeviceHistogramItemModel
    {
        public System.Guid Id { get; set; } = System.Guid.NewGuid();
        public int HistogramId { get; set; }
        public uint UserValue { get; set; }
        public uint FactoryValue { get; set; }
        public HistogramType HistogramType { get; set; }
    }
}
