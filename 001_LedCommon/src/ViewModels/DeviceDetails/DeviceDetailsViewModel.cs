/*
 * Runs the details screen for one BLE device: Prepare keeps the navigation parameter and its
 * device service, and Initialize loads the stored configuration and device record, builds the
 * status panel, configuration rows and action lists, then sends the clock to the device. While the
 * view is visible, a repeating timer polls status, extended status and fault status, or scans and
 * reconnects while the device is offline. Each device command stops polling with
 * StopReadStatusBeforeCommand and restarts it in a finally block, so polling reads and command
 * traffic do not run at the same time. _device, _configuration, _parameter and _deviceService are
 * shared by all these paths, and the parameter and polling flags are saved to and restored from
 * the bundle.
 */
using Acr.UserDialogs;
using AutoMapper;
using Led.Common.Enums;
using Led.Common.Helper;
using Led.Common.Interfaces;
using Led.Common.Model;
using Led.Common.Model.Ble;
using Led.Common.Model.Manager;
using Led.Common.Resources;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using Newtonsoft.Json;
using Plugin.BLE.Abstractions.Contracts;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Led.Common.ViewModels.EditConfiguration;
using Led.Common.ViewModels.FirmwareUpdate;
using Led.Common.ViewModels.Logs;
using Timer = Led.Common.Helper.Timer;

namespace Led.Common.ViewModels.DeviceDetails
{
    public class DeviceDetailsViewModel : BaseViewModel<DeviceDetailsParameter, DeviceDetailsResult>
    {
        /// <summary>
        /// Period handed to the polling timer, and also the pause after a device action before its
        /// button is re-enabled and polling resumes (2000 ms).
        /// </summary>
        private const int ReadStatusDelay = 2000;
        /// <summary>
        /// Each poll tick uses one token source that cancels after 10000 ms, so a stuck status
        /// read, scan or reconnect ends that tick instead of blocking the next one.
        /// </summary>
        private const int ReadStatusTimeout = 10000;

        private readonly IDeviceDbService _deviceDbService;
        private readonly ICommonDbService _dbService;
        private readonly IConfigurationManager _configurationManager;
        private readonly IBleService _bleService;
        private readonly IBleDeviceInfoService _bleInfoService;
        /// <summary>
        /// Not readonly because Prepare sets it from the parameter and ReloadFromBundle replaces it
        /// with an offline device.
        /// </summary>
        private IDeviceService _deviceService;
        private readonly IUserDialogs _userDialogs;
        private readonly IBleHelper _bleHelper;

        /// <summary>
        /// Null whenever polling is stopped; StartReadStatus uses that to decide whether to create
        /// a new timer.
        /// </summary>
        private Timer _timer;

        private DeviceConfigurationModel _configuration;
        private DeviceModel _device;
        /// <summary>
        /// Holds the address, BLE id, firmware version, mismatch flag and remote configuration; it
        /// is stored in the bundle as JSON so the screen can be rebuilt.
        /// </summary>
        private DeviceDetailsParameter _parameter;
        /// <summary>
        /// Only written to and read back from the bundle in this class.
        /// </summary>
        private bool _isEditMode;

        private DeviceStateEnum _deviceState;
        public MvxObservableCollection<DeviceDetailsConfigurationStateItem> ConfigurationStates { get; set; } = new MvxObservableCollection<DeviceDetailsConfigurationStateItem>();
        public MvxObservableCollection<DeviceDetailsActionItem> DeviceActions { get; set; } = new MvxObservableCollection<DeviceDetailsActionItem>();
        public MvxObservableCollection<DeviceDetailsConfigurationActionItem> AdditionalActions { get; set; } = new MvxObservableCollection<DeviceDetailsConfigurationActionItem>();

        public DeviceDetailsViewModel(
            IMvxNavigationService navigationService,
            IDeviceDbService deviceDbService,
            ICommonDbService dbService,
            IConfigurationManager configurationManager,
            IBleService bleService,
            IBleDeviceInfoService bleInfoService, 
            IUserDialogs userDialogs,
            IBleHelper bleHelper): base(navigationService)
        {
            _deviceDbService = deviceDbService;
            _dbService = dbService;
            _configurationManager = configurationManager;
            _bleService = bleService;
            _bleInfoService = bleInfoService;
            _userDialogs = userDialogs;
            _bleHelper = bleHelper;
        }

        private bool _isOnline;
        /// <summary>
        /// The setter copies the value into DeviceDetailsStatus as well. The null check is needed
        /// because Prepare sets IsOnline before Initialize creates the status view model.
        /// </summary>
        public bool IsOnline
        {
            get => _isOnline;
            set
            {
                SetProperty(ref _isOnline, value);
                if (DeviceDetailsStatus != null)
                {
                    DeviceDetailsStatus.IsOnline = value;
                }
            }
        }
        public DeviceDetailsStatusViewModel DeviceDetailsStatus { get; set; }

        public DeviceStateEnum DeviceState
        {
            get => _deviceState;
            set => SetProperty(ref _deviceState, value);
        }

