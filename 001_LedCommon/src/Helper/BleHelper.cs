using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Led.Common.ControllerProcess;
using Led.Common.Enums;
using Led.Common.Interfaces;
using Led.Common.Model;
using Led.Common.Model.Ble;
using Led.Common.Model.Manager;
using Led.Common.Resources;
using Led.Common.ViewModels.Devices;
using MvvmCross;
using MvvmCross.Navigation;

namespace Led.Common.Helper
{
    public class BleHelper : IBleHelper
    {
        private const int CommandTimeout = 7000;
        private const int UploadTimeout = 30000;
        /// <summary>
        /// The PIN that stands for none, sent to devices without PIN protection.
        /// </summary>
        private const string NoPinCode = "0000";

        private readonly IBleService _bleService;
        private readonly IBleDeviceInfoService _deviceInfoService;
        private readonly IDeviceDbService _deviceDbService;
        private readonly IUserDialogs _userDialogs;
        private readonly IMvxNavigationService _navigationService;

        public BleHelper(IBleService bleService, IBleDeviceInfoService deviceInfoService, IDeviceDbService deviceDbService,
            IUserDialogs userDialogs, IMvxNavigationService navigationService)
        {
            _bleService = bleService;
            _deviceInfoService = deviceInfoService;
            _deviceDbService = deviceDbService;
            _userDialogs = userDialogs;
            _navigationService = navigationService;
        }

        public async Task<UploadToDeviceResult> UploadParametersToDevice(IDeviceService device, DeviceConfigurationModel deviceConfiguration, string deviceAddress, string friendlyName, string pinCode, FirmwareVersion firmware)
        {
            var result = await Upload(device, deviceAddress, pinCode, StringRes.UploadConfigurationToDevice,
                (pin, token) => _deviceInfoService.WriteParameters(device, deviceConfiguration, friendlyName, pin, token, firmware));
            if (result.Response.Status == CommandResponseStatus.OK)
            {
                // The settings written go to the usage history, as read metrics and events do.
                var storedDevice = _deviceDbService.GetDevice(deviceAddress);
                Mvx.IoCProvider.Resolve<IUsageDataRemoteService>().SendOrSave(new UsageDataHistoryModel
                {
                    Id = storedDevice.BleId.ToString().Split('-').Last(),
                    DeviceName = friendlyName,
                    Firmware = storedDevice.FirmwareVersion,
                    MobileDeviceId = Mvx.IoCProvider.Resolve<IUserDeviceInfoService>().DeviceId,
                    Configs = UsageDataHistoryHelper.Convert(deviceConfiguration, firmware)
                });
            }
            return result;
        }

        public Task<UploadToDeviceResult> UploadFriendlyNameToDevice(IDeviceService device, string deviceAddress, string friendlyName, string pinCode)
        {
            return Upload(device, deviceAddress, pinCode, StringRes.UploadDeviceName,
                (pin, token) => _deviceInfoService.WriteFriendlyName(device, friendlyName, pin, token));
        }

        /// <summary>
        /// False, after telling the user why, when the status cannot be read or the device is being
        /// set up on its own keys.
        /// </summary>
        public async Task<bool> ShouldSaveConfiguration(IDeviceService device, string loadingMessage)
        {
            DeviceResponse<DeviceStatusModel> status;
            _userDialogs.ShowLoading(loadingMessage);
            try
            {
                using (var cancellationTokenSource = new CancellationTokenSource(CommandTimeout))
                {
                    status = await _deviceInfoService.ReadDeviceStatus(device, cancellationTokenSource.Token);
                }
            }
            finally
            {
                _userDialogs.HideLoading();
            }

            if (status.Status != CommandResponseStatus.OK)
            {
                await _userDialogs.AlertAsync(StringRes.DeviceConnectionLost, null, StringRes.OK);
                return false;
            }

            if (status.Result.DeviceState == DeviceStateEnum.Setup)
            {
                await _userDialogs.AlertAsync(StringRes.DeviceInSetupModeGoBack, null, StringRes.OK);
                return false;
            }
            return true;
        }

