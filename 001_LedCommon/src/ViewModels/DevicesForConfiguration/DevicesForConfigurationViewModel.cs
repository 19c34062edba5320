/*
 * Lists the devices stored for one configuration. When one is chosen, it connects over BLE, reads
 * the device's parameters, compares them with the stored configuration and opens the device
 * details screen. Prepare or ReloadFromBundle sets the configuration id before Initialize builds
 * Devices from the database. Each cancellation token source made for a selection is pushed on a
 * shared stack, so OnBackPressed can cancel the connect and read steps and set a flag the command
 * checks before navigating. After the details screen returns, the list is either trimmed for a
 * forgotten device or rebuilt, and this screen closes once the list is empty.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using Led.Common.Interfaces;
using Led.Common.Model;
using Led.Common.Resources;
using Led.Common.ViewModels.DeviceDetails;

namespace Led.Common.ViewModels.DevicesForConfiguration
{
    public class DevicesForConfigurationViewModel : BaseViewModel<Guid>
    {
        private readonly IDeviceDbService _deviceDbService;
        private readonly IBleService         _bleService;
        private readonly IBleDeviceInfoService _bleInfoService;
        private readonly IConfigurationManager _configurationManager;
        private readonly IUserDialogs   _userDialogs;

        public DevicesForConfigurationViewModel(IMvxNavigationService navigationService, 
                                                IDeviceDbService deviceDbService,
                                                IBleService bleService,
                                                IBleDeviceInfoService bleInfoService,
                                                IConfigurationManager configurationManager,
                                                IUserDialogs userDialogs) : base(navigationService)
        {
            _deviceDbService = deviceDbService;
            _bleService = bleService;
            _bleInfoService = bleInfoService;
            _configurationManager = configurationManager;
            _userDialogs = userDialogs;
            PageTitle = StringRes.Devices;
        }

        /// <summary>
        /// SetupDevices replaces this collection wholesale, and only a forgotten device is removed
        /// in place. This auto-property raises no notification itself, so the command calls
        /// RaiseAllPropertiesChanged after a rebuild.
        /// </summary>
        public MvxObservableCollection<DeviceForConfigurationModel> Devices { get; set; }

        /// <summary>
        /// Set by Prepare on navigation, or restored from the bundle after recreation; it selects
        /// which devices SetupDevices loads.
        /// </summary>
        private Guid _configurationId;
        public override void Prepare(Guid configurationId)
        {
            _configurationId = configurationId;
        }

        protected override void SaveStateToBundle(IMvxBundle bundle)
        {
            base.SaveStateToBundle(bundle);

            // Stored as a string because bundle data holds strings; ReloadFromBundle parses it
            // back with Guid.Parse, which throws if the text is not a valid GUID.
            bundle.Data["_configurationId"] = _configurationId.ToString();
        }

        protected override void ReloadFromBundle(IMvxBundle state)
        {
            base.ReloadFromBundle(state);

            _configurationId = Guid.Parse(state.Data["_configurationId"]);
        }

        public override async Task Initialize()
        {
            await base.Initialize();

            SetupDevices();
        }

        #region commands
        /// <summary>
        /// Set by OnBackPressed. It is checked after connecting and again after reading, so a
        /// cancelled selection returns before navigating to the details screen.
        /// </summary>
        bool _processCancel = false;
        IMvxAsyncCommand<DeviceForConfigurationModel> _showDeviceCommand;
        public IMvxAsyncCommand<DeviceForConfigurationModel> ShowDeviceCommand => _showDeviceCommand = _showDeviceCommand ?? new MvxAsyncCommand<DeviceForConfigurationModel>(async (device) =>
        {
            try
            {
                // Reset on each selection, so a back press during an earlier selection does not
                // stop this one.
                _processCancel = false;

                IsLoading = true;
                // The connect attempt is cancelled after 5000 ms, or sooner by OnBackPressed once
                // this source is on the stack.
                using (var connectTokenSource = new System.Threading.CancellationTokenSource(5000))
                {
                    _tokenSources.Push(connectTokenSource);

                    var isConfigurationMismatch = false;
                    // The stored configuration is looked up before connecting; the parameters read
                    // from the device are compared against it.
                    var dbConfiguration = _configurationManager.GetConfigurationByDeviceId(device.DeviceAddress);

                    DeviceConfigurationModel remoteConfiguration = null;
                    using (var deviceService = await _bleService.Connect(device.BleId, connectTokenSource.Token))
                    {
                        // Returning here disposes the device service and the token source through
                        // the using blocks, and the finally still clears the stack and IsLoading.
                        if (_processCancel)
                        {
                            return;
                        }

                        // If the connection fails, the read is skipped: isConfigurationMismatch
                        // stays false, remoteConfiguration stays null, and the details screen
                        // still opens.
                        if (deviceService.Connected)
                        {
                            // Reading parameters gets its own 20000 ms limit, which OnBackPressed
                            // can also cancel.
                            using (var readParametersTokenParameter = new System.Threading.CancellationTokenSource(20000))
                            {
                                _tokenSources.Push(readParametersTokenParameter);

                                var deviceConfig = await _bleInfoService.ReadParameters(deviceService, _configurationManager.GetDefaultDeviceConfiguration(), readParametersTokenParameter.Token, device.FirmwareVersion);
                                // Only an OK status sets the remote configuration and the mismatch
                                // flag; any other status leaves both at their defaults.
                                if (deviceConfig.Status == Enums.CommandResponseStatus.OK)
                                {
                                    remoteConfiguration = deviceConfig.Result;
                                    isConfigurationMismatch = !_configurationManager.AreTheSame(deviceConfig.Result, dbConfiguration);
                                }
                            }
                        }

                        IsLoading = false;

                        if (_processCancel)
                        {
                            return;
                        }

                        // The device service is passed to the details screen. The using block
                        // disposes it only after this await completes, so that screen receives a
                        // service that is not yet disposed.
                        var result = await NavigationService.Navigate<DeviceDetailsViewModel, DeviceDetailsParameter, DeviceDetailsResult>(new DeviceDetailsParameter
                        {
                            BleId = device.BleId,
                            DeviceAddress = device.DeviceAddress,
                            FirmwareVersion = device.FirmwareVersion,
                            IsConfigurationMismatch = isConfigurationMismatch,
                            DeviceService = deviceService,
                            RemoteDeviceConfiguration = remoteConfiguration
                        });

                        if (result != null && result.Action == DeviceDetailsResultAction.ForgetDevice)
                        {
                            _deviceDbService.ForgetDevice(device.DeviceAddress);
                            // Both the database and the list in memory are updated, so no reload
                            // is needed; the screen closes when no devices are left.
                            Devices.Remove(device);
                            if (!Devices.Any())
                            {
                                await NavigationService.Close(this);
                            }
                            return;
                        }

                        // Any other result, including null, reloads the list from the database,
                        // and this screen closes if no devices remain.
                        SetupDevices();
                        if (Devices.Any())
                        {
                            await this.RaiseAllPropertiesChanged();
                        }
                        else
                        {
                            await NavigationService.Close(this);
                        }
                    }
                }
            }
            finally
            {
                IsLoading = false;
                // Clearing the stack ends the window in which OnBackPressed cancels work instead
                // of navigating back.
                _tokenSources.Clear();
            }
        });
        #endregion

        /// <summary>
        /// Holds the token sources of the selection in progress; OnBackPressed pops and cancels
        /// them, and the command clears them when it finishes.
        /// </summary>
        ConcurrentStack<System.Threading.CancellationTokenSource> _tokenSources = new ConcurrentStack<System.Threading.CancellationTokenSource>();
        
        public override async Task<bool> OnBackPressed()
        {
            // A non-empty stack means a selection is in progress, so the back press cancels it and
            // returns true instead of leaving the screen; otherwise the base handling applies.
            if(_tokenSources.Any())
            {
                _processCancel = true;
                while (_tokenSources.Any())
                {
                    if(_tokenSources.TryPop(out var cts))
                    {
                        cts?.Cancel();
                    }
                }
                return true;
            }

            return await base.OnBackPressed();
        }

        private void SetupDevices()
        {
            // Each stored device is mapped to a list model, with its firmware version string
            // parsed by FirmwareVersion.FromString.
            var devices = _deviceDbService.GetDevicesForConfiguration(_configurationId);

            Devices = new MvxObservableCollection<DeviceForConfigurationModel>(
                devices.Select(x => new DeviceForConfigurationModel
                {
                    BleId = x.BleId,
                    Name = x.Name,
                    FirmwareVersion = Model.Ble.FirmwareVersion.FromString(x.FirmwareVersion),
                    DeviceAddress = x.DeviceAddress
                })
                );
        }
    }
}