        private int _rssiPercent;
        public int RssiPercent
        {
            get => _rssiPercent;
            set => SetProperty(ref _rssiPercent, value);
        }

        private IMvxAsyncCommand _saveOrEditNameCommand;
        /// <summary>
        /// The prompt is callback based, so a TaskCompletionSource turns the user's answer into an
        /// awaitable result; the command continues only once one of the callbacks completes it.
        /// </summary>
        public IMvxAsyncCommand SaveOrEditNameCommand => _saveOrEditNameCommand ?? (_saveOrEditNameCommand = new MvxAsyncCommand(async () =>
        {
            var completionSource = new TaskCompletionSource<PromptResult>();

            _userDialogs.Prompt(new CustomPromptConfig
            {
                InputType = Acr.UserDialogs.InputType.Name,
                Message = StringRes.UpdateDeviceName,
                Text = PageTitle,
                CancelText = StringRes.Cancel,
                OkText = StringRes.OK,
                MaxLength = 32,
                Placeholder = StringRes.DeviceName,
                ValidatingOnAction = promptResult =>
                {
                    // On cancel the prompt closes and the await receives the non-OK result, which
                    // skips the upload.
                    if (!promptResult.Ok)
                    {
                        completionSource.SetResult(promptResult);
                        return new PromptValidateResult {IsError = false};
                    }

                    // ValidateDeviceName returns null for a valid name and error text otherwise.
                    // On error the source is left incomplete, so the prompt shows the error and
                    // the await keeps waiting for another attempt.
                    var validationResult = NameValidator.ValidateDeviceName(promptResult.Text);
                    if (validationResult != null)
                    {
                        return new PromptValidateResult {IsError = true, ErrorText = validationResult};
                    }

                    completionSource.SetResult(promptResult);
                    return new PromptValidateResult {IsError = false};
                },
                OnAction = promptResult =>
                {
                    // Completes the awaited result with whatever the dialog reports for the
                    // action.
                    completionSource.SetResult(promptResult);
                },
                OnTextChanged = args => { 
                    // Re-checks validity on every keystroke so the dialog can reflect it while the
                    // user types, using the same validator as above.
                    args.IsValid = NameValidator.ValidateDeviceName(args.Value) == null;
                }
            });

            var promptResult = await completionSource.Task;
            if (promptResult.Ok)
            {
                try
                {
                    _userDialogs.ShowLoading(StringRes.UploadDeviceName);
                    // The trimmed name is used both for the upload and for the local record, so
                    // both sides store the same text.
                    var deviceName = promptResult.Text.Trim();
                    // The upload uses the current pin code. On success the helper returns an
                    // updated pin code, which replaces the one held for later commands.
                    var result = await _bleHelper.UploadFriendlyNameToDevice(_deviceService, _device.DeviceAddress, deviceName, _device.PinCode);
                    // On any non-OK status the local name, title and pin stay unchanged and no
                    // message is shown.
                    if (result.Response.Status == CommandResponseStatus.OK)
                    {
                        _device.PinCode = result.UpdatedPinCode;
                        _deviceDbService.UpdateFriendlyName(_device.DeviceAddress, deviceName);
                        _device.Name = deviceName;
                        PageTitle = deviceName;
                    }
                }
                finally
                {
                    // The loading indicator is hidden even when the upload throws.
                    _userDialogs.HideLoading();
                }
            }
        }));

        private string _deviceNameError;
        public string DeviceNameError
        {
            get => _deviceNameError;
            set => SetProperty(ref _deviceNameError, value);
        }

        private bool _deviceNameIsValid;
        public bool DeviceNameIsValid
        {
            get => _deviceNameIsValid;
            set => SetProperty(ref _deviceNameIsValid, value);
        }

        /// <summary>
        /// Called before Initialize, so only the parameter and connection flag are taken here; the
        /// device record is loaded later.
        /// </summary>
        public override void Prepare(DeviceDetailsParameter parameter)
        {
            _parameter = parameter;
            _deviceService = parameter.DeviceService;
            IsOnline = _deviceService.Connected;
        }

        public override async Task Initialize()
        {
            // Configuration and device record are both looked up by the device address and must be
            // loaded first, because every later step in this method reads them.
            _configuration = _configurationManager.GetConfigurationByDeviceId(_parameter.DeviceAddress);
            _device = _deviceDbService.GetDevice(_parameter.DeviceAddress);
            PageTitle = _device.Name;
            // When disconnected, the tank level values are reset to zero or off, so stale values
            // from the stored status are not shown.
            if (_deviceService.Connected)
            {
                UpdateLowLevel(_device.DeviceStatus);
            }
            else
            {
                DisableLowLevel();
            }

            DeviceDetailsStatus = new DeviceDetailsStatusViewModel
            {
                LastConnected = _device.LastConnectedTime.DateTime,
                IsOnline = IsOnline
            };

            // A device without a stored extended status keeps the default DeviceState and an
            // unfilled status panel until the first successful poll.
            if (_device.ExtendedDeviceStatus != null)
            {
                DeviceState = _device.ExtendedDeviceStatus.DeviceState;
                DeviceDetailsStatus.Update(_device.ExtendedDeviceStatus, _configuration);
            }

            // These builders read _configuration and _parameter, so they must run after the loads
            // above.
            SetupConfigurationStates();
            AddAdditionalActions();

            // At this point IsAlarm is still false, so every action is enabled when online and
            // only Diagnostics is enabled when offline.
            AddDeviceActions();
            // Sent last, after the screen content is ready; it does nothing unless auto update is
            // on and the device is connected.
            await SendTimeToDevice();
        }

