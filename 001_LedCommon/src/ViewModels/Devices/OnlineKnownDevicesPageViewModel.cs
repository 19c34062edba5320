/*
 * Lists known devices in range and opens one over a live Bluetooth connection. A click pauses
 * scanning, connects, refreshes the stored address and friendly name, reads the device parameters
 * and opens the device details with them. A failed connection or address update, or a failed
 * parameter read, shows an alert and ends the flow. All steps share one 20-second cancellation
 * budget, the connection is disposed after the page flow returns, and scanning resumes in the
 * finally block.
 */
using Led.Common.Enums;
using Led.Common.Interfaces;
using MvvmCross.Commands;
using System;
using System.Threading;

namespace Led.Common.ViewModels.Devices
{
    public class OnlineKnownDevicesPageViewModel : KnownDevicesPageViewModel
    {
        private IBleDeviceInfoService _deviceInfoService;
        public OnlineKnownDevicesPageViewModel(IMyDeviceViewModel rootViewModel) : base(rootViewModel)
        {
            // The service is resolved from the MvvmCross container at construction, so it must be
            // registered before this page is created.
            _deviceInfoService = MvvmCross.Mvx.IoCProvider.Resolve<IBleDeviceInfoService>();
        }

        private IMvxAsyncCommand<DeviceItemViewModel> _deviceClickCommand;

        public override string NoAnyDeviceText { get => Resources.StringRes.NoOnlineDevices; }
        public override IMvxAsyncCommand<DeviceItemViewModel> KnownDeviceClickCommand
        {
            // The command is created once on first read and cached.
            get => _deviceClickCommand ?? (_deviceClickCommand = new MvxAsyncCommand<DeviceItemViewModel>(async (item) =>
            {
                await RootViewModel.StopScanningBeforeCommand();
                UserDialogs.ShowLoading(Resources.StringRes.ReadConfigurationFromDevice);
                try
                {
                    // The 20000 milliseconds bound the connect, address update, name read and
                    // parameter read together, not each one separately.
                    using (var cancellationTokenSource = new CancellationTokenSource(20000))
                    {
                        var cancellationToken = cancellationTokenSource.Token;
                        using (var device = await _bleService.Connect(item.BleId, cancellationToken))
                        {
                            // A connection that did not come up ends the flow with the read-error
                            // alert. The loading indicator is hidden first because the early
                            // return skips the later HideLoading.
                            if (!device.Connected)
                            {
                                UserDialogs.HideLoading();
                                UserDialogs.Alert(Resources.StringRes.DeviceConfigurationReadError, null, Resources.StringRes.OK);
                                return;
                            }
                            var updateAddressResult = await RootViewModel.UpdateDeviceAddress(device, item, cancellationToken);
                            if (!updateAddressResult)
                            {
                                UserDialogs.HideLoading();
                                UserDialogs.Alert(Resources.StringRes.DeviceConfigurationReadError, null, Resources.StringRes.OK);
                                return;
                            }

                            var friendlyNameResponse = await _deviceInfoService.GetFriendlyName(device, cancellationToken);
                            // The friendly name is applied only when the read succeeded, the name
                            // is non-empty and it differs from the item's current name. In that
                            // case both the list item and the stored record, keyed by device
                            // address, are updated.
                            if (friendlyNameResponse.Status == CommandResponseStatus.OK)
                            {
                                var friendlyName = friendlyNameResponse.Result;
                                if (!string.IsNullOrEmpty(friendlyName))
                                {
                                    if (friendlyName != item.Name)
                                    {
                                        item.Name = friendlyName;
                                        _deviceDbService.UpdateFriendlyName(item.DeviceAddress, friendlyName);
                                    }
                                }
                            }

                            // The default configuration and the item's firmware version, parsed
                            // from its string form, are passed to the parameter read.
                            var configurationResponse = await _deviceInfoService.ReadParameters(device, _configurationManager.GetDefaultDeviceConfiguration(), cancellationToken, Model.Ble.FirmwareVersion.FromString(item.FirmwareVersion));
                            // The indicator is hidden once here, so every branch below runs
                            // without it.
                            UserDialogs.HideLoading();
                            switch (configurationResponse.Status)
                            {
                                case CommandResponseStatus.OK:
                                    await OpenDevice(device, item, configurationResponse.Result);
                                    break;
                                // Unknown, and any error type other than invalid format or
                                // cancellation, show the generic read-error alert.
                                case CommandResponseStatus.Unknown:
                                    UserDialogs.Alert(Resources.StringRes.DeviceConfigurationReadError, null, Resources.StringRes.OK);
                                    break;
                                case CommandResponseStatus.Error:
                                    switch (configurationResponse.ErrorType)
                                    {
                                        case CommandErrorType.FormatInvalid:
                                            {
                                                UserDialogs.Alert(Resources.StringRes.IncorrectCommandFound, null, Resources.StringRes.OK);
                                                break;
                                            }
                                        // A read reported as cancelled still opens the device,
                                        // using the configuration last stored for its address
                                        // instead of fresh parameters.
                                        case CommandErrorType.OperationCancelled:
                                            {
                                                var lastConfiguration = _configurationManager.GetConfigurationByDeviceId(item.DeviceAddress);
                                                await OpenDevice(device, item, lastConfiguration);
                                                break;
                                            }
                                        default:
                                            UserDialogs.Alert(Resources.StringRes.DeviceConfigurationReadError, null, Resources.StringRes.OK);
                                            break;
                                    }
                                    break;
                            }
                        }
                    }
                }
                finally
                {
                    // This runs on every exit, including early returns and exceptions, so scanning
                    // does not stay paused after the command.
                    RootViewModel.StartScanningAfterCommand(ScanningDelayAfterReturn);
                }
            }));
        }
        public override string Title { get => Resources.StringRes.Online; }
    }
}
