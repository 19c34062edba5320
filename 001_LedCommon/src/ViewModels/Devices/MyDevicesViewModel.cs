/*
 * Runs a screen that lists Bluetooth devices in three groups: online known devices, offline known
 * devices and new devices. A repeating timer runs a scan, then saves newly seen devices, then
 * refreshes the status of online devices. The scan callbacks and the setup flows all read and
 * change one in-memory list of known devices, which is reloaded from the device database each time
 * the view appears. Adding a device stops scanning, connects, asks for a PIN and lets the user
 * pick a guided setup, an advanced setup or one that reads the device's own settings; each of
 * these can end with saving, uploading and opening the device. Scanning is restarted in a finally
 * block when the command ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Acr.UserDialogs;
using AutoMapper;
using Led.Common.Enums;
using Led.Common.Helper;
using Led.Common.Interfaces;
using Led.Common.Model;
using Led.Common.Model.Ble;
using Led.Common.Model.Manager;
using Led.Common.Resources;
using Led.Common.Service;
using Led.Common.ViewModels.EditConfiguration;
using Led.Common.ViewModels.Guide;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using Plugin.BLE.Abstractions.Contracts;
using Timer = Led.Common.Helper.Timer;

namespace Led.Common.ViewModels.Devices
{
    /// <summary>
    /// Implements IMyDeviceViewModel and passes itself to the online and offline tab view models
    /// when it builds them, so those tabs call back into this instance.
    /// </summary>
    public class MyDevicesViewModel : BaseViewModel, IMyDeviceViewModel
    {
        private readonly IUserDialogs _userDialogs;
        private static List<Guid> _newDeviceIdsKnownNames = new List<Guid>();
        /// <summary>
        /// Token source of whichever phase of ScanAndRefreshState is running at the moment. It is
        /// kept in a field so that StopScanning can cancel that phase, and it is set back to null
        /// when a run ends or scanning stops.
        /// </summary>
        private CancellationTokenSource _scanningCancellationTokenSource;
        private readonly IMvxLog _logger;
        private readonly IDeviceDbService _deviceDbService;
        private readonly IConfigurationManager _configurationManager;
        private readonly IBleHelper _bleHelper;
        private readonly ICommonDbService _settingDbService;
        private readonly IBleService _bleService;
        private readonly IBleDeviceInfoService _deviceInfoService;

        /// <summary>
        /// Devices seen in scans that are not remembered known devices, kept in order by Rssi.
        /// Items are added and removed in place, so each change must raise NewDeviceCount itself.
        /// </summary>
        private MvxObservableCollection<NewDeviceItemViewModel> _newDevices =
            new MvxObservableCollection<NewDeviceItemViewModel>();

        private MvxObservableCollection<KnownDevicesPageViewModel>
            _tabs;

        private IMvxAsyncCommand<NewDeviceItemViewModel> _addDeviceCommand;

        private Timer _timer;

        /// <summary>
        /// Cleared by StopScanningBeforeCommand so that ViewAppeared does not restart the timer
        /// while a connect or setup flow has scanning paused. StartScanningAfterCommand sets it
        /// again.
        /// </summary>
        private bool _shouldStartScan = true;
        /// <summary>
        /// Null until the first ViewAppeared, then replaced with a fresh database read on each
        /// appearance. Between reads, scans, setup and forgetting change entries in place and add
        /// new ones.
        /// </summary>
        private IList<DeviceModel> _knownDevices;
        private bool _permissionDenied;
        private OnlineKnownDevicesPageViewModel _onlineDevices;
        private OfflineKnownDevicesPageViewModel _offlineDevices;

        public OnlineKnownDevicesPageViewModel OnlineDevices
        {
            get => _onlineDevices;
            set => SetProperty(ref _onlineDevices, value);
        }

        public OfflineKnownDevicesPageViewModel OfflineDevices
        {
            get => _offlineDevices;
            set => SetProperty(ref _offlineDevices, value);
        }

        public MvxObservableCollection<KnownDevicesPageViewModel> Tabs
        {
            get => _tabs;
            set => SetProperty(ref _tabs, value);
        }

        /// <summary>
        /// Answer from the setup action sheet. Cancel has no case in the switch of
        /// AddDeviceCommand, so choosing it only closes the sheet.
        /// </summary>
        private enum ChoiceType
        {
            Cancel,
            Guided,
            Advanced,
            DeviceSettings
        }

        public MyDevicesViewModel(
            IMvxNavigationService navigationService,
            IBleService bleService,
            IBleDeviceInfoService deviceInfoService,
            IUserDialogs userDialogs,
            IMvxLog logger,
            IDeviceDbService deviceDbService,
            IConfigurationManager configurationManager,
            IBleHelper bleHelper,
            ICommonDbService settingDbService) : base(navigationService)
        {
            PageTitle = StringRes.MyDevices;
            _logger = logger;
            _deviceDbService = deviceDbService;
            _configurationManager = configurationManager;
            _bleHelper = bleHelper;
            _settingDbService = settingDbService;
            _userDialogs = userDialogs;
            _bleService = bleService;
            _deviceInfoService = deviceInfoService;

            // Both tab view models get this instance. The online tab comes first in Tabs.
            OnlineDevices = new OnlineKnownDevicesPageViewModel(this);
            OfflineDevices = new OfflineKnownDevicesPageViewModel(this);
            Tabs = new MvxObservableCollection<KnownDevicesPageViewModel> {OnlineDevices, OfflineDevices};
        }

        public bool BluetoothIsOn => _bleService.BluetoothIsOn;

        public MvxObservableCollection<NewDeviceItemViewModel> NewDevices
        {
            get => _newDevices;
            set
            {
                // NewDeviceCount is derived from this collection, so replacing the collection must
                // also raise it or the shown count would keep the old number.
                SetProperty(ref _newDevices, value);
                RaisePropertyChanged(() => NewDeviceCount);
            }
        }

        public bool PermissionDenied
        {
            get => _permissionDenied;
            set => SetProperty(ref _permissionDenied, value);
        }

        /// <summary>
        /// Exposed as a string for binding. It only updates when PropertyChanged is raised for it.
        /// </summary>
        public string NewDeviceCount => NewDevices.Count.ToString();

        #region Commands

        public IMvxAsyncCommand<NewDeviceItemViewModel> AddDeviceCommand
        {
            get
            {
                // Created on first read and reused afterwards. Each run ends in the finally below,
                // which starts scanning again on every exit path, including early returns and
                // exceptions.
                _addDeviceCommand = _addDeviceCommand ?? new MvxAsyncCommand<NewDeviceItemViewModel>(async (item) =>
                {
                    _userDialogs.ShowLoading(StringRes.ConnectingToDevice);
                    // Scanning is stopped before connecting. This also waits 700 ms so a scan
                    // already in progress can finish before the connection attempt.
                    await StopScanningBeforeCommand();
                    // The connection attempt is cancelled after 15 seconds.
                    var connectCancellation = new CancellationTokenSource(15000);
                    try
                    {
                        // The device connection lives only inside this using block, so every setup
                        // flow chosen below runs on this same open connection.
                        using (var device = await _bleService.Connect(item.Id, connectCancellation.Token))
                        {
                            // The connect timeout is no longer needed once Connect has returned.
                            // The finally disposes the source as well, which covers the paths that
                            // throw before this line.
                            connectCancellation.Dispose();
                            _userDialogs.HideLoading();
                            if (!device.Connected)
                            {
                                _userDialogs.Alert(StringRes.DeviceConfigurationReadError, null, StringRes.OK);
                                return;
                            }

                            // A null PIN means the PIN step was not completed. The command ends
                            // without a message, and scanning restarts in the finally.
                            var pinCode = await _bleHelper.PinSecure(device);
                            if (pinCode == null)
                            {
                                return;
                            }

                            var knownDevice = _knownDevices.FirstOrDefault(x => x.BleId == item.Id);
                            // Device info is read and saved when the device is unknown or its
                            // address was never confirmed. For example, an entry saved earlier
                            // with DeviceAddressUpdated false goes through SaveNewDevice again.
                            // Entries saved by ProcessSaveDevice skip this step.
                            if (knownDevice == null || !knownDevice.DeviceAddressUpdated)
                            {
                                using (var readDeviceInfoCancellation = new CancellationTokenSource(15000))
                                {
                                    var newlyFoundDevice = await _bleHelper.SaveNewDevice(item, device,
                                        readDeviceInfoCancellation.Token);
                                    if (newlyFoundDevice != null)
                                    {
                                        // This swaps the old entry for the freshly saved model, so
                                        // later lookups by BleId find the new data. When
                                        // knownDevice is null, the Remove call simply finds
                                        // nothing to remove.
                                        _knownDevices.Remove(knownDevice);
                                        _knownDevices.Add(newlyFoundDevice);
                                        knownDevice = newlyFoundDevice;
                                    }
                                    else
                                    {
                                        _userDialogs.Alert(StringRes.DeviceConfigurationReadError, null, StringRes.OK);
                                        return;
                                    }
                                }
                            }

                            // Rssi and PIN come from this scan and this connection. Address,
                            // firmware, name and update time come from the stored entry.
                            var deviceItem = new DeviceItemViewModel()
                            {
                                BleId = item.Id,
                                Rssi = item.Rssi,
                                PinCode = pinCode,
                                DeviceAddress = knownDevice.DeviceAddress,
                                FirmwareVersion = knownDevice.FirmwareVersion,
                                Name = knownDevice.Name,
                                ConfigurationUpdateTime = knownDevice.ConfigurationUpdateTime,
                            };

                            // The action sheet reports the choice through callbacks. Each option
                            // completes this source, so the choice can be awaited in the switch
                            // below.
                            var choiceTypeCompletionSource = new TaskCompletionSource<ChoiceType>();
                            var config = new ActionSheetConfig
                            {
                                Cancel = new ActionSheetOption(StringRes.Cancel,
                                    () => choiceTypeCompletionSource.SetResult(ChoiceType.Cancel)),
                                Options = new List<ActionSheetOption>
                                {
                                    new ActionSheetOption(StringRes.BasicSetup,
                                        () => choiceTypeCompletionSource.SetResult(ChoiceType.Guided)),
                                    new ActionSheetOption(StringRes.AdvancedSetup,
                                        () => choiceTypeCompletionSource.SetResult(ChoiceType.Advanced)),
                                    new ActionSheetOption(StringRes.UseDeviceSettings,
                                        () => choiceTypeCompletionSource.SetResult(ChoiceType.DeviceSettings)),
                                },
                                UseBottomSheet = true
                            };

                            await Task.Delay(750);
                            _userDialogs.ActionSheet(config);

                            switch (await choiceTypeCompletionSource.Task)
                            {
                                case ChoiceType.Guided:
                                    await GuidedSetup(device, deviceItem, pinCode);
                                    break;

                                case ChoiceType.Advanced:
                                    // The default configuration and an empty friendly name are
                                    // used here. forceUpdate is true, so the upload happens even
                                    // if the user changes nothing in the editor.
                                    await AdvancedSetup(device, deviceItem,
                                        _configurationManager.GetDefaultDeviceConfiguration(), string.Empty,
                                        pinCode,
                                        true);
                                    break;

                                case ChoiceType.DeviceSettings:
                                    // Reads the configuration and friendly name from the device
                                    // first, then opens the advanced editor with them.
                                    await ReadParametersToNavigateAdvanced(device, deviceItem, pinCode);
                                    break;
                            }
                        }
                    }
                    finally
                    {
                        // StartScanningAfterCommand only starts the timer when the view is active.
                        // Otherwise it just sets the flag, and ViewAppeared starts scanning later.
                        StartScanningAfterCommand();
                        connectCancellation.Dispose();
                    }
                });
                return _addDeviceCommand;
            }
        }

        #endregion

        /// <summary>
        /// async void, so callers cannot await it or catch its exceptions. It runs every time the
        /// screen appears and in this order: subscribe to Bluetooth state, apply any shared import,
        /// reload known devices, rebuild the offline list, check permission, then start scanning.
        /// </summary>
        public override async void ViewAppeared()
        {
            base.ViewAppeared();

            _bleService.SubscribeToBleStateChanged(OnBluetoothStateChanged);
            // Shared app data is imported with scanning stopped. It is cleared afterwards so the
            // next appearance does not import it again.
            if (App.AppShareInfo != null)
            {
                var transferAppDataService = new TransferAppDataService(NavigationService, _deviceDbService,
                    _configurationManager,
                    Mvx.IoCProvider.Resolve<IConfigurationDbService>(),
                    _userDialogs);
                await StopScanning();
                await transferAppDataService.UpdateConfigurationsFromExternal(App.AppShareInfo);
                App.AppShareInfo = null;
            }

            // Reloading discards the in-memory changes made since the last appearance and takes
            // the database state instead.
            _knownDevices = _deviceDbService.GetKnownDevices().ToList();
            // The offline list becomes the remembered known devices that are not already in the
            // online list. Example: with A remembered and online, B remembered, and C forgotten,
            // only B is shown offline.
            OfflineDevices.Devices.ReplaceWith(_knownDevices.Where(x =>
                    !OnlineDevices.Devices.Any(od => od.BleId == x.BleId)
                    && x.IsRemember)
                .Select(Mapper.Map<DeviceItemViewModel>));

            // Once refused, it is not asked again while this screen lives: the system's dialog pauses
            // the screen, which runs this again as it comes back.
            PermissionDenied = PermissionDenied || !await _bleService.RequestLocationPermission();

            // The timer is not started while Bluetooth is off, while a command has paused
            // scanning, or once permission has been refused.
            if (BluetoothIsOn && _shouldStartScan && !PermissionDenied)
            {
                StartScanning();
            }
        }

        public override void ViewDisappeared()
        {
            base.ViewDisappeared();

            _bleService.UnsubscribeToBleStateChanged();
            // Not awaited. The timer and the token are cleared at once, before the 700 ms wait
            // inside StopScanning.
            StopScanning();
        }

        /// <summary>
        /// The scan service calls OnDeviceFound for each device while the scan is running. After
        /// the scan returns, the full list of found devices is used to reconcile the three
        /// collections.
        /// </summary>
        private async Task ScanForDevices(CancellationToken cancellationToken)
        {
            try
            {
                try
                {
                    var devices = await _bleService.ScanForDevices(cancellationToken, OnDeviceFound);

                    var deviceList = devices.ToList();
                    // Remembered known devices missing from this scan are taken out of the online
                    // list and become the whole offline list. Because ReplaceWith is used, offline
                    // devices from earlier scans that were seen this time are dropped from it.
                    var knownDevicesFound = _knownDevices
                        .Where(kd => kd.IsRemember &&
                                     !deviceList.Any(d => d.Id == kd.BleId))
                        .Select(Mapper.Map<DeviceItemViewModel>)
                        .ToList();
                    OnlineDevices.Devices.RemoveItems(knownDevicesFound);
                    OfflineDevices.Devices.ReplaceWith(knownDevicesFound);

                    // New devices that were not seen in this scan are removed. The new list
                    // therefore only holds devices from the latest scan.
                    var unknownAdded = NewDevices.Where(
                            nd =>
                                !deviceList.Any(x => x.Id == nd.Id))
                        .ToList();
                    NewDevices.RemoveItems(unknownAdded);

                    RaisePropertyChanged(() => NewDeviceCount);
                }
                catch (OperationCanceledException)
                {
                    // A cancellation is logged and swallowed here. ScanAndRefreshState checks the
                    // token itself after this returns.
                    _logger.Error(
                        "--------------------------------------------------Scanning operation was cancelled");
                }
                catch (Exception e)
                {
                    _logger.ErrorException(nameof(ScanForDevices), e);
                }
            }
            finally
            {
                // Runs whether the scan succeeded, was cancelled or failed, so the loading state
                // is always cleared.
                IsLoading = false;
            }
        }

        /// <summary>
        /// Timer callback. The state argument is ignored, and each tick starts a full
        /// scan-and-refresh run.
        /// </summary>
        private async Task TimerElapsed(object state)
        {
            _logger.Debug($"TimerElapsed. Signal at {DateTime.Now.ToString("HH:mm:ss")}");
            await ScanAndRefreshState();
        }

        /// <summary>
        /// Has three phases, and each one gets its own token source stored in the shared field.
        /// First a 10 second scan and a 700 ms pause. Then new devices are saved, with 15 seconds
        /// allowed per device, so three new devices give 45 seconds. Then online devices are
        /// refreshed, with 30 seconds per device, so two give 60 seconds, and duplicates are
        /// merged.
        /// </summary>
        public async Task ScanAndRefreshState()
        {
            try
            {
                using (_scanningCancellationTokenSource = new CancellationTokenSource(10000))
                {
                    var cancellationToken = _scanningCancellationTokenSource.Token;
                    _logger.Error($"!!!!!!Ble Issue. Start scanning");
                    await ScanForDevices(cancellationToken);

                    // A cancelled token, whether from StopScanning or from the 10 second limit,
                    // ends the run here and skips the save and refresh phases.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        _logger.Error($"!!!!!!Ble Issue. Scanning interrupted");
                        return;
                    }

                    try
                    {
                        // Cancellation during this pause is swallowed. The check below then ends
                        // the run.
                        await Task.Delay(700, cancellationToken);
                    }
                    catch (Exception)
                    {
                    }

                    if (cancellationToken.IsCancellationRequested)
                    {
                        _logger.Debug($"!!!!!!Ble Issue. Scanning interrupted");
                        return;
                    }
                }

                _logger.Debug($"!!!!!!Ble Issue. Finish scanning");
                if (NewDevices.Any())
                {
                    using (_scanningCancellationTokenSource = new CancellationTokenSource(15000 * NewDevices.Count))
                    {
                        var cancellationToken = _scanningCancellationTokenSource.Token;
                        // A snapshot is taken, because scan callbacks can change NewDevices while
                        // SaveNewDevices is being awaited.
                        var unknowAddedDevices = NewDevices.ToList();
                        var availableDevices =
                            await _bleHelper.SaveNewDevices(unknowAddedDevices, cancellationToken);
                        foreach (var availableDevice in availableDevices)
                        {
                            // Saved devices are matched to known ones by DeviceAddress, not by
                            // BleId. An unmatched device is added to the in-memory list.
                            var knownDevice = _knownDevices.FirstOrDefault(x =>
                                x.DeviceAddress == availableDevice.DeviceAddress);
                            if (knownDevice == null)
                            {
                                _knownDevices.Add(availableDevice);
                            }
                            else
                            {
                                // An empty BleId marks an entry stored without a Bluetooth id. The
                                // matching device found now gives that entry its id and moves it
                                // online.
                                if (knownDevice.BleId == Guid.Empty)
                                {
                                    FoundDeviceFromImported(knownDevice, availableDevice.BleId);
                                }
                            }
                        }
                    }
                }

                if (OnlineDevices.Devices.Any())
                {
                    using (_scanningCancellationTokenSource =
                        new CancellationTokenSource(OnlineDevices.Devices.Count * (30 * 1000)))
                    {
                        var cancellationToken = _scanningCancellationTokenSource.Token;
                        _logger.Trace($"!!!!!!Ble Issue. RefreshDeviceStatus");
                        // Gets the online items together with the known list. The log line below
                        // records the addresses after the call, because this step can change the
                        // known entries.
                        await _bleHelper.RefreshExistingDevicesStatus(OnlineDevices.Devices, _knownDevices,
                            _configurationManager, cancellationToken);
                        _logger.Debug("After RefreshExistingDevicesStatus device address " +
                                      string.Join(", ", _knownDevices.Select(x => x.DeviceAddress)));
                        if (cancellationToken.IsCancellationRequested)
                        {
                            _logger.Error($"!!!!!!Ble Issue. RefreshDeviceStatus interrupted");
                            return;
                        }

                        // Remove merge devices
                        var devicesToRemove = new List<DeviceModel>();
                        // Entries that share a DeviceAddress are grouped. In each group with more
                        // than one entry, the ones without a BleId are dropped. Example: two
                        // entries with address X, one linked and one with an empty BleId, leave
                        // only the linked one in memory, and the first offline item with address X
                        // is removed.
                        var duplicateDevices = _knownDevices
                            .GroupBy(kd => kd.DeviceAddress)
                            .Where(kd => kd.Count() > 1);
                        foreach (var grouping in duplicateDevices)
                        {
                            devicesToRemove.AddRange(grouping.Where(x => x.BleId == Guid.Empty));
                        }

                        foreach (var mergedDevice in devicesToRemove)
                        {
                            _knownDevices.Remove(mergedDevice);
                            var inOffline = OfflineDevices.Devices.FirstOrDefault(x =>
                                x.DeviceAddress == mergedDevice.DeviceAddress);
                            if (inOffline != null)
                            {
                                OfflineDevices.Devices.Remove(inOffline);
                            }
                        }
                    }
                }
            }
            catch (OperationCanceledException opEx)
            {
                _logger.ErrorException(opEx.Message, opEx);
            }
            catch (Exception ex)
            {
                _logger.ErrorException(ex.Message, ex);
            }
            finally
            {
                // The field is cleared on every exit, so StopScanning has nothing to cancel until
                // the next run starts.
                _scanningCancellationTokenSource = null;
            }
        }

        /// <summary>
        /// Links a stored entry that had no Bluetooth id to the id seen in the scan. The entry is
        /// marked remembered and saved to the database, then shown online and removed from the new
        /// and offline lists.
        /// </summary>
        private void FoundDeviceFromImported(DeviceModel knownDevice, Guid bleId)
        {
            knownDevice.BleId = bleId;
            knownDevice.IsRemember = true;
            _deviceDbService.SaveOrUpdateDevice(knownDevice);

            var deviceVm = Mapper.Map<DeviceItemViewModel>(knownDevice);
            deviceVm.IsOnline = true;
            OnlineDevices.Devices.AddOrUpdatePositionSorted(deviceVm, x => x.Rssi, false);

            // The lookup uses the id just assigned, so the same device seen as new earlier in this
            // run is removed from that list.
            var newDevice = NewDevices.FirstOrDefault(x => x.Id == knownDevice.BleId);
            if (newDevice != null)
            {
                NewDevices.Remove(newDevice);
                RaisePropertyChanged(() => NewDeviceCount);
            }

            var offline = OfflineDevices.Devices.FirstOrDefault(x => x.DeviceAddress == knownDevice.DeviceAddress);
            if (offline != null)
            {
                OfflineDevices.Devices.Remove(offline);
            }
        }

        #region Events

        /// <summary>
        /// When Bluetooth turns on, any old timer is disposed and a new one is created with a due
        /// time of 0 and a period of 25000. When it turns off from the on state, scanning stops
        /// without awaiting and a toast is shown. Other transitions do nothing.
        /// </summary>
        private void OnBluetoothStateChanged(BleChangedEventArgs args)
        {
            if (args.NewState == BleChangedEventArgs.BleState.On)
            {
                _timer?.Dispose();
                _timer = null;
                _timer = new Timer(TimerElapsed, null, 0, 25000, true);
            }
            else if (args.OldState == BleChangedEventArgs.BleState.On)
            {
                StopScanning();
                _userDialogs.Toast(StringRes.BluetoothOff);
            }
        }

        /// <summary>
        /// Called by the scan for each found device. Only known devices that are still remembered
        /// go online. Forgotten known devices and unknown devices go to the new list.
        /// </summary>
        private void OnDeviceFound(IDevice device)
        {
            var knownDevice = _knownDevices.FirstOrDefault(x => x.BleId == device.Id);
            if (knownDevice != null && knownDevice.IsRemember)
            {
                knownDevice.Rssi = device.Rssi;
                AddDeviceFoundToKnown(knownDevice);
            }
            else
            {
                AddDeviceFoundToNew(device);
            }
        }

        #endregion

        /// <summary>
        /// A device seen for the first time is looked up in the database by BleId so the list can
        /// show a stored name. A device already listed only has its Rssi updated.
        /// </summary>
        private void AddDeviceFoundToNew(IDevice device)
        {
            var existingDevice = NewDevices.FirstOrDefault(x => x.Id == device.Id);
            if (existingDevice == null)
            {
                var importedDevice = _deviceDbService.FindDeviceByBleId(device.Id);
                existingDevice = new NewDeviceItemViewModel()
                {
                    Id = device.Id,
                    Rssi = device.Rssi,
                    DisplayName = importedDevice?.Name
                };
            }
            else
            {
                existingDevice.Rssi = device.Rssi;
            }

            // The item is placed by Rssi whether it was just created or only updated, so a
            // stronger signal moves a device up or down the list.
            NewDevices.AddOrUpdatePositionSorted(existingDevice, x => x.Rssi, false);
            RaisePropertyChanged(() => NewDeviceCount);
        }

        /// <summary>
        /// Moves a remembered known device to the online list, or updates its Rssi if it is already
        /// there. Any offline item with the same BleId is then removed so the device is not listed
        /// in both tabs.
        /// </summary>
        private void AddDeviceFoundToKnown(DeviceModel device)
        {
            var deviceItem = OnlineDevices.Devices.FirstOrDefault(x => x.BleId == device.BleId);
            if (deviceItem == null)
            {
                deviceItem = Mapper.Map<DeviceItemViewModel>(device);
                deviceItem.IsOnline = true;
                OfflineDevices.UpdateDeviceItemStatusLocal(deviceItem);
            }
            else
            {
                deviceItem.Rssi = device.Rssi;
            }

            OnlineDevices.Devices.AddOrUpdatePositionSorted(deviceItem, x => x.Rssi, false);

            var offline = OfflineDevices.Devices.FirstOrDefault(x => x.BleId == deviceItem.BleId);
            if (offline != null)
            {
                OfflineDevices.Devices.Remove(offline);
            }
        }

        public async Task ShowInitialViewModels()
        {
            // Both tab pages are navigated to at the same time, and this waits for both to finish.
            await Task.WhenAll(new List<Task>
            {
                NavigationService.Navigate(this.OnlineDevices),
                NavigationService.Navigate(this.OfflineDevices)
            });
        }

        /// <summary>
        /// Marks the device as not remembered, both in the database and in memory, removes it from
        /// both tabs and lists it again as a new device.
        /// </summary>
        public void ForgetDevice(DeviceItemViewModel device)
        {
            _deviceDbService.ForgetDevice(device.DeviceAddress);
            // When both sides have a BleId, the match uses BleId. Otherwise it uses DeviceAddress,
            // and only when both addresses are non-empty. Example: an entry stored with an empty
            // BleId is still matched by its address.
            var known = _knownDevices.FirstOrDefault(x =>
                Guid.Empty != x.BleId && Guid.Empty != device.BleId
                    ? x.BleId == device.BleId
                    : !string.IsNullOrEmpty(x.DeviceAddress) && !string.IsNullOrEmpty(device.DeviceAddress) &&
                      x.DeviceAddress == device.DeviceAddress);
            if (known != null)
            {
                known.IsRemember = false;
            }

            OnlineDevices.Devices.Remove(device);
            OfflineDevices.Devices.Remove(device);

            // The forgotten device becomes a new item with its BleId, Rssi and Name. If its BleId
            // is empty, the new item's Id is Guid.Empty.
            var newDevice = new NewDeviceItemViewModel()
            {
                Id = device.BleId,
                Rssi = device.Rssi,
                DisplayName = device.Name
            };
            NewDevices.AddOrUpdatePositionSorted(newDevice, x => x.Rssi, false);
            RaisePropertyChanged(() => NewDeviceCount);
        }

        /// <summary>
        /// Opens the configuration guide. A null result does nothing. Skip opens the advanced
        /// editor with the guide's configuration and a forced upload. SkipAtFirst reads the
        /// device's settings first. CreateOrUpdate saves the device after confirmation, uploads,
        /// reads the status and opens the device.
        /// </summary>
        private async Task GuidedSetup(IDeviceService device, DeviceItemViewModel item, string pinCode)
        {
            var guideResult = await NavigationService
                .Navigate<ConfigurationGuideViewModel, ConfigurationGuideParameter, EditConfigurationResult>(
                    new ConfigurationGuideParameter()
                    {
                        ShowDeviceName = true,
                        Firmware = FirmwareVersion.FromString(item.FirmwareVersion)
                    });

            if (guideResult != null)
            {
                switch (guideResult.Action)
                {
                    case EditConfigurationResult.CrudAction.Skip:
                        await AdvancedSetup(device, item, guideResult.Configuration, string.Empty, pinCode, true);
                        break;
                    case EditConfigurationResult.CrudAction.SkipAtFirst:
                        await ReadParametersToNavigateAdvanced(device, item, pinCode);
                        break;
                    case EditConfigurationResult.CrudAction.CreateOrUpdate:
                        if (await _bleHelper.ShouldSaveConfiguration(device, StringRes.UploadConfigurationToDevice))
                        {
                            // Saving must come before the status read below. MoveToKnownDevices
                            // makes sure the known list holds an entry with this BleId, which the
                            // First call needs.
                            ProcessSaveDevice(item, guideResult);
                            await UploadParametersToDevice(device, guideResult.Configuration, item,
                                guideResult.DeviceFriendlyName, pinCode);

                            // The status read is limited to 7 seconds. The loading dialog is
                            // hidden even if the read throws.
                            using (var cancellationTokenSource = new CancellationTokenSource(7 * 1000))
                            {
                                try
                                {
                                    _userDialogs.ShowLoading(StringRes.ReadDeviceStatus);
                                    await _bleHelper.UpdateDeviceStatus(device, item,
                                        _knownDevices.First(x => x.BleId == item.BleId),
                                        cancellationTokenSource.Token);
                                }
                                finally
                                {
                                    _userDialogs.HideLoading();
                                }
                            }

                            await OnlineDevices.OpenDevice(device, item, guideResult.Configuration);
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// Opens the configuration editor. On CreateOrUpdate, and after the user confirms, it saves
        /// the device, reads its status and opens it. The upload only runs if the configuration or
        /// the friendly name changed, or if forceUpdate is set.
        /// </summary>
        public async Task AdvancedSetup(IDeviceService device, DeviceItemViewModel item,
            DeviceConfigurationModel deviceConfiguration, string friendlyName, string pinCode, bool forceUpdate)
        {
            var editConfigurationResult =
                await NavigationService
                    .Navigate<EditDeviceConfigurationViewModel, EditDeviceConfigurationParameter,
                        EditConfigurationResult>(
                        new EditDeviceConfigurationParameter(deviceConfiguration,
                            FirmwareVersion.FromString(item.FirmwareVersion), true)
                        {
                            FriendlyName = friendlyName
                        });

            if (editConfigurationResult != null && editConfigurationResult.Action ==
                EditConfigurationResult.CrudAction.CreateOrUpdate)
            {
                if (await _bleHelper.ShouldSaveConfiguration(device, StringRes.UploadConfigurationToDevice))
                {
                    ProcessSaveDevice(item, editConfigurationResult);
                    using (var cancellationTokenSource = new CancellationTokenSource(7 * 1000))
                    {
                        try
                        {
                            _userDialogs.ShowLoading(StringRes.ReadDeviceStatus);
                            await _bleHelper.UpdateDeviceStatus(device, item,
                                _knownDevices.First(x => x.BleId == item.BleId),
                                cancellationTokenSource.Token);
                        }
                        finally
                        {
                            _userDialogs.HideLoading();
                        }
                    }

                    // Example: when the settings were read from the device, forceUpdate is false.
                    // If the user then keeps the same settings and name, nothing is uploaded, but
                    // the device is still saved and opened.
                    if (!_configurationManager.AreTheSame(deviceConfiguration,
                            editConfigurationResult.Configuration) ||
                        editConfigurationResult.DeviceFriendlyName != friendlyName || forceUpdate)
                    {
                        await UploadParametersToDevice(device, editConfigurationResult.Configuration, item,
                            editConfigurationResult.DeviceFriendlyName, pinCode);
                    }

                    await OnlineDevices.OpenDevice(device, item, editConfigurationResult.Configuration);
                }
            }
        }

        /// <summary>
        /// Both reads share one 20 second token. The finally hides the loading dialog on every
        /// path, including exceptions. Unknown and Error show the same alert, and any other status
        /// shows nothing.
        /// </summary>
        private async Task ReadParametersToNavigateAdvanced(IDeviceService device, DeviceItemViewModel item,
            string pinCode)
        {
            try
            {
                using (var readDeviceConfigurationCancellation = new CancellationTokenSource(20 * 1000))
                {
                    var cancellationToken = readDeviceConfigurationCancellation.Token;
                    _userDialogs.ShowLoading(StringRes.ReadConfigurationFromDevice);
                    var parametersFromDevice =
                        await _deviceInfoService.ReadParameters(device,
                            _configurationManager.GetDefaultDeviceConfiguration(), cancellationToken,
                            FirmwareVersion.FromString(item.FirmwareVersion));
                    switch (parametersFromDevice.Status)
                    {
                        case CommandResponseStatus.OK:
                            var friendlyName =
                                await _deviceInfoService.GetFriendlyName(device, cancellationToken);
                            _userDialogs.HideLoading();
                            // The advanced editor only opens when both the parameters and the
                            // friendly name were read successfully.
                            if (friendlyName.Status == CommandResponseStatus.OK)
                            {
                                await AdvancedSetup(device, item, parametersFromDevice.Result,
                                    friendlyName.Result, pinCode,
                                    false);
                            }
                            else
                            {
                                _userDialogs.Alert(StringRes.DeviceConfigurationReadError, null, StringRes.OK);
                            }

                            break;

                        case CommandResponseStatus.Unknown:
                            _userDialogs.Alert(StringRes.DeviceConfigurationReadError, null, StringRes.OK);
                            break;

                        case CommandResponseStatus.Error:
                            _userDialogs.Alert(StringRes.DeviceConfigurationReadError, null, StringRes.OK);
                            break;
                    }
                }
            }
            finally
            {
                _userDialogs.HideLoading();
            }
        }

        /// <summary>
        /// Takes the edited friendly name and stores the device as remembered, with
        /// DeviceAddressUpdated set. This makes a later AddDeviceCommand skip the SaveNewDevice
        /// step for it. It then moves the item into the online list.
        /// </summary>
        private void ProcessSaveDevice(DeviceItemViewModel item,
            EditConfigurationResult editConfigurationResult)
        {
            item.Name = editConfigurationResult.DeviceFriendlyName;
            var knownDevice = Mapper.Map<DeviceModel>(item);
            knownDevice.Configuration =
                Mapper.Map<ShortcutConfigurationModel>(editConfigurationResult.Configuration);
            knownDevice.IsRemember = true;
            knownDevice.DeviceAddressUpdated = true;
            _deviceDbService.SaveOrUpdateDevice(knownDevice);

            MoveToKnownDevices(device: item);
        }

        /// <summary>
        /// Removes the device from the new list and shows it online. It then either marks the
        /// existing known entry as remembered or adds a new entry mapped from the item, so that
        /// lookups by BleId afterwards succeed.
        /// </summary>
        private void MoveToKnownDevices(DeviceItemViewModel device)
        {
            var newDevice = NewDevices.FirstOrDefault(x => x.Id == device.BleId);
            if (newDevice != null)
            {
                NewDevices.Remove(newDevice);
            }

            OnlineDevices.Devices.AddOrUpdatePositionSorted(device, x => x.Rssi, false);
            var knownDevice = _knownDevices.FirstOrDefault(x => x.BleId == device.BleId);
            if (knownDevice != null)
            {
                knownDevice.IsRemember = true;
            }
            else
            {
                _knownDevices.Add(Mapper.Map<DeviceModel>(device));
            }

            RaisePropertyChanged(() => NewDeviceCount);
        }

        /// <summary>
        /// Uploads the configuration, name and PIN. The item's PIN is replaced by the returned one
        /// only when the device answers OK, and any other status leaves it unchanged.
        /// </summary>
        private async Task
            UploadParametersToDevice(IDeviceService device, DeviceConfigurationModel deviceConfiguration,
                DeviceItemViewModel item, string friendlyName, string pinCode)
        {
            var uploadResult = await _bleHelper.UploadParametersToDevice(device,
                deviceConfiguration, item.DeviceAddress,
                friendlyName, pinCode, FirmwareVersion.FromString(item.FirmwareVersion));
            if (uploadResult.Response.Status == CommandResponseStatus.OK)
            {
                item.PinCode = uploadResult.UpdatedPinCode;
            }
        }

        public void StartScanning(int delay = 0)
        {
            // A running timer that has not been cancelled is left alone, so calling this again
            // while scanning has no effect.
            if (_timer == null || _timer.IsCancellationRequested)
            {
                _timer?.Dispose();
                // Timer ticks scan every 25 seconds. Each tick runs a 9 second scan plus the save
                // and refresh steps.
                _timer = new Timer(TimerElapsed, "MyDevices", delay, 25000, true);
            }
        }

        /// <summary>
        /// The timer is dropped first so that no new tick starts, and then the running phase is
        /// cancelled. The 700 ms wait only happens for callers that await this method.
        /// </summary>
        public async Task StopScanning()
        {
            _timer?.Dispose();
            _timer = null;
            _scanningCancellationTokenSource?.Cancel();
            _scanningCancellationTokenSource = null;
            await Task.Delay(700); //Pending scans should be finished
        }

        /// <summary>
        /// Pairs with StopScanningBeforeCommand. It sets the flag again and starts the timer only
        /// while the view is active.
        /// </summary>
        public void StartScanningAfterCommand(int delay = 0)
        {
            _shouldStartScan = true;
            if (IsActive)
            {
                StartScanning(delay);
            }
        }

        /// <summary>
        /// Sets the flag before stopping, so a ViewAppeared during the command does not restart the
        /// timer.
        /// </summary>
        public async Task StopScanningBeforeCommand()
        {
            _shouldStartScan = false;
            await StopScanning();
        }

        public async Task<bool> UpdateDeviceAddress(IDeviceService device, DeviceItemViewModel item,
            CancellationToken cancellationToken)
        {
            // The known entry can be null when no entry has this BleId. It is passed on to the
            // helper as it is.
            var knownDevice = _knownDevices.FirstOrDefault(x => x.BleId == item.BleId);
            return await _bleHelper.UpdateDeviceAddress(device, knownDevice, item, cancellationToken);
        }
    }
}