        /// <summary>
        /// Bundle data holds strings only, so the parameter is stored as JSON and the flags are
        /// stored through bool.ToString. ReloadFromBundle reads the flags back with
        /// Convert.ToBoolean.
        /// </summary>
        protected override void SaveStateToBundle(IMvxBundle bundle)
        {
            base.SaveStateToBundle(bundle);
            bundle.Data[nameof(_parameter)] = JsonConvert.SerializeObject(_parameter);
            bundle.Data[nameof(_shouldStartScan)] = _shouldStartScan.ToString();
            bundle.Data[nameof(_isEditMode)] = _isEditMode.ToString();
        }

        protected override void ReloadFromBundle(IMvxBundle state)
        {
            base.ReloadFromBundle(state);
            _parameter = JsonConvert.DeserializeObject<DeviceDetailsParameter>(state.Data[nameof(_parameter)]);
            // The device service is not taken from the deserialized parameter; an offline device
            // is built from the saved BLE id, and polling reconnects it once a scan finds the
            // device.
            _deviceService = _bleService.CreateOfflineDevice(_parameter.BleId);
            _shouldStartScan = Convert.ToBoolean(state.Data[nameof(_shouldStartScan)]);
            _isEditMode = Convert.ToBoolean(state.Data[nameof(_isEditMode)]);
        }

        private bool _shouldStartScan = true;
        /// <summary>
        /// Any configuration mismatch is resolved before polling starts. Polling starts only if no
        /// command is in progress. For example, when ShowConfiguration returns from the edit
        /// screen, _shouldStartScan is still false here, and that method's finally block restarts
        /// polling instead.
        /// </summary>
        public override async void ViewAppeared()
        {
            base.ViewAppeared();
            if (_parameter.IsConfigurationMismatch)
            {
                await ResolveMismatch();
            }
            if (_shouldStartScan)
            {
                StartReadStatus();
            }
        }

        /// <summary>
        /// Polling stops whenever the view is hidden, but _shouldStartScan is left as is, so the
        /// next ViewAppeared resumes polling unless a command is running.
        /// </summary>
        public override void ViewDisappeared()
        {
            base.ViewDisappeared();
            StopReadStatus();
        }

        public override async Task<bool> OnBackPressed()
        {
            return await Close(new DeviceDetailsResult());
        }

        private void StartReadStatus()
        {
            // A new timer is created only when there is none or the old one was cancelled, so
            // repeated calls never stack several timers.
            if (_timer == null || _timer.IsCancellationRequested)
            {
                _timer = new Timer(TimerTick, 0, 0, ReadStatusDelay, true);
            }
        }

        private void StopReadStatus()
        {
            // Cancelling the current tick's token aborts its pending reads, scan or reconnect.
            // Disposing the timer then stops further ticks.
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource = null;

            _timer?.Dispose();
            _timer = null;
        }

        /// <summary>
        /// If the view is not active, only the flag is set, and ViewAppeared starts polling when
        /// the screen is shown again.
        /// </summary>
        private void StartReadStatusAfterCommand()
        {
            _shouldStartScan = true;
            if(IsActive)
                StartReadStatus();
        }

