/*
 * Holds a device's address and its id, passed together as one parameter object.
 */
using System;

namespace Led.Common.ViewModels.Logs
{
    public class DiagnosticsTabEventLogsParameter
    {
        public string DeviceAddress { get; set; }
        public Guid DeviceId { get; set; }
    }
}
