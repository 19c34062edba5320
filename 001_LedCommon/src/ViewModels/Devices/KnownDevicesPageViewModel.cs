/*
 * Serves as the base for pages that list known devices, while subclasses supply the title, the
 * empty-list text and the click command. It resolves its services from the MvvmCross IoC
 * container. Forgetting a device and scanning are passed to the root view model given in the
 * constructor. OpenDevice compares the remote configuration with the locally stored one and opens
 * the device details page. When that page returns, it refreshes the list item from the device
 * database and forgets the device if the details page asked for that.
 */
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Led.Common.Interfaces;
using Led.Common.Model;
using Led.Common.Model.Ble;
using Led.Common.Model.Manager;
using Led.Common.Resources;
using Led.Common.ViewModels.DeviceDetails;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;

namespace Led.Common.ViewModels.Devices
{
    public abstract class KnownDevicesPageViewModel : BaseViewModel
    {
        /// <summary>
        /// Receives the forget and scanning requests issued by this page's commands.
        /// </summary>
        protected readonly IMyDeviceViewModel RootViewModel;
        protected readonly IUserDialogs UserDialogs;
        private MvxAsyncCommand<DeviceItemViewModel> _forgetDeviceCommand;

        protected IDeviceDbService _deviceDbService;
        protected IConfigurationManager _configurationManager;
        protected IBleService _bleService;

        private IMvxAsyncCommand _refreshCommand;

        protected const int ScanningDelayAfterReturn = 3000;

        public abstract string Title { get; }

        public MvxObservableCollection<DeviceItemViewModel> Devices { get; set; } = new MvxObservableCollection<DeviceItemViewModel>();

        public abstract string NoAnyDeviceText { get; }

        public abstract IMvxAsyncCommand<DeviceItemViewModel> KnownDeviceClickCommand { get; }

        public KnownDevicesPageViewModel(IMyDeviceViewModel rootViewModel) : base(Mvx.IoCProvider.Resolve<IMvxNavigationService>())
        {
            RootViewModel = rootViewModel;
            UserDialogs = Mvx.IoCProvider.Resolve<IUserDialogs>();

            _deviceDbService = Mvx.IoCProvider.Resolve<IDeviceDbService>();
            _configurationManager = Mvx.IoCProvider.Resolve<IConfigurationManager>();
            _bleService = Mvx.IoCProvider.Resolve<IBleService>();

            // Any change to Devices raises AnyDeviceKnown, so bindings such as the empty-list text
            // follow the collection without subclasses raising it themselves.
            Devices.CollectionChanged += (sender, args) => { RaisePropertyChanged(() => AnyDeviceKnown); };
        }

        public bool AnyDeviceKnown => Devices.Any();

        public IMvxAsyncCommand<DeviceItemViewModel> ForgetDeviceCommand =>
            _forgetDeviceCommand ?? (_forgetDeviceCommand = new MvxAsyncCommand<DeviceItemViewModel>(async item =>
            {
                // The device is forgotten only if the user confirms. Answering No leaves it in the
                // list.
                if (await UserDialogs.ConfirmAsync(new ConfirmConfig
                {
                    Message = StringRes.RemoveDeviceAlarm,
                    OkText = StringRes.Yes,
                    CancelText = StringRes.No
                }))
                {
                    RootViewModel.ForgetDevice(item);
                }
            }));

        public IMvxAsyncCommand RefreshCommand =>
        _refreshCommand ?? (_refreshCommand = new MvxAsyncCommand(async _ =>
        {
            try
            {
                IsLoading = true;

                // Scanning is stopped before the explicit scan and resumed afterwards; it is
                // resumed and IsLoading is cleared even if either step throws.
                await RootViewModel.StopScanningBeforeCommand();

                await RootViewModel.ScanAndRefreshState();
            }
            finally
            {
                // Scanning is resumed in finally, so a failed scan does not leave background
                // scanning stopped.
                RootViewModel.StartScanningAfterCommand();
                IsLoading = false;
            }
        }));

        public async Task OpenDevice(IDeviceService device, DeviceItemViewModel item, DeviceConfigurationModel parameters)
        {
            // The local configuration is read by the item's address before navigating, so the
            // mismatch flag reflects the state when the page opens.
            var localConfiguration = _configurationManager.GetConfigurationByDeviceId(item.DeviceAddress);
            var isConfigurationMismatch = !_configurationManager.AreTheSame(parameters, localConfiguration);

            // This waits until the details page closes. The result may be null, and that case is
            // handled below after the item is refreshed.
            var result = await NavigationService.Navigate<DeviceDetailsViewModel, DeviceDetailsParameter, DeviceDetailsResult>(new DeviceDetailsParameter
            {
                BleId = item.BleId,
                DeviceAddress = item.DeviceAddress,
                FirmwareVersion = FirmwareVersion.FromString(item.FirmwareVersion),
                IsConfigurationMismatch = isConfigurationMismatch,
                DeviceService = device,
                RemoteDeviceConfiguration = parameters
            });

            // The stored record is looked up again by BLE id when one is set, otherwise by
            // address. The item then takes the stored address, so the status lookup that follows
            // uses it.
            var updatedDevice = item.BleId != System.Guid.Empty 
                ? _deviceDbService.FindDeviceByBleId(item.BleId) 
                : _deviceDbService.GetDevice(item.DeviceAddress);

            item.DeviceAddress = updatedDevice.DeviceAddress;
            // The refresh runs even when the result is null, so whatever the details page stored
            // shows in the list.
            UpdateDeviceItemStatusLocal(item);

            if (result == null)
            {
                return;
            }

            // Only the ForgetDevice action is acted on here. Other actions just leave the
            // refreshed item in place.
            if (result.Action == DeviceDetailsResultAction.ForgetDevice)
            {
                RootViewModel.ForgetDevice(item);
            }
        }

        public void UpdateDeviceItemStatusLocal(DeviceItemViewModel item)
        {
            // Status, firmware version, name and configuration update time are copied from the
            // stored record for the item's current address.
            var storedDevice = _deviceDbService.GetDevice(item.DeviceAddress);
            item.Update(storedDevice.DeviceStatus);
            item.FirmwareVersion = storedDevice.FirmwareVersion;
            item.Name = storedDevice.Name;
            item.ConfigurationUpdateTime = storedDevice.ConfigurationUpdateTime;
        }
    }
}