        private void StopReadStatusBeforeCommand()
        {
            StopReadStatus();
            _shouldStartScan = false;
        }

        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Each tick stores its token source in a field so StopReadStatus can cancel it from
        /// outside. The finally block clears the field after the using block has disposed the
        /// source.
        /// </summary>
        private async Task TimerTick(object state)
        {
            try
            {
                using (_cancellationTokenSource = new CancellationTokenSource(ReadStatusTimeout))
                {
                    var cancellationToken = _cancellationTokenSource.Token;
                    if (_deviceService.Connected)
                    {
                        IsOnline = true;

                        // Signal strength is refreshed before the reads and converted to a percent
                        // for display.
                        var rssi = await _deviceService.UpdateRssi();
                        RssiPercent = RssiConverter.GetInPercent(rssi);

                        // A successful status read is both cached on _device and persisted, so the
                        // next Initialize starts from the latest values.
                        var statusResult = await _bleInfoService.ReadDeviceStatus(_deviceService, cancellationToken);
                        if (statusResult.Status == CommandResponseStatus.OK)
                        {
                            _device.DeviceStatus = statusResult.Result;
                            _deviceDbService.UpdateDeviceStatus(_device.DeviceAddress, _device.DeviceStatus);

                            // A device in setup mode cannot be managed from this screen: the user
                            // is alerted, the screen closes, and the return skips the remaining
                            // reads.
                            if (statusResult.Result.DeviceState == DeviceStateEnum.Setup)
                            {
                                await _userDialogs.AlertAsync(new AlertConfig{
                                    Message = StringRes.DeviceInSetupModeGoBack,
                                    OkText = StringRes.OK
                                });
                                await Close(new DeviceDetailsResult());
                                return;
                            }

                            UpdateLowLevel(statusResult.Result);
                            UpdateAlarm(statusResult.Result);
                        }
                        else
                        {
                            var errorType = statusResult.ErrorType;
                        }

                        // The extended status drives DeviceState and the status panel. LowLevel is
                        // raised again so bindings that depend on it refresh after the panel
                        // update.
                        var extendedStatusResult = await _bleInfoService.ReadExtendedDeviceStatus(_deviceService, cancellationToken);
                        if (extendedStatusResult.Status == CommandResponseStatus.OK)
                        {
                            DeviceState = extendedStatusResult.Result.DeviceState;
                            DeviceDetailsStatus.Update(extendedStatusResult.Result, _configuration);
                            _device.ExtendedDeviceStatus = extendedStatusResult.Result;
                            await RaisePropertyChanged(nameof(LowLevel));
                        }
                        else
                        {
                            var errorType = extendedStatusResult.ErrorType;
                        }

                        // A successful fault read replaces AlarmText with the fault's display
                        // text. UpdateAlarm falls back to a generic text only when none is set.
                        var faultStatus = await _bleInfoService.ReadFaultStatus(_deviceService, cancellationToken);
                        if (faultStatus.Status == CommandResponseStatus.OK)
                        {
                            AlarmText = faultStatus.Result.DeviceAlarm.Display();
                        }
                        else
                        {
                            var errorType = faultStatus.ErrorType;
                        }

                        // The Test and ManualRun buttons are updated only after all three reads,
                        // so they reflect the newest DeviceState and alarm flag.
                        UpdateDeviceActionsState(DeviceState, IsOnline, IsAlarm);
                    }
                    else
                    {
                        // While offline, the alarm is cleared, tank values are reset and the Test
                        // and ManualRun buttons are disabled before scanning. A reconnect is
                        // attempted only if the scan lists a device with this record's BLE id.
                        IsOnline = false;
                        IsAlarm = false;
                        DisableLowLevel();
                        UpdateDeviceActionsState(DeviceState, IsOnline, IsAlarm);
                        var devices = (await _bleService.ScanForDevices(cancellationToken, null, 5000)).ToList();
                        var currentDevice = devices.FirstOrDefault(x => x.Id == _device.BleId);
                        if (currentDevice != null)
                        {
                            await _deviceService.Reconnect(cancellationToken);
                        }
                    }
                }
            }
            finally
            {
                _cancellationTokenSource = null;
            }
        }

        /// <summary>
        /// Rebuilds the three rows (end, interval, firmware version) from the current configuration
        /// and parameter. Clearing first lets callers run it again after a change without
        /// duplicating rows.
        /// </summary>
        private void SetupConfigurationStates()
        {
            ConfigurationStates.Clear();
            ConfigurationStates.Add(new DeviceDetailsConfigurationStateItem
            {
                Title = StringRes.End,
                Value = _configuration.LubricationDisplayedEndType
            });
            ConfigurationStates.Add(new DeviceDetailsConfigurationStateItem
            {
                Title = StringRes.Interval,
                Value = _configuration.LubricationDisplayedStartType
            });

            ConfigurationStates.Add(new DeviceDetailsConfigurationStateItem
            {
                Title = StringRes.Version,
                Value = _parameter.FirmwareVersion.ToString()
            });
        }

        /// <summary>
        /// Creates one item per DeviceDetailsActionType value. Diagnostics is always enabled; the
        /// others need the device to be online with no alarm. For example, online with an alarm
        /// leaves only Diagnostics enabled.
        /// </summary>
        private void AddDeviceActions()
        {
            DeviceActions.ReplaceWith(Enum.GetValues(typeof(DeviceDetailsActionType)).Cast<DeviceDetailsActionType>().Select(x =>new DeviceDetailsActionItem(x)
            {
                Enabled = x == DeviceDetailsActionType.Diagnostics || (IsOnline && !IsAlarm)
            }));
        }

        /// <summary>
        /// Only the Test and ManualRun items are changed; other types keep their state. IsRunning
        /// follows the device: state Test marks the Test item as running, and state Lubricating
        /// marks the ManualRun item as running.
        /// </summary>
        private void UpdateDeviceActionsState(DeviceStateEnum deviceState, bool isOnline, bool isAlarm)
        {
            var enabled = isOnline && !isAlarm;
            foreach (var item in DeviceActions)
            {
                switch (item.Type)
                {
                    case DeviceDetailsActionType.Test:
                        item.Enabled = enabled;
                        item.IsRunning = deviceState == DeviceStateEnum.Test;
                        break;
                    case DeviceDetailsActionType.ManualRun:
                        item.Enabled = enabled;
                        item.IsRunning = deviceState == DeviceStateEnum.Lubricating;
                        break;
                }
            }
        }