        /// <summary>
        /// "0000" for a device without PIN protection, otherwise the PIN the user entered and the
        /// device accepted; null when the check fails or the user goes back.
        /// </summary>
        public async Task<string> PinSecure(IDeviceService device, string description = "")
        {
            DeviceResponse<bool> security;
            using (var cancellationTokenSource = new CancellationTokenSource(CommandTimeout))
            {
                security = await _deviceInfoService.IsSecurityEnabled(device, cancellationTokenSource.Token);
            }

            if (security.Status != CommandResponseStatus.OK)
            {
                await _userDialogs.AlertAsync(StringRes.CheckPinFailed, null, StringRes.OK);
                return null;
            }

            if (!security.Result)
            {
                return NoPinCode;
            }

            return await _navigationService.Navigate<EnterPinViewModel, EnterPinParameter, string>(
                new EnterPinParameter(device) { Description = description });
        }

        /// <summary>
        /// The settings are read only when the time of the device's latest configuration change
        /// differs from the given one. Settings equal to the stored ones move the stored time on;
        /// others are returned in the result as the change.
        /// </summary>
        public async Task<DeviceResponse<ChangedDeviceConfigurationModel>> ReadConfiguration(IDeviceService deviceService, string deviceAddress, string configurationUpdateTime, IConfigurationManager configurationManager, CancellationToken cancellationToken, FirmwareVersion firmware)
        {
            var latestChange = await _deviceInfoService.ReadLatestLogEntry(deviceService, LatestLogEntryEvent.ConfigurationChanges, cancellationToken);
            // A device that never logged a change has no time to compare.
            if (latestChange.Status != CommandResponseStatus.OK && latestChange.ErrorType != CommandErrorType.NoLogEntries)
            {
                return new DeviceResponse<ChangedDeviceConfigurationModel> { Status = latestChange.Status, ErrorType = latestChange.ErrorType };
            }

            var result = new ChangedDeviceConfigurationModel { ConfigurationUpdateTime = latestChange.Result?.DateTimeString };
            if (result.ConfigurationUpdateTime != configurationUpdateTime)
            {
                var parameters = await _deviceInfoService.ReadParameters(deviceService, configurationManager.GetDefaultDeviceConfiguration(), cancellationToken, firmware);
                if (parameters.Status != CommandResponseStatus.OK)
                {
                    return new DeviceResponse<ChangedDeviceConfigurationModel> { Status = parameters.Status, ErrorType = parameters.ErrorType };
                }

                if (configurationManager.AreTheSame(parameters.Result, configurationManager.GetConfigurationByDeviceId(deviceAddress)))
                {
                    _deviceDbService.UpdateDeviceConfigurationChanged(deviceAddress, result.ConfigurationUpdateTime);
                }
                else
                {
                    result.Configuration = parameters.Result;
                }
            }

            return new DeviceResponse<ChangedDeviceConfigurationModel> { Status = CommandResponseStatus.OK, Result = result };
        }

        /// <summary>
        /// Connects to each device in turn and reads it; devices that cannot be reached or read
        /// are left out.
        /// </summary>
        public async Task<List<DeviceModel>> SaveNewDevices(List<NewDeviceItemViewModel> newDevices, CancellationToken cancellationToken)
        {
            var devices = new List<DeviceModel>();
            foreach (var newDevice in newDevices)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                using (var device = await _bleService.Connect(newDevice.Id, cancellationToken))
                {
                    var deviceModel = device.Connected ? await SaveNewDevice(newDevice, device, cancellationToken) : null;
                    if (deviceModel != null)
                    {
                        devices.Add(deviceModel);
                    }
                }
            }
            return devices;
        }

