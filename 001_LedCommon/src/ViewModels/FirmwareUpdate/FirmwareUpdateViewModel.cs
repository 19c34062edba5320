/*
 * Runs a device firmware update screen and reports the outcome to the caller. Initialize loads the
 * device record and starts the transfer of the stored firmware, with progress coming back through
 * ProgressChanged. After a successful transfer it waits, reconnects in bounded attempts, writes
 * the saved configuration and settings back, may update the device address, and saves the device
 * record. Status drives the derived flags and the back-button behaviour. _cancellationTokenSource
 * holds the token of whichever step is running so OnBackPressed can cancel it, and _cancelled
 * stops the later steps. Status and the parameter are kept in the bundle so the screen can be
 * rebuilt.
 */
using Acr.UserDialogs;
using AutoMapper;
using Led.Common.Enums;
using Led.Common.Helper;
using Led.Common.Interfaces;
using Led.Common.Model.Ble;
using Led.Common.Model.Manager;
using Led.Common.Resources;
using Led.Common.ViewModels.Devices;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using Newtonsoft.Json;
using System;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace Led.Common.ViewModels.FirmwareUpdate
{
    public class FirmwareUpdateViewModel : BaseViewModel<FirmwareUpdateParameter, bool>
    {
        /// <summary>
        /// Wait before the first reconnect attempt after the transfer succeeds.
        /// </summary>
        private const int DELAY_AFTER_SUCCESS_MS = 3000;
        private const int MAX_RECONNECTION_TIME = 300000;
        /// <summary>
        /// Per-attempt reconnect timeout: with MAX_RECONNECTION_TIME at 300000 the loop makes at
        /// most 60 attempts (sums 0, 5000 … 295000).
        /// </summary>
        private const int ONE_CONNECTION_TIME = 5000;

        private IDeviceService _deviceService;
        private readonly IBleDeviceInfoService _bleInfoService;
        private readonly ICommonDbService _dbService;
        private readonly IConfigurationManager _configurationManager;
        private readonly IBleHelper _bleHelper;
        private readonly IDeviceDbService _deviceDbService;
        private FirmwareUpdateParameter _parameter;
        private DeviceModel _device;
        private IUserDialogs _userDialogs;
        private IMvxCommand _goBackCommand;
        /// <summary>
        /// Source of the step now running, or null between steps; each step assigns it before
        /// awaiting so OnBackPressed can reach it.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private int _progress;
        private string _deviceName;
        private bool _updateFinished;
        /// <summary>
        /// Set when a failure has closed or will close the screen, so ViewAppeared can show the
        /// message again.
        /// </summary>
        private bool _errorAppeared;
        /// <summary>
        /// Set only in OnBackPressed; checked by the reconnect loop and before the retry dialog.
        /// </summary>
        private bool _cancelled;
        private string _errorMessage = string.Empty;
        private string _messageProgress;
        private FirmwareUpdateStatus _status;

        public FirmwareUpdateViewModel(IMvxNavigationService navigationService) : base(navigationService)
        {
            _dbService = Mvx.IoCProvider.Resolve<ICommonDbService>();
            _configurationManager = Mvx.IoCProvider.Resolve<IConfigurationManager>();
            _bleInfoService = Mvx.IoCProvider.Resolve<IBleDeviceInfoService>();
            _userDialogs = Mvx.IoCProvider.Resolve<IUserDialogs>();
            _bleHelper = Mvx.IoCProvider.Resolve<IBleHelper>();
            _deviceDbService = Mvx.IoCProvider.Resolve<IDeviceDbService>();
            PageTitle = StringRes.FwUpdates;
        }

        public bool InProgress => Status ==  FirmwareUpdateStatus.InProgress;
        public bool UpdateFinished => Status == FirmwareUpdateStatus.UpgradeFirmwareFinished;
        /// <summary>
        /// True once the configuration write has ended either way; OnBackPressed then closes with
        /// true without asking.
        /// </summary>
        public bool UploadConfigurationFinished => Status == FirmwareUpdateStatus.UploadConfigurationFinished || Status == FirmwareUpdateStatus.UploadConfigurationFailed;
        public string MessageProgress
        {
            get => _messageProgress;
            set => SetProperty(ref _messageProgress, value);
        }
        public FirmwareUpdateStatus Status
        {
            get => _status;
            set
            {
                SetProperty(ref _status, value);
                // The three flags are computed from Status with no backing fields, so every Status
                // change must announce them.
                RaisePropertyChanged(() => UpdateFinished);
                RaisePropertyChanged(() => UploadConfigurationFinished);
                RaisePropertyChanged(() => InProgress);

                if (value == FirmwareUpdateStatus.UploadConfigurationFinished)
                {
                    PageTitle = string.Empty;
                }
            }
        }

        /// <summary>
        /// Stores the parameter that Initialize reads; ReloadFromBundle replaces it when state is
        /// restored.
        /// </summary>
        public override void Prepare(FirmwareUpdateParameter parameter)
        {
            _parameter = parameter;
        }

        /// <summary>
        /// The transfer starts only when Status is not UpgradeFirmwareFinished. StartUpdate is
        /// called without awaiting, so Initialize returns while the transfer runs.
        /// </summary>
        public override async Task Initialize()
        {
            _deviceService = _parameter.DeviceService;
            _deviceName = _parameter.DeviceName;
            _device = _deviceDbService.GetDevice(_parameter.DeviceAddress);

            if (UpdateFinished == false)
            {
                StartUpdate();
            }
        }

        /// <summary>
        /// If a failure was recorded, shows its message and closes with false.
        /// </summary>
        public override async void ViewAppeared()
        {
            base.ViewAppeared();
            if (_errorAppeared)
            {
                await _userDialogs.AlertAsync(_errorMessage, okText: StringRes.OK);
                await NavigationService.Close(this, false);
            }
        }

        protected override void SaveStateToBundle(IMvxBundle bundle)
        {
            base.SaveStateToBundle(bundle);
            // Saved as the enum name; ReloadFromBundle parses it back with Enum.Parse under the
            // same key.
            bundle.Data["Status"] = (Status.ToString());
            // The parameter is restored from JSON, so only its serializable members survive;
            // DeviceService is not among them and is made again in ReloadFromBundle.
            bundle.Data["_parameter"] = JsonConvert.SerializeObject(_parameter);
        }

        protected override void ReloadFromBundle(IMvxBundle state)
        {
            base.ReloadFromBundle(state);
            Status = (FirmwareUpdateStatus)Enum.Parse(typeof(FirmwareUpdateStatus), state.Data["Status"]);
            _parameter = JsonConvert.DeserializeObject<FirmwareUpdateParameter>(state.Data["_parameter"]);
            // An offline service for the same device, which connects on its first command.
            _parameter.DeviceService = Mvx.IoCProvider.Resolve<IBleService>().CreateOfflineDevice(_parameter.BleId);
        }

        /// <summary>
        /// Each AlreadyStarted or UnresolvedAlarmPresent result calls this again with tryCount + 1
        /// after 1.5 seconds. Calls with tryCount 0 to 3 attempt the transfer, four attempts in
        /// all. The call with 4 shows the last error message, or the generic transfer failure when
        /// none is given, and closes with false.
        /// </summary>
        private async Task StartUpdate(int tryCount = 0, string errorMessage = "")
        {
            try
            {
                if (tryCount > 3)
                {
                    _errorAppeared = true;
                    _errorMessage = errorMessage;
                    await _userDialogs.AlertAsync(string.IsNullOrEmpty(errorMessage) ? StringRes.FileTransferFailed : errorMessage, okText: StringRes.OK);
                    await NavigationService.Close(this, false);
                    return;
                }

                // Cleared for each attempt so an earlier retry does not leave the screen marked as
                // failed.
                _errorAppeared = false;
                // Assigned to the field so OnBackPressed can cancel the transfer; the finally
                // block clears it once the source is disposed.
                using (_cancellationTokenSource = new CancellationTokenSource())
                {
                    var firmWare = _dbService.GetFirmware();
                    // ProgressChanged is passed as the progress callback and feeds Progress.
                    var result = await _bleInfoService.UpdateFirmware(_deviceService, _parameter.PinCode, firmWare, _cancellationTokenSource.Token, ProgressChanged);
                    switch (result)
                    {
                        case CommandErrorType.None:
                            Status = FirmwareUpdateStatus.UpgradeFirmwareFinished;
                            break;
                        // The cancel command gets its own 7000 ms source, independent of the
                        // transfer token. Status is left unchanged, so the configuration step does
                        // not run.
                        case CommandErrorType.OperationCancelled:
                            using (var cancelTokenSource = new CancellationTokenSource(7000))
                            {
                                await _bleInfoService.CancelUpdateFirmware(_deviceService, _parameter.PinCode, cancelTokenSource.Token);
                            }
                            break;
                        case CommandErrorType.AlreadyStarted:
                            // An already started update counts as a failed try, like an
                            // unresolved alarm.
                            await Task.Delay(1500);
                            await StartUpdate(tryCount + 1, StringRes.UpdateAlreadyStarted);
                            break;
                        case CommandErrorType.UnresolvedAlarmPresent:
                            await Task.Delay(1500);
                            await StartUpdate(tryCount + 1, StringRes.UnresolvedAlarmPresent);
                            break;
                        // Each remaining result ends the update. It records the message for
                        // ViewAppeared, shows it, and closes with false. Unlisted results use the
                        // generic transfer failure text.
                        case CommandErrorType.FormatInvalid:
                            _errorAppeared = true;
                            _errorMessage = StringRes.FormatOfChunkInvalid;
                            await _userDialogs.AlertAsync(_errorMessage, okText: StringRes.OK);
                            await NavigationService.Close(this, false);
                            break;
                        case CommandErrorType.UpdateNotStarted:
                            _errorAppeared = true;
                            _errorMessage = StringRes.UpdateNotStarted;
                            await _userDialogs.AlertAsync(_errorMessage, okText: StringRes.OK);
                            await NavigationService.Close(this, false);
                            break;
                        case CommandErrorType.ImageTooLarge:
                            _errorAppeared = true;
                            _errorMessage = StringRes.ImageTooLarge;
                            await _userDialogs.AlertAsync(_errorMessage, okText: StringRes.OK);
                            await NavigationService.Close(this, false);
                            break;
                        case CommandErrorType.SequenceError:
                            _errorAppeared = true;
                            _errorMessage = StringRes.ChunkSendFailed;
                            await _userDialogs.AlertAsync(_errorMessage, okText: StringRes.OK);
                            await NavigationService.Close(this, false);
                            break;
                        case CommandErrorType.InvalidPin:
                            _errorAppeared = true;
                            _errorMessage = StringRes.PinInvalid;
                            await _userDialogs.AlertAsync(_errorMessage, okText: StringRes.OK);
                            await NavigationService.Close(this, false);
                            break;
                        default:
                            _errorAppeared = true;
                            _errorMessage = StringRes.FileTransferFailed;
                            await _userDialogs.AlertAsync(_errorMessage, okText: StringRes.OK);
                            await NavigationService.Close(this, false);
                            break;
                    }
                }
            }
            finally
            {
                // Clears the field so a later back press cannot cancel a disposed source.
                _cancellationTokenSource = null;
            }

            // Runs after the finally block, so the configuration phase starts with the field
            // cleared. Only a transfer that returned None leads here.
            if (Status == FirmwareUpdateStatus.UpgradeFirmwareFinished)
            {
                await UpdateConfigurationAfterSuccess();
            }
        }

        /// <summary>
        /// Reconnects to the rebooting device, then writes configuration and settings back and
        /// saves the device record. On failure it offers Retry, which sets Status back to
        /// UpgradeFirmwareFinished and runs this method again with no limit on the number of
        /// retries.
        /// </summary>
        private async Task UpdateConfigurationAfterSuccess()
        {
            // Replaces the progress text; later steps only append lines to it.
            MessageProgress = StringRes.FileTransferingCompleted + "\r\n " + StringRes.DeviceWillReboted;
            // A source left from an earlier pass is already disposed, so back must not cancel it.
            _cancellationTokenSource = null;
            await Task.Delay(DELAY_AFTER_SUCCESS_MS);

            // Stops as soon as the device reports connected, the user has stopped the update, or
            // after MAX_RECONNECTION_TIME of summed attempt budgets. Actual elapsed time can differ
            // from that sum.
            for (var sumConnectionTime = 0; !_cancelled && _deviceService.Connected == false && sumConnectionTime < MAX_RECONNECTION_TIME; sumConnectionTime += ONE_CONNECTION_TIME)
            {
                // Each attempt has its own 5000 ms source in the field, so back can cut the
                // current attempt short. Any exception from Reconnect, including cancellation, is
                // swallowed, and the loop checks Connected again.
                using (_cancellationTokenSource = new CancellationTokenSource(ONE_CONNECTION_TIME))
                {
                    try
                    {
                        await _deviceService.Reconnect(_cancellationTokenSource.Token);
                    }
                    catch (Exception)
                    { }
                }
            }

            // The screen has closed; nothing more is written or asked.
            if (_cancelled)
            {
                return;
            }

            // Kept for the dialog when reconnection fails; replaced below if the write fails.
            var failureMessage = StringRes.FirmwareUpdateFinishedReconnectFailed;
            if (_deviceService.Connected == true)
            {
                MessageProgress += "\r\n" + StringRes.UpdateDeviceStarted;
                // The saved configuration is looked up by the device address from the parameter.
                var dbConfiguration = _configurationManager.GetConfigurationByDeviceId(_parameter.DeviceAddress);
                // One 20000 ms budget covers the security check, the parameter write and the
                // address update together.
                using (_cancellationTokenSource = new CancellationTokenSource(20000))
                {
                    var cancelToken = _cancellationTokenSource.Token;
                    var securityIsEnabled = await _bleInfoService.IsSecurityEnabled(_deviceService, cancelToken);
                    // The security check only adds lines to the message; it never stops the write.
                    if (securityIsEnabled.Status != CommandResponseStatus.OK)
                    {
                        MessageProgress += "\r\n" + StringRes.CheckPinFailed;
                    }
                    // Warns when the device reports security off while the parameter carries a PIN
                    // other than empty or "0000".
                    if(securityIsEnabled.Status == CommandResponseStatus.OK && securityIsEnabled.Result == false && !(string.IsNullOrEmpty(_parameter.PinCode) || _parameter.PinCode == "0000"))
                    {
                        MessageProgress += "\r\n" + StringRes.ReconfigureLockOut;
                    }

                    // Writes the stored configuration, name and PIN, along with the firmware
                    // version held in the database.
                    var result = await _bleInfoService.WriteParameters(_deviceService, dbConfiguration, _parameter.DeviceName, _parameter.PinCode, cancelToken, _dbService.GetFirmwareVersion());
                    if (result.Status == CommandResponseStatus.OK)
                    {
                        Status = FirmwareUpdateStatus.UploadConfigurationFinished;
                        MessageProgress += "\r\n" + StringRes.FirmwareUpgradeCompleted;
                    }
                    else
                    {
                        Status = FirmwareUpdateStatus.UploadConfigurationFailed;
                        MessageProgress += "\r\n" + StringRes.FirmwareUpdateFinishedWithError;
                        failureMessage = StringRes.FirmwareUpdateFinishedWithError;
                    }
                    // Awaited inside this using block, so its token keeps the 20-second budget.
                    await UpdateDeviceAddressAfterUpgrade(cancelToken);
                }
            }
            else
            {
                // No connection within the loop's budget counts as a configuration failure and
                // leads to the retry dialog.
                Status = FirmwareUpdateStatus.UploadConfigurationFailed;
                MessageProgress += "\r\n" + StringRes.FirmwareUpdateFinishedReconnectFailed;
            }

            // After back was confirmed the screen has closed, and nothing is asked.
            if (Status == FirmwareUpdateStatus.UploadConfigurationFailed && !_cancelled)
            {
                // CancellationToken.None keeps the dialog from closing because of any step token.
                // Cancel closes the screen without a result value.
                if (await _userDialogs.ConfirmAsync(new ConfirmConfig {Title = StringRes.Warning, Message = failureMessage ?? "", OkText = StringRes.Retry, CancelText = StringRes.Cancel}, CancellationToken.None))
                {
                    Status = FirmwareUpdateStatus.UpgradeFirmwareFinished;
                    await UpdateConfigurationAfterSuccess();
                }
                else
                {
                    await NavigationService.Close(this);
                }
            }
        }

        private async Task UpdateDeviceAddressAfterUpgrade(CancellationToken cancelToken)
        {
            // The version of the firmware just installed, taken from the database.
            var deviceFirmware = _dbService.GetFirmwareVersion();
            var updatedFirmware = FirmwareVersion.FromString("1.03.004");
            // Read before the next line overwrites the record's version; swapping the two lines
            // would make the comparison below use the new version on both sides.
            var deviceFirmwareVersion = FirmwareVersion.FromString(_device.FirmwareVersion);
            _device.FirmwareVersion = deviceFirmware.ToString();

            // The address update runs only when the new firmware is at or above the fixed version
            // and the record's earlier version is below it. For example, a record at 1.03.003
            // updated to 1.03.004 runs it; a record already at 1.03.004 skips it.
            if (deviceFirmware >= updatedFirmware && deviceFirmwareVersion < updatedFirmware)
            {
                // Reset before UpdateDeviceAddress, which receives the device together with a
                // DeviceItemViewModel mapped from it.
                _device.DeviceAddressUpdated = false;
                await _bleHelper.UpdateDeviceAddress(_deviceService, _device, Mapper.Map<DeviceItemViewModel>(_device), cancelToken);
            }
            // The device record is saved every time, with the new FirmwareVersion.
            _deviceDbService.SaveOrUpdateDevice(_device);
        }

        /// <summary>
        /// Public callback handed to UpdateFirmware; it only forwards the value to Progress.
        /// </summary>
        public void ProgressChanged(int progress)
        {
            Progress = progress;
        }

        public int Progress
        {
            get => _progress;
            set => SetProperty(ref _progress, value);
        }

        public string Description => string.Format(StringRes.FileTransferringToDevice, _deviceName);

        public IMvxCommand GoBackCommand
        {
            get
            {
                // Created once and reused. It closes with true and skips the confirmation that
                // OnBackPressed asks for.
                _goBackCommand = _goBackCommand ?? new MvxAsyncCommand(async () => await NavigationService.Close(this, true));
                return _goBackCommand;
            }
        }

        /// <summary>
        /// Until the configuration write has ended, back asks first. Answering No returns true
        /// without closing. After the write has ended, the screen closes with true.
        /// </summary>
        public override async Task<bool> OnBackPressed()
        {
            if (!UploadConfigurationFinished)
            {
                if (await _userDialogs.ConfirmAsync(new ConfirmConfig { Message = StringRes.FirmwareUpdateWillStop, OkText = StringRes.Yes, CancelText = StringRes.No }))
                {
                    // This token belongs to whichever step is running: the transfer, a reconnect
                    // attempt or the configuration write. The flag stops the reconnect loop, whose
                    // attempts each have their own token.
                    _cancelled = true;
                    _cancellationTokenSource?.Cancel();
                    _cancellationTokenSource = null;
                    return await NavigationService.Close(this, false);
                }
                return true;
            }

            return await NavigationService.Close(this, true);
        }

        /// <summary>
        /// Stages in the order the screen reaches them; the last two both end the configuration
        /// phase.
        /// </summary>
        public enum FirmwareUpdateStatus
        {
            InProgress,
            UpgradeFirmwareFinished,
            UploadConfigurationFinished,
            UploadConfigurationFailed
        }
    }
}