        private IMvxAsyncCommand<DeviceDetailsActionItem> _deviceActionClickCommand;
        public IMvxAsyncCommand<DeviceDetailsActionItem> DeviceActionClickCommand => _deviceActionClickCommand ?? (_deviceActionClickCommand = new MvxAsyncCommand<DeviceDetailsActionItem>(async item =>
        {
            // Diagnostics only navigates, so it skips the polling stop and button locking below.
            if (item.Type == DeviceDetailsActionType.Diagnostics)
            {
                await ShowDiagnostics();
                return;
            }

            try
            {
                // Disabling the item blocks repeated taps, and polling is stopped so the command
                // is not mixed with status reads.
                item.Enabled = false;
                StopReadStatusBeforeCommand();

                var result = false;
                switch (item.Type)
                {
                    case DeviceDetailsActionType.Test:
                        // Tapping a running item stops it. Both Test and ManualRun use StopTest
                        // for this; a tap on an idle item starts its own action.
                        result = item.IsRunning
                            ? await StopTest()
                            : await RunTest();
                        break;
                    case DeviceDetailsActionType.ManualRun:
                        result = item.IsRunning
                            ? await StopTest()
                            : await ManualRun();
                        break;
                }

                // On success IsRunning is toggled locally right away; the next poll then sets it
                // from the device state.
                if (result)
                {
                    item.IsRunning = !item.IsRunning;
                }
                else
                {
                    // The error text comes from the action type together with the item's state.
                    _userDialogs.Alert(item.Type.DisplayError(item.State), null, StringRes.OK);
                }
            }
            finally
            {
                // Runs even when the command fails or throws: it waits ReadStatusDelay, then
                // re-enables the button and resumes polling.
                await Task.Delay(ReadStatusDelay).ConfigureAwait(false);
                item.Enabled = true;
                StartReadStatusAfterCommand();
            }
        }));

        /// <summary>
        /// The start-test command gets 7000 ms before its token cancels; the source is disposed
        /// once the awaited call returns.
        /// </summary>
        private async Task<bool> RunTest()
        {
            using (var cancellationTokenSource = new CancellationTokenSource(7000))
            {
                return await _bleInfoService.RunTest(_deviceService, cancellationTokenSource.Token);
            }
        }

        /// <summary>
        /// Sends StopManual with the same 7000 ms limit; it is used to stop both a running test and
        /// a manual run.
        /// </summary>
        private async Task<bool> StopTest()
        {
            using (var cancellationTokenSource = new CancellationTokenSource(7000))
            {
                return await _bleInfoService.StopManual(_deviceService, cancellationTokenSource.Token);
            }
        }

        /// <summary>
        /// The diagnostics screen receives the live device service together with the BLE id, title
        /// and address of this device.
        /// </summary>
        private async Task ShowDiagnostics()
        {
            await NavigationService.Navigate<DiagnosticsViewModel, DiagnosticsParameter>(
                new DiagnosticsParameter(_deviceService)
                {
                    DeviceId = _device.BleId,
                    DeviceName = PageTitle,
                    DeviceAddress = _device.DeviceAddress
                });
        }

        /// <summary>
        /// Starts a manual run with the same 7000 ms cancellation limit as the other device
        /// commands.
        /// </summary>
        private async Task<bool> ManualRun()
        {
            using (var cancellationTokenSource = new CancellationTokenSource(7000))
            {
                return await _bleInfoService.RunManual(_deviceService, cancellationTokenSource.Token);
            }
        }

        /// <summary>
        /// Always adds the Configuration row first and the Forget row last. The firmware row is
        /// added only when the parameter's version is below the latest version stored in the
        /// database. For example, an older device firmware gives three rows, and an equal or newer
        /// one gives two.
        /// </summary>
        private void AddAdditionalActions()
        {
            AdditionalActions.Clear();

            var latestFirmwareVersion = _dbService.GetFirmwareVersion();

            AdditionalActions.Add(new DeviceDetailsConfigurationActionItem(DeviceDetailsConfigurationActionType.Configuration)
            {
                Value = _configuration.ConfigurationName,
                Description = _parameter.IsConfigurationMismatch 
                ? StringRes.ConfigurationMismatch 
                : string.Empty
            });

            if (_parameter.FirmwareVersion < latestFirmwareVersion)
            {
                AdditionalActions.Add(new DeviceDetailsConfigurationActionItem(DeviceDetailsConfigurationActionType.FirmwareUpdateAvailable)
                {
                    Value = latestFirmwareVersion.ToString()
                });
            }

            AdditionalActions.Add(new DeviceDetailsConfigurationActionItem(DeviceDetailsConfigurationActionType.ForgetDevice));
        }