        /// <summary>
        /// Reads firmware, address, name and status into a model that is not yet remembered, and
        /// shows the name in the new device's row. Null when a read other than the status fails.
        /// </summary>
        public async Task<DeviceModel> SaveNewDevice(NewDeviceItemViewModel newDevice, IDeviceService device, CancellationToken cancellationToken)
        {
            var firmware = await _deviceInfoService.ReadFirmwareVersion(device, cancellationToken);
            if (firmware.Status != CommandResponseStatus.OK)
            {
                return null;
            }

            var address = await _deviceInfoService.ReadDeviceAddress(device, firmware.Result, cancellationToken);
            if (address.Status != CommandResponseStatus.OK)
            {
                return null;
            }

            var name = await _deviceInfoService.GetFriendlyName(device, cancellationToken);
            if (name.Status != CommandResponseStatus.OK)
            {
                return null;
            }

            var status = await _deviceInfoService.ReadDeviceStatus(device, cancellationToken);
            newDevice.DisplayName = name.Result;
            return new DeviceModel
            {
                BleId = newDevice.Id,
                DeviceAddress = address.Result,
                Name = name.Result,
                FirmwareVersion = firmware.Result.ToString(),
                Rssi = newDevice.Rssi,
                DeviceStatus = status.Result,
                LastConnectedTime = DateTimeOffset.UtcNow,
                DeviceAddressUpdated = true
            };
        }

