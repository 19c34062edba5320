/*
 * Navigation parameter naming a histogram type and the device id and address it concerns.
 */
using Led.Common.Enums;
using System;

namespace Led.Common.ViewModels.Logs
{
    public class HistogramDetailsParameter
    {
        public HistogramType HistogramType { get; set; }
        public Guid DeviceId { get; set; }
        public string DeviceAddress { get; set; }
    }
}