        private IMvxAsyncCommand<DeviceDetailsConfigurationActionItem> _additionalActionClickCommand;
        /// <summary>
        /// Routes each additional action to its handler. ConfigurationChanged and UpdateFirmware
        /// find rows by their Type.
        /// </summary>
        public IMvxAsyncCommand<DeviceDetailsConfigurationActionItem> AdditionalActionClickCommand => _additionalActionClickCommand ?? (_additionalActionClickCommand = new MvxAsyncCommand<DeviceDetailsConfigurationActionItem>(async item =>
        {
            switch (item.Type)
            {
                case DeviceDetailsConfigurationActionType.Configuration:
                    await ShowConfiguration();
                    break;
                case DeviceDetailsConfigurationActionType.FirmwareUpdateAvailable:
                    await UpdateFirmware();
                    break;
                case DeviceDetailsConfigurationActionType.ForgetDevice:
                    await ForgetDevice();
                    break;
            }
        }));

        /// <summary>
        /// Polling stays off while the edit screen is open. The finally block restarts it when that
        /// screen returns, whatever the result.
        /// </summary>
        private async Task ShowConfiguration()
        {
            try
            {
                StopReadStatusBeforeCommand();
                var deviceModel = new EditDeviceConfigurationParameter(_configuration, FirmwareVersion.FromString(_device.FirmwareVersion), false)
                {
                    FriendlyName = PageTitle
                };

                var editConfigurationResult = await NavigationService.Navigate<EditDeviceConfigurationViewModel, EditDeviceConfigurationParameter, EditConfigurationResult>(deviceModel);
                // A null result or any action other than CreateOrUpdate leaves the device and
                // configuration untouched.
                if (editConfigurationResult != null && editConfigurationResult.Action == EditConfigurationResult.CrudAction.CreateOrUpdate)
                {
                    // The edit is saved locally first. The upload is offered only while online and
                    // only if the user agrees, followed by a 1500 ms pause before the finally
                    // block resumes polling.
                    ProcessSaveDevice(editConfigurationResult);
                    ConfigurationChanged(editConfigurationResult.Configuration);
                    PageTitle = editConfigurationResult.DeviceFriendlyName;
                    if (IsOnline)
                    {
                        var shouldSave = await _bleHelper.ShouldSaveConfiguration(_deviceService, StringRes.UploadConfigurationToDevice);
                        if (shouldSave)
                        {
                            await UploadParametersToDevice(
                                _deviceService,
                                editConfigurationResult.Configuration,
                                editConfigurationResult.DeviceFriendlyName,
                                _device.PinCode,
                                FirmwareVersion.FromString(_device.FirmwareVersion));
                            await Task.Delay(1500);
                        }
                    }
                }
            }
            finally
            {
                StartReadStatusAfterCommand();
            }
        }

        /// <summary>
        /// Updates the in-memory device name and configuration, maps the configuration to its
        /// shortcut form on the device record, and persists the record.
        /// </summary>
        private void ProcessSaveDevice(EditConfigurationResult editConfigurationResult)
        {
            _device.Name = editConfigurationResult.DeviceFriendlyName;
            _configuration = editConfigurationResult.Configuration;
            _device.Configuration = Mapper.Map<ShortcutConfigurationModel>(editConfigurationResult.Configuration);
            _deviceDbService.SaveOrUpdateDevice(_device);
        }

        /// <summary>
        /// On OK only the in-memory pin code is updated; the record was already saved by
        /// ProcessSaveDevice. A setup-mode error alerts the user and closes the screen, and any
        /// other error is ignored.
        /// </summary>
        private async Task UploadParametersToDevice(IDeviceService device, DeviceConfigurationModel deviceConfiguration, string friendlyName, string pinCode, FirmwareVersion firmware)
        {
            var result = await _bleHelper.UploadParametersToDevice(device, deviceConfiguration, _device.DeviceAddress, friendlyName, pinCode, firmware);
            switch (result.Response.Status)
            {
                case CommandResponseStatus.OK:
                {
                    _device.PinCode = result.UpdatedPinCode;
                    break;
                }
                case CommandResponseStatus.Error when result.Response.ErrorType == CommandErrorType.DeviceInSetupMode:
                    await _userDialogs.AlertAsync(new AlertConfig{
                        Message = StringRes.DeviceInSetupModeGoBack,
                        OkText = StringRes.OK
                    });
                    await Close(new DeviceDetailsResult());
                    break;
            }
        }

        /// <summary>
        /// Nothing is deleted here. After the user confirms, the screen only closes with the
        /// ForgetDevice action in its result.
        /// </summary>
        private async Task ForgetDevice()
        {
            if (await _userDialogs.ConfirmAsync(new ConfirmConfig { Message = StringRes.RemoveDeviceAlarm, OkText = StringRes.Yes, CancelText = StringRes.No }))
            {
                await Close(new DeviceDetailsResult
                {
                    Action = DeviceDetailsResultAction.ForgetDevice
                });
            }
        }

