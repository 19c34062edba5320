/*
 * Wraps the single result action of the device details page.
 */
using System;

namespace Led.Common.ViewModels.DeviceDetails
{
    public class DeviceDetailsResult
    {
        public DeviceDetailsResultAction Action { get; set; }
    }
}
