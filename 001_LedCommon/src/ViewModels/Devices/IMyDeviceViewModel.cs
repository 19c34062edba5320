/*
 * Contract for a device list view model: forgetting an item, pausing and resuming scanning around
 * commands with an optional delay, rescanning, and updating a device's address with cancellation
 * support.
 */
using Led.Common.Interfaces;
using System.Threading.Tasks;

namespace Led.Common.ViewModels.Devices
{
    public interface IMyDeviceViewModel
    {
        void ForgetDevice(DeviceItemViewModel item);

        Task StopScanningBeforeCommand();
        void StartScanningAfterCommand(int delay = 0);
        Task ScanAndRefreshState();

        Task<bool> UpdateDeviceAddress(IDeviceService device, DeviceItemViewModel item, System.Threading.CancellationToken cancellationToken);
    }
}