        /// <summary>
        /// Requires a live connection and a pin code from PinSecure; if either is missing, nothing
        /// happens and polling simply resumes. After a successful update, the firmware row is
        /// removed and the version row is rebuilt.
        /// </summary>
        private async Task UpdateFirmware()
        {
            try
            {
                StopReadStatusBeforeCommand();
                if (_deviceService.Connected)
                {
                    var currentPinCode = await _bleHelper.PinSecure(_deviceService, string.Empty);
                    if (!string.IsNullOrEmpty(currentPinCode))
                    {
                        var result = await NavigationService.Navigate<FirmwareUpdateViewModel, FirmwareUpdateParameter, bool>(
                            new FirmwareUpdateParameter(_deviceService)
                            {
                                BleId = _device.BleId,
                                DeviceName = PageTitle,
                                PinCode = currentPinCode,
                                DeviceAddress = _device.DeviceAddress
                            });

                        if (result)
                        {
                            ChangeFirmwareVersion();
                            
                            var firmwareVersionItem = AdditionalActions.FirstOrDefault(x => x.Type == DeviceDetailsConfigurationActionType.FirmwareUpdateAvailable);
                            if (firmwareVersionItem != null)
                            {
                                AdditionalActions.Remove(firmwareVersionItem);
                            }

                            SetupConfigurationStates();
                        }
                    }
                }
            }
            finally
            {
                StartReadStatusAfterCommand();
            }
        }

        private void ChangeFirmwareVersion()
        {
            // The record is reloaded by BleId and the new version set on this copy; the update
            // screen is what stores it.
            _device = _deviceDbService.FindDeviceByBleId(_device.BleId);
            // The new version is taken as the latest version stored in the database, the same
            // value AddAdditionalActions compares against. _parameter is updated too because the
            // Version row is read from it.
            var newFirmwareVersion = _dbService.GetFirmwareVersion();
            _device.FirmwareVersion = newFirmwareVersion.ToString();
            _parameter.FirmwareVersion = newFirmwareVersion;
        }
        
        /// <summary>
        /// A null status, such as a record that has never been polled, leaves the current tank
        /// values as they are.
        /// </summary>
        private void UpdateLowLevel(DeviceStatusModel status)
        {
            if (status == null)
            {
                return;
            }

            LowLevel = status.LowLevel;
            IsLowLevelEnabled = status.IsLowLevelEnabled;
            IsLevelWarning = status.IsLevelWarning;
        }

        /// <summary>
        /// Used while offline, so no stale tank level or warning is shown.
        /// </summary>
        private void DisableLowLevel()
        {
            LowLevel = 0;
            IsLowLevelEnabled = false;
            IsLevelWarning = false;
        }

        /// <summary>
        /// An alarm keeps any existing AlarmText, such as a fault description, and falls back to
        /// the generic text only when it is empty. Leaving the alarm state does not clear the text.
        /// </summary>
        private void UpdateAlarm(DeviceStatusModel status)
        {
            IsAlarm = status.DeviceState == DeviceStateEnum.Alarm;
            if (IsAlarm)
            {
                if (string.IsNullOrEmpty(AlarmText))
                {
                    AlarmText = StringRes.Alarm;
                }
            }
        }

        private bool _isLowLevelEnabled;
        public bool IsLowLevelEnabled
        {
            get => _isLowLevelEnabled;
            set
            {
                SetProperty(ref _isLowLevelEnabled, value);
                // ShowTankLevel depends on this flag and on IsAlarm, so both setters raise its
                // change notification.
                RaisePropertyChanged(() => ShowTankLevel);
            }
        }

        /// <summary>
        /// The tank level is shown only when low-level monitoring is enabled and no alarm is
        /// active.
        /// </summary>
        public bool ShowTankLevel => IsLowLevelEnabled && !IsAlarm;


        private int _lowLevel;
        public int LowLevel
        {
            get => _lowLevel;
            set => SetProperty(ref _lowLevel, value);
        }

        private bool _isLevelWarning;
        public bool IsLevelWarning
        {
            get => _isLevelWarning;
            set => SetProperty(ref _isLevelWarning, value);
        }

        private bool _isAlarm;
        public bool IsAlarm
        {
            get => _isAlarm;
            set
            {
                SetProperty(ref _isAlarm, value);
                RaisePropertyChanged(() => ShowTankLevel);
            }
        }

        private string _alarmText;
        public string AlarmText
        {
            get => _alarmText;
            set => SetProperty(ref _alarmText, value);
        }

        /// <summary>
        /// Fixed model label that does not depend on the device record.
        /// </summary>
        public string ModelName => "GLC X";

        private IMvxAsyncCommand _clearAlarmCommand;
        /// <summary>
        /// The clear-alarm result is not checked. Resumed polling in the finally block shows
        /// whether the alarm state actually changed.
        /// </summary>
        public IMvxAsyncCommand ClearAlarmCommand => _clearAlarmCommand ?? (_clearAlarmCommand = new MvxAsyncCommand(async () =>
        {
            try
            {
                StopReadStatusBeforeCommand();
                _userDialogs.ShowLoading(StringRes.ClearAlarm);
                using (var cancellationTokenSource = new CancellationTokenSource(7000))
                {
                    await _bleInfoService.ClearAlarm(_deviceService, cancellationTokenSource.Token);
                    return;
                }
            }
            finally
            {
                _userDialogs.HideLoading();
                StartReadStatusAfterCommand();
            }
        }));

