/*
 * Higher-level device workflows built on IDeviceService. They cover uploading parameters or a
 * friendly name with a pin, asking whether to save a configuration, reading a device's
 * configuration against its stored update time, saving newly found devices, and refreshing known
 * devices' status and address. The async methods that reach a device take a CancellationToken,
 * except the upload, prompt and pin methods.
 */
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Threading;
using Led.Common.Model;
using Led.Common.Model.Ble;
using Led.Common.Model.Manager;
using Led.Common.Interfaces;
using Led.Common.Enums;
using Led.Common.ViewModels.Devices;
using Led.Common.ControllerProcess;
using Led.Common.ViewModels;
using Led.Common.Exceptions;

namespace Led.Common.Helper
{
    public interface IBleHelper
    {
        /// <summary>
        /// Needs the device address, friendly name, pin and firmware version along with the
        /// configuration, and reports through an UploadToDeviceResult.
        /// </summary>
        Task<UploadToDeviceResult> UploadParametersToDevice(IDeviceService device, DeviceConfigurationModel deviceConfiguration, string deviceAddress, string friendlyName, string pinCode, FirmwareVersion firmware);
        Task<UploadToDeviceResult> UploadFriendlyNameToDevice(IDeviceService device, string deviceAddress, string friendlyName, string pinCode);

        Task<bool> ShouldSaveConfiguration(IDeviceService device, string loadingMessage);

        Task<string> PinSecure(IDeviceService device, string description = "");

        /// <summary>
        /// Takes the stored configurationUpdateTime and a configuration manager, and returns the
        /// changed configuration inside a DeviceResponse.
        /// </summary>
        Task<DeviceResponse<ChangedDeviceConfigurationModel>> ReadConfiguration(IDeviceService deviceService, string deviceAddress, string configurationUpdateTime, IConfigurationManager configurationManager, CancellationToken cancellationToken, FirmwareVersion firmware);

        /// <summary>
        /// The list form takes no IDeviceService, while SaveNewDevice works on one device through
        /// the service it is given.
        /// </summary>
        Task<List<DeviceModel>> SaveNewDevices(List<NewDeviceItemViewModel> newDevices, CancellationToken cancellationToken);

        Task<DeviceModel> SaveNewDevice(NewDeviceItemViewModel newDevice, IDeviceService device, CancellationToken cancellationToken);
        /// <summary>
        /// Pairs view-model items with the known device list and the configuration manager.
        /// </summary>
        Task RefreshExistingDevicesStatus(IEnumerable<DeviceItemViewModel> items, IList<DeviceModel> knownDevices, IConfigurationManager configurationManager, CancellationToken cancellationToken);

        Task UpdateDeviceStatus(IDeviceService device, DeviceItemViewModel item, DeviceModel knownDevice, CancellationToken cancellationToken);

        Task<bool> UpdateDeviceAddress(IDeviceService device, DeviceModel knownDevice, DeviceItemViewModel item, CancellationToken cancellationToken);
    }
}
