/*
 * Lists known devices that are offline and opens one without a live connection. A click pauses
 * scanning and opens the device with the configuration stored for its address. The offline device
 * is disposed once the opened page flow returns. Scanning resumes after a delay even if opening
 * throws.
 */
using Led.Common.Enums;
using Led.Common.Interfaces;
using MvvmCross.Commands;
using System;

namespace Led.Common.ViewModels.Devices
{
    public class OfflineKnownDevicesPageViewModel : KnownDevicesPageViewModel
    {
        private IMvxAsyncCommand<DeviceItemViewModel> _deviceClickCommand;

        public OfflineKnownDevicesPageViewModel(IMyDeviceViewModel rootViewModel) : base(rootViewModel)
        {
        }
        public override string NoAnyDeviceText { get => Resources.StringRes.NoOfflineDevices; }
        public override IMvxAsyncCommand<DeviceItemViewModel> KnownDeviceClickCommand
        {
            // The command is created on first read and cached, so every binding shares one
            // instance.
            get => _deviceClickCommand ?? (_deviceClickCommand = new MvxAsyncCommand<DeviceItemViewModel>(async (item) =>
            {
                await RootViewModel.StopScanningBeforeCommand();
                try
                {
                    var configuration = _configurationManager.GetConfigurationByDeviceId(item.DeviceAddress);
                    using (var device = _bleService.CreateOfflineDevice(item.BleId))
                    {
                        await OpenDevice(device, item, configuration);
                    }
                }
                finally
                {
                    RootViewModel.StartScanningAfterCommand(ScanningDelayAfterReturn);
                }
            }));
        }
        public override string Title { get => Resources.StringRes.Offline; }
    }
}
