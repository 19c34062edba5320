/*
 * Carries the description text and device service that EnterPinViewModel.Prepare copies into the
 * PIN page's state.
 */
using Led.Common.Interfaces;

namespace Led.Common.ViewModels.Devices
{
    public class EnterPinParameter
    {
        public EnterPinParameter(IDeviceService deviceService)
        {
            DeviceService = deviceService;
        }

        public string Description { get; set; }

        public IDeviceService DeviceService { get; set; }
    }
}