        /// <summary>
        /// The mismatch flag is cleared only when the compare screen can be opened, so later
        /// ViewAppeared calls do not prompt again. If navigation is refused, the flag stays set and
        /// the next appearance retries.
        /// </summary>
        private async Task ResolveMismatch()
        {
            await _userDialogs.AlertAsync(new AlertConfig
            {
                Message = StringRes.DeviceSettingsNotMatch,
                OkText = StringRes.ViewDifferences
            });

            var remoteConfiguration = _parameter.RemoteDeviceConfiguration;

            var canNavigate = await NavigationService.CanNavigate<CompareDeviceConfigurationViewModel>();
            if (canNavigate)
            {
                _parameter.IsConfigurationMismatch = false;
                var result = await NavigationService
                    .Navigate<CompareDeviceConfigurationViewModel, CompareEditConfigurationParameter,
                        EditConfigurationResult>(
                        new CompareEditConfigurationParameter(_configuration, remoteConfiguration)
                        {
                            FriendlyName = PageTitle
                        });

                // A null result means the compare screen closed without a choice, so both
                // configurations stay as they are.
                if (result == null)
                {
                    return;
                }

                switch (result.Action)
                {
                    // The device's configuration is kept: it is saved locally and shown on this
                    // screen.
                    case EditConfigurationResult.CrudAction.AdjustFromDevice:
                    {
                        _configurationManager.SaveConfiguration(result.Configuration, true);
                        ConfigurationChanged(result.Configuration);
                        break;
                    }
                    // The local configuration is written to the device. A failed upload changes
                    // nothing saved; declining the upload closes the screen with action None.
                    case EditConfigurationResult.CrudAction.AdjustToDevice:
                    {
                        var shouldSave = await _bleHelper.ShouldSaveConfiguration(_deviceService,
                            StringRes.UploadConfigurationToDevice);
                        if (shouldSave)
                        {
                            _device.Configuration = Mapper.Map<ShortcutConfigurationModel>(result.Configuration);
                            var response = await _bleHelper.UploadParametersToDevice(
                                _deviceService,
                                result.Configuration,
                                _device.DeviceAddress,
                                PageTitle,
                                _device.PinCode,
                                FirmwareVersion.FromString(_device.FirmwareVersion));
                            if (response.Response.Status != CommandResponseStatus.OK)
                            {
                                break;
                            }

                            _device.PinCode = response.UpdatedPinCode;
                            _deviceDbService.SaveOrUpdateDevice(_device);
                            ConfigurationChanged(result.Configuration);
                        }
                        else
                        {
                            await Close(new DeviceDetailsResult
                            {
                                Action = DeviceDetailsResultAction.None
                            });
                        }

                        break;
                    }
                    // The compared configuration is stored as the device's configuration locally,
                    // without writing anything to the device.
                    case EditConfigurationResult.CrudAction.SaveExistingToNew:
                    {
                        _device.Configuration = Mapper.Map<ShortcutConfigurationModel>(result.Configuration);
                        _deviceDbService.SaveOrUpdateDevice(_device);
                        ConfigurationChanged(result.Configuration);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Clears the mismatch note on the Configuration row and shows the new name. First assumes
        /// the row exists, which AddAdditionalActions always provides.
        /// </summary>
        private void ConfigurationChanged(DeviceConfigurationModel configuration)
        {
            _configuration = configuration;
            var item = AdditionalActions.First(x => x.Type == DeviceDetailsConfigurationActionType.Configuration);
            item.Description = string.Empty;
            item.Value = _configuration.ConfigurationName;
            SetupConfigurationStates();
        }

        /// <summary>
        /// Sends the phone's local time only when the stored settings have auto update on and the
        /// device is connected, with a 7000 ms cancellation limit.
        /// </summary>
        private async Task SendTimeToDevice()
        {
            var timeToDevice = _dbService.GetSettings();
            if (timeToDevice.AutoUpdateOn && _deviceService.Connected)
            {
                using (var cancellationTokenSource = new CancellationTokenSource(7000))
                {
                    await _bleInfoService.UpdateTimeOnDevice(_deviceService, DateTime.Now, cancellationTokenSource.Token);
                }
            }
        }

        /// <summary>
        /// Every exit from this screen, including OnBackPressed, goes through this method, so
        /// results are always returned through the navigation service.
        /// </summary>
        private async Task<bool> Close(DeviceDetailsResult result)
        {
            return await NavigationService.Close(this, result);
        }

        /// <summary>
        /// The data usage service is resolved from the IoC container at call time rather than
        /// injected in the constructor.
        /// </summary>
        protected override void SaveStayTime(int timeInSec)
        {
            Mvx.IoCProvider.Resolve<IDataUsageDbService>().DeviceDetailsScreenTimeSpent(timeInSec);
        }
    }
}