        /// <summary>
        /// Per device: connect, confirm its address, read its status and check its configuration
        /// against the stored one, which sets IsConfigurationMismatch.
        /// </summary>
        public async Task RefreshExistingDevicesStatus(IEnumerable<DeviceItemViewModel> items, IList<DeviceModel> knownDevices, IConfigurationManager configurationManager, CancellationToken cancellationToken)
        {
            // A copy, because scanning may change the list meanwhile.
            foreach (var item in items.ToList())
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                var knownDevice = knownDevices.FirstOrDefault(x => x.BleId == item.BleId);
                if (knownDevice == null)
                {
                    continue;
                }

                using (var device = await _bleService.Connect(item.BleId, cancellationToken))
                {
                    if (!device.Connected || !await UpdateDeviceAddress(device, knownDevice, item, cancellationToken))
                    {
                        continue;
                    }

                    await UpdateDeviceStatus(device, item, knownDevice, cancellationToken);
                    var changedConfiguration = await ReadConfiguration(device, item.DeviceAddress, item.ConfigurationUpdateTime,
                        configurationManager, cancellationToken, FirmwareVersion.FromString(item.FirmwareVersion));
                    if (changedConfiguration.Status == CommandResponseStatus.OK)
                    {
                        item.IsConfigurationMismatch = changedConfiguration.Result.Configuration != null;
                        if (!item.IsConfigurationMismatch)
                        {
                            item.ConfigurationUpdateTime = knownDevice.ConfigurationUpdateTime = changedConfiguration.Result.ConfigurationUpdateTime;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads RS1 into the item, the known device and the database; a failed read changes
        /// nothing.
        /// </summary>
        public async Task UpdateDeviceStatus(IDeviceService device, DeviceItemViewModel item, DeviceModel knownDevice, CancellationToken cancellationToken)
        {
            var status = await _deviceInfoService.ReadDeviceStatus(device, cancellationToken);
            if (status.Status != CommandResponseStatus.OK)
            {
                return;
            }

            item.Update(status.Result);
            knownDevice.DeviceStatus = status.Result;
            knownDevice.LastConnectedTime = item.LastConnectedTime;
            _deviceDbService.UpdateDeviceStatus(knownDevice.DeviceAddress, status.Result);
        }

        /// <summary>
        /// True when the known device's address is confirmed: at once if that was done before,
        /// otherwise after reading firmware and address and storing them. False for an unknown
        /// device or a failed read.
        /// </summary>
        public async Task<bool> UpdateDeviceAddress(IDeviceService device, DeviceModel knownDevice, DeviceItemViewModel item, CancellationToken cancellationToken)
        {
            if (knownDevice == null)
            {
                return false;
            }

            if (knownDevice.DeviceAddressUpdated)
            {
                return true;
            }

            var firmware = await _deviceInfoService.ReadFirmwareVersion(device, cancellationToken);
            if (firmware.Status != CommandResponseStatus.OK)
            {
                return false;
            }

            var address = await _deviceInfoService.ReadDeviceAddress(device, firmware.Result, cancellationToken);
            if (address.Status != CommandResponseStatus.OK)
            {
                return false;
            }

            // The record is keyed by its stored address. Moving it merges a record already under
            // the new address, such as an imported one, into it.
            if (address.Result != knownDevice.DeviceAddress)
            {
                _deviceDbService.UpdateDeviceAddress(knownDevice.DeviceAddress, address.Result);
            }

            var storedDevice = _deviceDbService.GetDevice(address.Result);
            storedDevice.FirmwareVersion = knownDevice.FirmwareVersion = item.FirmwareVersion = firmware.Result.ToString();
            storedDevice.DeviceAddressUpdated = knownDevice.DeviceAddressUpdated = true;
            _deviceDbService.SaveOrUpdateDevice(storedDevice);
            knownDevice.DeviceAddress = item.DeviceAddress = address.Result;
            return true;
        }

        /// <summary>
        /// Writes with the given PIN. When the device refuses it, asks for the right one, stores it
        /// and writes once more; UpdatedPinCode is the PIN last used.
        /// </summary>
        private async Task<UploadToDeviceResult> Upload(IDeviceService device, string deviceAddress, string pinCode, string loadingMessage,
            Func<string, CancellationToken, Task<CommandResponse>> write)
        {
            var response = await Write(device, deviceAddress, pinCode, loadingMessage, write);
            if (response.Status == CommandResponseStatus.Error && response.ErrorType == CommandErrorType.InvalidPin)
            {
                var pin = await PinSecure(device, StringRes.EnterCorrectPin);
                if (pin != null)
                {
                    pinCode = pin;
                    _deviceDbService.UpdatePin(deviceAddress, pinCode);
                    response = await Write(device, deviceAddress, pinCode, loadingMessage, write);
                }
            }

            return new UploadToDeviceResult { Response = response, UpdatedPinCode = pinCode };
        }

        /// <summary>
        /// A device in setup mode is not written to (Error, DeviceInSetupMode). After a write the
        /// time of the change it logged is stored, so the refresh does not take it for a change
        /// made elsewhere.
        /// </summary>
        private async Task<CommandResponse> Write(IDeviceService device, string deviceAddress, string pinCode, string loadingMessage,
            Func<string, CancellationToken, Task<CommandResponse>> write)
        {
            _userDialogs.ShowLoading(loadingMessage);
            try
            {
                using (var cancellationTokenSource = new CancellationTokenSource(UploadTimeout))
                {
                    var cancellationToken = cancellationTokenSource.Token;
                    var status = await _deviceInfoService.ReadDeviceStatus(device, cancellationToken);
                    if (status.Status == CommandResponseStatus.OK && status.Result.DeviceState == DeviceStateEnum.Setup)
                    {
                        return new CommandResponse { Status = CommandResponseStatus.Error, ErrorType = CommandErrorType.DeviceInSetupMode };
                    }

                    var response = await write(pinCode, cancellationToken);
                    if (response.Status == CommandResponseStatus.OK)
                    {
                        var latestChange = await _deviceInfoService.ReadLatestLogEntry(device, LatestLogEntryEvent.ConfigurationChanges, cancellationToken);
                        if (latestChange.Result != null)
                        {
                            _deviceDbService.UpdateDeviceConfigurationChanged(deviceAddress, latestChange.Result.DateTimeString);
                        }
                    }
                    return response;
                }
            }
            finally
            {
                _userDialogs.HideLoading();
            }
        }
    }
}
