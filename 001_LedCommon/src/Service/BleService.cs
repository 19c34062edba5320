/*
 * Finds and talks to LED controllers over Bluetooth LE. It scans the adapter for devices whose
 * names appear in a known list, connects through DeviceService with retries, and then runs
 * text-tagged commands over an IDeviceService. Each device operation builds a byte command with
 * CommandGenerator and sends it with device.SendCommand. The CommandResponse becomes a
 * DeviceResponse or a bool, and CommandParser reads the payload only when the status is OK.
 * Configuration writes keep a fixed order: CLA clears alarms, STA opens a transaction with the
 * PIN, the writes follow, and then APL applies them or CAN drops them. State shared across calls
 * is limited to the scan's event handlers, the Bluetooth state callback and, during a firmware
 * update, the device's AllowedCommands list.
 */
using Led.Common.ControllerProcess;
using Led.Common.Enums;
using Led.Common.Exceptions;
using Led.Common.Helper;
using Led.Common.Interfaces;
using Led.Common.Model;
using Led.Common.Model.Ble;
using Led.Common.Model.Diagnostics;
using Led.Common.ViewModels.Logs;
using MvvmCross;
using MvvmCross.Logging;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DeviceResponse = Led.Common.Model.Ble.DeviceResponse<Led.Common.Model.DeviceConfigurationModel>;

namespace Led.Common.Service
{
    /// <summary>
    /// Keeps no per-device fields: every device operation takes the IDeviceService to talk to, and
    /// the constructor stores the adapter, Bluetooth LE, permissions and logger objects without
    /// calling them.
    /// </summary>
    internal class BleService : IBleService, IBleDeviceInfoService
    {
        private readonly IAdapter _adapter;
        private readonly IBluetoothLE _bluetoothLe;
        private readonly IPermissions _permissions;
        private readonly IMvxLog _logger;
        /// <summary>
        /// A single callback slot. SubscribeToBleStateChanged overwrites it and
        /// UnsubscribeToBleStateChanged sets it back to null, so only the most recent subscriber is
        /// notified.
        /// </summary>
        private Action<BleChangedEventArgs> _bluetoothStateChangedAction;
        /// <summary>
        /// The private Connect starts at tryCount 0 and retries while tryCount &lt; 3, so a device
        /// that never connects gets four attempts in all, with tryCount 0, 1, 2 and 3.
        /// </summary>
        private const int _maxConnectTryCount = 3;

        public BleService(IAdapter adapter, IBluetoothLE bluetoothLe, IPermissions permissions, IMvxLog logger)
        {
            _adapter = adapter;
            _bluetoothLe = bluetoothLe;
            _permissions = permissions;
            _logger = logger;
        }

        /// <summary>
        /// Read live from the Bluetooth LE object on every access, so it is never cached.
        /// </summary>
        public bool BluetoothIsOn => _bluetoothLe.IsOn;

        /// <summary>
        /// Returns the collected devices ordered by signal strength. The scan ends when the
        /// adapter's ScanTimeout (timeout, 9000 by default) raises ScanTimeoutElapsed or when token
        /// is cancelled, whichever comes first. addOrUpdate is called once for each device as it is
        /// added to the list.
        /// </summary>
        public async Task<IEnumerable<IDevice>> ScanForDevices(CancellationToken token, Action<IDevice> addOrUpdate, int timeout = 9000)
        {
            // The awaited task of this source is what the whole method waits on. Either the
            // timeout handler or the token registration completes it, with the same devices list.
            TaskCompletionSource<IEnumerable<IDevice>> completionSource = new TaskCompletionSource<IEnumerable<IDevice>>();

            var devices = new List<IDevice>();

            // The handlers are attached before scanning starts, and before the connected devices
            // are refreshed, so discoveries made from the first moment of the scan reach
            // OnDeviceFound.
            _adapter.DeviceDiscovered += OnDeviceFound;
            _adapter.ScanTimeoutElapsed += OnScanTimeoutElapsed;

            // Devices the adapter is already connected to are added without the name filter. Their
            // RSSI is refreshed so that the final ordering ranks them with the scanned devices.
            // OnDeviceFound's Id check then stops one of them from being added a second time if it
            // is also discovered.
            foreach (var connectedDevice in _adapter.ConnectedDevices.Where(x => x != null))
            {
                try
                {
                    // A failed RSSI refresh is only logged. The device is still added and keeps
                    // whatever Rssi value it had.
                    await connectedDevice.UpdateRssiAsync();
                }
                catch (Exception e)
                {
                    _logger.TraceException(nameof(ScanForDevices), e);
                }
                devices.Add(connectedDevice);
                addOrUpdate?.Invoke(connectedDevice);
            }

            // The scan mode and timeout have to be set before StartScanningForDevicesAsync,
            // because they apply to the scan that call begins.
            _adapter.ScanMode = ScanMode.LowLatency;
            _adapter.ScanTimeout = timeout;
            try
            {
                // The casts pick the overload taking service UUIDs, a device filter and
                // allowDuplicatesKey. Passing null for both means the adapter reports every
                // device, and OnDeviceFound does the filtering.
                await _adapter.StartScanningForDevicesAsync((Guid[])null, (Func<IDevice, bool>)null, false, token);
            }
            catch
            {
                // A scan that fails to start leaves no handlers attached to the adapter.
                _adapter.DeviceDiscovered -= OnDeviceFound;
                _adapter.ScanTimeoutElapsed -= OnScanTimeoutElapsed;
                throw;
            }

            IEnumerable<IDevice> scanResult = null;
            // Cancelling the token completes the scan with whatever devices were collected so far,
            // unless a scan timeout has already completed the source.
            using (token.Register(() => completionSource.TrySetResult(devices)))
            {
                // Disposing the registration when the using block ends stops a later cancellation
                // of token from calling back into this scan's completion source.
                scanResult = await completionSource.Task.ConfigureAwait(false);
            }
            // The handlers are removed once the scan result arrives.
            _adapter.DeviceDiscovered -= OnDeviceFound;
            _adapter.ScanTimeoutElapsed -= OnScanTimeoutElapsed;

            // Higher RSSI first, so a device at -45 comes before one at -80. The ordering is
            // deferred, and it is evaluated each time the caller enumerates the result.
            return scanResult.OrderByDescending(x => x.Rssi);

            // A device is accepted when its name is non-empty, its upper-cased name is in
            // Constants.ControllersPossibleNames and its Id is not already in the list. Because of
            // the upper-casing, a device advertising "abc" matches only an "ABC" entry. Repeat
            // discoveries of the same device are ignored, so addOrUpdate fires once for each
            // device.
            void OnDeviceFound(object sender, DeviceEventArgs args)
            {
                if (!string.IsNullOrEmpty(args.Device.Name) &&
                    Constants.ControllersPossibleNames.Contains(args.Device.Name.ToUpper()) &&
                    devices.All(x => x.Id != args.Device.Id))
                {
                    devices.Add(args.Device);
                    addOrUpdate?.Invoke(args.Device);
                }
            }

            // Raised by the adapter once ScanTimeout has elapsed. It finishes the scan with the
            // devices found up to that point.
            void OnScanTimeoutElapsed(object sender, EventArgs e)
            {
                // Guards against completing the source twice, because cancellation may have set
                // the result first, even between this check and TrySetResult.
                if (completionSource.Task.IsCanceled || completionSource.Task.IsCompleted || completionSource.Task.IsFaulted)
                {
                    return;
                }
                completionSource.TrySetResult(devices);
            }
        }

        /// <summary>
        /// Stops the adapter scan. A pending ScanForDevices is not completed by this method itself;
        /// that waits on its token or the timeout event.
        /// </summary>
        public async Task StopScan()
        {
            await _adapter.StopScanningForDevicesAsync();
        }

        public async Task<bool> RequestLocationPermission()
        {
            // Any status other than Granted, such as denied or unknown, gives false.
            return await _permissions.RequestPermissionAsync<LocationPermission>() == PermissionStatus.Granted;
        }

        /// <summary>
        /// The public entry point begins the retry counter at zero.
        /// </summary>
        public async Task<IDeviceService> Connect(Guid deviceId, CancellationToken cancellationToken)
        {
            return await Connect(deviceId, cancellationToken, 0);
        }

        /// <summary>
        /// Builds a device service for deviceId without a connection attempt. Unlike Connect, it
        /// makes no retries and adds nothing to the connection count.
        /// </summary>
        public IDeviceService CreateOfflineDevice(Guid deviceId)
        {
            return DeviceService.ConnectOffline(_adapter, deviceId);
        }

        private async Task<IDeviceService> Connect(Guid deviceId, CancellationToken cancellationToken, int tryCount)
        {
            // Written at error level for each attempt, so a device that never connects leaves four
            // such entries.
            _logger.Error($"!!!!!!Ble Issue. Start connect tryCount {tryCount}");
            // Each call makes a single connection attempt through DeviceService.Connect. A null or
            // disconnected result is tried again until tryCount reaches the limit, and the last
            // attempt's result is returned as it stands.
            var deviceService = await DeviceService.Connect(_adapter, deviceId, cancellationToken).ConfigureAwait(false);
            if (deviceService == null || !deviceService.Connected)
            {
                if (tryCount < _maxConnectTryCount)
                {
                    // The recursion depth is bounded by _maxConnectTryCount, and the same
                    // cancellation token is passed on to each retry.
                    return await Connect(deviceId, cancellationToken, tryCount + 1).ConfigureAwait(false);
                }
            }
            if (deviceService != null && deviceService.Connected)
            {
                // One connection is counted for each successful Connect call, however many
                // attempts it took. The data-usage service is resolved from the MvvmCross
                // container at this point rather than injected.
                Mvx.IoCProvider.Resolve<IDataUsageDbService>().AddConnectionsToDevicesCount(1);
            }
            return deviceService;
        }

        /// <summary>
        /// Disposing the device service is the whole disconnect. No await runs, so the returned
        /// task is already complete when Dispose returns.
        /// </summary>
        public async Task Disconnect(IDeviceService device)
        {
            device.Dispose();
        }

        /// <summary>
        /// Reads message 26 under the tag R26. When the status isn't OK, Result stays false, so
        /// callers must check Status before trusting Result.
        /// </summary>
        public async Task<Model.Ble.DeviceResponse<bool>> IsSecurityEnabled(IDeviceService device, CancellationToken cancellationToken)
        {
            var readSecurityCommand = CommandGenerator.GenerateReadCommand("26");
            var commandResponse = await device.SendCommand("R26", readSecurityCommand.ToArray(), cancellationToken).ConfigureAwait(false);
            var response = new Model.Ble.DeviceResponse<bool>() { Status = commandResponse.Status, ErrorType = commandResponse.ErrorType };
            if (commandResponse.Status == CommandResponseStatus.OK)
            {
                response.Result = CommandParser.ConvertResponseToBool(commandResponse.Response);
            }
            return response;
        }

        /// <summary>
        /// Reads message 28. On any non-OK status, Result is left null and only Status and
        /// ErrorType are copied.
        /// </summary>
        public async Task<Model.Ble.DeviceResponse<string>> GetFriendlyName(IDeviceService device, CancellationToken cancellationToken)
        {
            var command = CommandGenerator.GenerateReadCommand("28");
            var commandResponse = await device.SendCommand("R28", command.ToArray(), cancellationToken).ConfigureAwait(false);
            if (commandResponse.Status == CommandResponseStatus.OK)
            {
                return new Model.Ble.DeviceResponse<string>
                {
                    Result = CommandParser.ConvertResponseToString(commandResponse.Response),
                    Status = commandResponse.Status,
                    ErrorType = commandResponse.ErrorType
                };
            }
            return new Model.Ble.DeviceResponse<string>
            {
                Status = commandResponse.Status,
                ErrorType = commandResponse.ErrorType
            };
        }

        /// <summary>
        /// Reads every readable field for this firmware, one command each and in list order. Each
        /// parsed value is written into the same parameters object, which becomes Result on
        /// success. The loop stops at the first non-OK reply. Fields read before that keep their
        /// new values in parameters, although the returned Result is null.
        /// </summary>
        public async Task<DeviceResponse> ReadParameters(IDeviceService device, DeviceConfigurationModel parameters, CancellationToken cancellationToken, FirmwareVersion firmware)
        {
            try
            {
                var fields = parameters.ReadableFields(firmware).ToList();
                foreach (var field in fields)
                {
                    var readCommand = CommandGenerator.GenerateReadCommand(field.MessageId, field.Prefix);
                    // Each field is tagged "R" plus its Id, so the log and the device service can
                    // tell the reads apart.
                    var commandResponse = await device.SendCommand("R" + field.Id, readCommand.ToArray(), cancellationToken).ConfigureAwait(false);
                    if (commandResponse.Status == CommandResponseStatus.OK)
                    {
                        // WriteValue stores the parsed text in the field, and CommandValue, which
                        // the log line reads, reflects it.
                        field.WriteValue(CommandParser.ConvertResponseToString(field, commandResponse.Response));
                        _logger.Info($"Finish read command {field.Name}. MessageId {field.MessageId} with n={field.Prefix}. Status {commandResponse.Status}. Value {field.CommandValue}");
                    }
                    else
                    {
                        _logger.Info($"Finish read command {field.Name}. MessageId {field.MessageId}. Status {commandResponse.Status}");
                        return new DeviceResponse
                        {
                            ErrorType = commandResponse.ErrorType,
                            Status = commandResponse.Status
                        };
                    }
                }
            }
            catch (Exception)
            {
                // Any exception raised by SendCommand, the parser or WriteValue ends up here. It
                // is reported as Status Unknown with ErrorType None, and the exception itself is
                // dropped.
                return new DeviceResponse
                {
                    ErrorType = CommandErrorType.None,
                    Status = CommandResponseStatus.Unknown
                };
            }
            return new DeviceResponse
            {
                Status = CommandResponseStatus.OK,
                Result = parameters
            };
        }

        /// <summary>
        /// Returns one of three responses: the STA failure if the transaction could not be started,
        /// the first failing field or name write, or the APL reply when everything succeeded.
        /// </summary>
        public async Task<CommandResponse> WriteParameters(IDeviceService device, DeviceConfigurationModel parameters, string friendlyName, string pin, CancellationToken cancellationToken, FirmwareVersion firmware)
        {
            // The result of clearing alarms is ignored, and the write goes ahead even if CLA
            // fails.
            await ClearAlarm(device, cancellationToken);
            // Built once and reused by both failure paths below.
            var cancelCommand = CommandGenerator.GenerateControlCommand("CAN", null);

            var startResponse = await StartNewTrasaction(device, pin, cancellationToken);
            if (startResponse.Status != CommandResponseStatus.OK)
                return startResponse;

            // All fields are written inside one STA transaction. Any failed write sends CAN, and
            // the write error is returned. APL applies the changes only after every field and the
            // friendly name have been written.
            var fields = parameters.WriteableFields(firmware).ToList();
            foreach (var field in fields)
            {
                List<byte> command = null;
                // How a field is encoded depends on its type. None sends a null value with
                // field.Len. Number, Switch and List send CommandValue as a UInt32 with field.Len.
                // Time sends a UInt32 with a fixed length of 4. Every other type goes through the
                // overload without a length. Convert.ToUInt32 throws when it can't convert the
                // value, and with no catch here that exception reaches the caller.
                switch (field.Type)
                {
                    case TemplateFieldType.None:
                        command = CommandGenerator.GenerateWriteCommand(field.MessageId, null, field.Len, field.Prefix); break;
                    case TemplateFieldType.Number:
                    case TemplateFieldType.Switch:
                    case TemplateFieldType.List:
                        command = CommandGenerator.GenerateWriteCommand(field.MessageId, Convert.ToUInt32(field.CommandValue), field.Len, field.Prefix); break;
                    case TemplateFieldType.Time:
                        command = CommandGenerator.GenerateWriteCommand(field.MessageId, Convert.ToUInt32(field.CommandValue), 4, field.Prefix); break;
                    default:
                        command = CommandGenerator.GenerateWriteCommand(field.MessageId, field.CommandValue, field.Prefix);
                        break;
                }

                // startResponse is reused to hold each step's reply, and each write is tagged "W"
                // plus the field Id.
                startResponse = await device.SendCommand("W" + field.Id, command.ToArray(), cancellationToken);
                _logger.Info($"Write command {field.Name}. MessageId {field.MessageId} with n={field.Prefix}. Title {field.Name}. Value {field.CommandValue}. DisplayValue {field.DisplayValue}. Status {startResponse.Status}");
                if (startResponse.Status != CommandResponseStatus.OK)
                {
                    // The CAN reply is ignored. The caller receives the failed write's response,
                    // not the cancel's.
                    await device.SendCommand("CAN", cancelCommand.ToArray(), cancellationToken);
                    return startResponse;
                }
            }
            var writeNameCommand = CommandGenerator.GenerateWriteCommand("28", friendlyName);
            // The friendly name goes into message 28 inside the same transaction. That way a name
            // failure cancels the field writes too, before anything is applied.
            startResponse = await device.SendCommand("28", writeNameCommand.ToArray(), cancellationToken);
            if (startResponse.Status != CommandResponseStatus.OK)
            {
                await device.SendCommand("CAN", cancelCommand.ToArray(), cancellationToken);
                return startResponse;
            }
            var saveCommand = CommandGenerator.GenerateControlCommand("APL");
            // The APL reply is returned as the result of the whole write, so an OK here means the
            // device accepted the apply step.
            startResponse = await device.SendCommand("APL", saveCommand.ToArray(), cancellationToken);
            return startResponse;
        }

        /// <summary>
        /// Follows the same CLA, STA and write sequence as WriteParameters, with message 28 as the
        /// only write.
        /// </summary>
        public async Task<CommandResponse> WriteFriendlyName(IDeviceService device, string friendlyName, string pin, CancellationToken cancellationToken)
        {
            // As in WriteParameters, a failed CLA does not stop the name write.
            await ClearAlarm(device, cancellationToken);
            var startResponse = await StartNewTrasaction(device, pin, cancellationToken);

            if (startResponse.Status != CommandResponseStatus.OK)
                return startResponse;
            // A failed name write sends CAN and its error reaches the caller. Otherwise APL applies
            // the name and its status is returned.
            var writeNameCommand = CommandGenerator.GenerateWriteCommand("28", friendlyName);
            startResponse = await device.SendCommand("W28", writeNameCommand.ToArray(), cancellationToken);
            if (startResponse.Status != CommandResponseStatus.OK)
            {
                var cancelCommand = CommandGenerator.GenerateControlCommand("CAN");
                await device.SendCommand("CAN", cancelCommand.ToArray(), cancellationToken);
                return startResponse;
            }
            var saveCommand = CommandGenerator.GenerateControlCommand("APL");
            // The caller receives the APL reply, so a name that was written but not applied still
            // comes back as a failure.
            startResponse = await device.SendCommand("APL", saveCommand.ToArray(), cancellationToken);
            return startResponse;
        }

        public async Task<bool> ValidatePin(IDeviceService device, string pinCode, CancellationToken cancellationToken)
        {
            // A transaction is started only to test the PIN. An Unknown status or any error but
            // AlreadyStarted (an invalid PIN, a timeout, a lost link) returns false. OK and
            // AlreadyStarted count as valid, and the transaction is then cancelled.
            var startDigestCommand = CommandGenerator.GenerateControlCommand("STA", pinCode);
            var startResponse = await device.SendCommand("STA", startDigestCommand.ToArray(), cancellationToken);
            // Statuses other than Unknown and Error fall past the switch and also count as valid.
            switch (startResponse.Status)
            {
                case CommandResponseStatus.Unknown:
                    return false;
                case CommandResponseStatus.Error:
                    if (startResponse.ErrorType != CommandErrorType.AlreadyStarted)
                    {
                        return false;
                    }
                    break;
            }
            var validPinCancelCommand = CommandGenerator.GenerateControlCommand("CAN");

            // The CAN reply is ignored, so true is returned even if cancelling fails. With
            // AlreadyStarted, this CAN closes the transaction that was already open.
            await device.SendCommand("CAN", validPinCancelCommand.ToArray(), cancellationToken);
            return true;
        }

        /// <summary>
        /// Reads message 22 and parses it as a firmware version only on OK. Otherwise Result keeps
        /// its default and only Status and ErrorType are copied.
        /// </summary>
        public async Task<DeviceResponse<FirmwareVersion>> ReadFirmwareVersion(IDeviceService device, CancellationToken cancellationToken)
        {
            var readCommand = CommandGenerator.GenerateReadCommand("22");
            var commandResponse = await device.SendCommand("22",
                readCommand.ToArray(), cancellationToken).ConfigureAwait(false);
            if (commandResponse.Status == CommandResponseStatus.OK)
            {
                return new DeviceResponse<FirmwareVersion> 
                { 
                    Result = CommandParser.ConvertResponseToFwVersion(commandResponse.Response), 
                    Status = commandResponse.Status,
                    ErrorType = commandResponse.ErrorType
                };
            }

            return new DeviceResponse<FirmwareVersion>
            {
                Status = commandResponse.Status,
                ErrorType = commandResponse.ErrorType
            };
        }

        public async Task<bool> CancelUpdateFirmware(IDeviceService device, string pinCode, CancellationToken cancellationToken)
        {

            // A block of 128 zero bytes at sequence number 0 is sent as an FWC command, and true
            // is returned only when the device answers OK.
            var content = new byte[128];
            var command = CommandGenerator.GenerateUpdateFirmwareCommand("FWC", content, 0);
            var response = await device.SendCommand("FWC", command.ToArray(), cancellationToken);
            return response.Status == CommandResponseStatus.OK;
        }

        /// <summary>
        /// Sends firmwareContent in 128-byte FWC chunks after an FWS start command carrying the
        /// PIN, then sends an empty FWC to finish. Returns CommandErrorType.None on success and the
        /// failing step's error type otherwise. Progress is reported as a whole percentage through
        /// progressAction.
        /// </summary>
        public async Task<CommandErrorType> UpdateFirmware(IDeviceService device, string pinCode, byte[] firmwareContent, CancellationToken cancellationToken, Action<int> progressAction)
        {
            try
            {
                // Alarms are cleared first, and the result is ignored, as in the other write
                // paths.
                await ClearAlarm(device, cancellationToken);

                var startDigestCommand = CommandGenerator.GenerateControlCommand("FWS", pinCode);
                // The same block size that CancelUpdateFirmware sends.
                const int chunkSize = 128;

                var response = await device.SendCommand("FWS", startDigestCommand.ToArray(), cancellationToken);

                switch (response.Status)
                {
                    case CommandResponseStatus.Unknown:
                        // An Unknown status passes its ErrorType straight back, whatever value
                        // that holds.
                        return response.ErrorType;
                    case CommandResponseStatus.Error:
                        // When a firmware update is already running, that update is cancelled and
                        // AlreadyStarted is returned. A new transfer is not started in the same
                        // call.
                        if (response.ErrorType == CommandErrorType.AlreadyStarted)
                        {
                            await CancelUpdateFirmware(device, pinCode, cancellationToken);
                            return CommandErrorType.AlreadyStarted;
                        }
                        return response.ErrorType;
                    default:
                        // The list is narrowed to FWC while the chunks are sent. The finally block
                        // clears it on every way out of the method, including early returns and
                        // exceptions.
                        device.AllowedCommands = new List<string> { "FWC" };
                        // The number of chunks is rounded up, so a 1000-byte image gives 1000 /
                        // 128 = 7.8125, which becomes 8 chunks, and the last chunk holds 104
                        // bytes.
                        var chunkCount = (int)Math.Ceiling((float)firmwareContent.Length / (float)chunkSize);
                        var index = 0;
                        var seqNumber = 0;
                        while (index < firmwareContent.Length)
                        {
                            // The final chunk is shorter when the length is not a multiple of 128,
                            // because Take stops at the end of the array.
                            var firmwarePart = firmwareContent.Skip(index).Take(chunkSize).ToArray();
                            var updateFirmwareCommand = CommandGenerator.GenerateUpdateFirmwareCommand("FWC", firmwarePart, (ushort)seqNumber);
                            // Each chunk gets its own 15-second token, and the caller's
                            // cancellationToken is not passed to SendCommand. A caller's
                            // cancellation therefore takes effect only between chunks, at the
                            // check below.
                            using (var sendCommandCancellation = new CancellationTokenSource(15000))
                            {
                                response = await device.SendCommand("FWC" + seqNumber, updateFirmwareCommand.ToArray(),
                                    sendCommandCancellation.Token);
                            }
                            if (cancellationToken.IsCancellationRequested)
                            {
                                return CommandErrorType.OperationCancelled;
                            }
                            // The caller's token was checked just above and was never given to
                            // SendCommand, so an OperationCancelled here does not come from the
                            // caller. It is reported as UnresolvedAlarmPresent.
                            if (response.ErrorType == CommandErrorType.OperationCancelled)
                            {
                                return CommandErrorType.UnresolvedAlarmPresent;
                            }
                            _logger.Debug($"Finish update with sequence index {seqNumber}. Status {response.Status}");
                            // Progress is reported on every tenth chunk only. With 250 chunks,
                            // sequence 240 reports 100 * 240 / 250 = 96, and this loop never
                            // reports 100. The report comes before the status check, so a failing
                            // chunk can still produce one.
                            if (seqNumber % 10 == 0)
                            {
                                progressAction?.Invoke((int)( 100* seqNumber /(float) chunkCount));
                            }
                            if (response.Status != CommandResponseStatus.OK)
                            {
                                return response.ErrorType;
                            }

                            index += chunkSize;
                            // seqNumber is cast to ushort when the command is built. Sequence
                            // values therefore stay distinct only up to 65,536 chunks, which is
                            // 8,388,608 bytes.
                            seqNumber++;
                        }
                        // The terminating FWC carries no data and runs under the caller's token,
                        // not the 15-second per-chunk token.
                        var updateFirmwareLast = CommandGenerator.GenerateControlCommand("FWC", "");
                        response = await device.SendCommand("FWCLast", updateFirmwareLast.ToArray(),
                            cancellationToken);
                        if (response.Status != CommandResponseStatus.OK)
                        {
                            return response.ErrorType;
                        }

                        return CommandErrorType.None;
                }
            }
            finally
            {
                device.AllowedCommands.Clear();
            }
        }

        /// <summary>
        /// Reads the device clock with RDT and writes the given time with WDT only when the two
        /// differ by more than one minute. A device 50 seconds off gives 0.83 minutes and no write,
        /// while 90 seconds off gives 1.5 and a write. Returns the WDT reply after a write, and
        /// otherwise the RDT reply, including when RDT failed.
        /// </summary>
        public async Task<CommandResponse> UpdateTimeOnDevice(IDeviceService device, DateTime dateTime, CancellationToken cancellationToken)
        {
            var readTimeCommand = CommandGenerator.GenerateControlCommand("RDT", string.Empty);
            var response = await device.SendCommand("RDT", readTimeCommand.ToArray(), cancellationToken).ConfigureAwait(false);
            if (response.Status == CommandResponseStatus.OK)
            {
                var deviceTime = CommandParser.ParseDateTime(response.Response);
                if (Math.Abs((deviceTime - dateTime).TotalMinutes) > 1)
                {
                    // The clock write is preceded by CLA, as the other writes are, but it is not
                    // wrapped in an STA transaction.
                    await ClearAlarm(device, cancellationToken);
                    var dateTimeWrite = CommandGenerator.GenerateDateTimeCommand(dateTime);
                    response = await device.SendCommand("WDT", dateTimeWrite.ToArray(), cancellationToken).ConfigureAwait(false);
                }
            }
            return response;
        }
        /// <summary>
        /// Each call adds another handler to the event while replacing the callback. Calling this
        /// twice without unsubscribing in between makes the callback run twice for every state
        /// change.
        /// </summary>
        public void SubscribeToBleStateChanged(Action<BleChangedEventArgs> action)
        {
            _bluetoothStateChangedAction = action;
            _bluetoothLe.StateChanged += BluetoothLeOnStateChanged;
        }

        public void UnsubscribeToBleStateChanged()
        {
            // Each -= removes a single attachment of the handler, which matches one earlier
            // subscribe call.
            _bluetoothLe.StateChanged -= BluetoothLeOnStateChanged;
            _bluetoothStateChangedAction = null;
        }


        private void BluetoothLeOnStateChanged(object sender, BluetoothStateChangedArgs e)
        {
            // BluetoothState.On becomes On, and every other state (turning on or off, off,
            // unavailable) becomes Off.
            _bluetoothStateChangedAction?.Invoke(new BleChangedEventArgs
            {
                NewState = e.NewState == BluetoothState.On ? BleChangedEventArgs.BleState.On : BleChangedEventArgs.BleState.Off,
                OldState = e.OldState == BluetoothState.On ? BleChangedEventArgs.BleState.On : BleChangedEventArgs.BleState.Off
            });
        }

        /// <summary>
        /// Sends RS1 and parses the reply as a DeviceStatusModel on OK. A parse that throws
        /// IncorrectResponseException becomes Status Error with ErrorType IncorrectResponse. Other
        /// exceptions propagate to the caller.
        /// </summary>
        public async Task<DeviceResponse<DeviceStatusModel>> ReadDeviceStatus(IDeviceService device, CancellationToken cancellationToken)
        {
            try
            {
                var command = CommandGenerator.GenerateControlCommand("RS1");
                var response = await device.SendCommand("RS1", command.ToArray(), cancellationToken).ConfigureAwait(false);
                if (response.Status == CommandResponseStatus.OK)
                {
                    return new DeviceResponse<DeviceStatusModel>
                    {
                        Status = response.Status,
                        Result = CommandParser.ParseDeviceStatus(response.Response)
                    };
                }

                return new DeviceResponse<DeviceStatusModel>
                {
                    Status = response.Status,
                    ErrorType = response.ErrorType
                };
            }
            catch (IncorrectResponseException)
            {
                return new DeviceResponse<DeviceStatusModel>
                {
                    Status = CommandResponseStatus.Error,
                    ErrorType = CommandErrorType.IncorrectResponse
                };
            }
        }

        /// <summary>
        /// The same pattern as ReadDeviceStatus, using RS2 and ParseDeviceStatus2.
        /// </summary>
        public async Task<DeviceResponse<DeviceExtendedStatusModel>> ReadExtendedDeviceStatus(IDeviceService device, CancellationToken cancellationToken)
        {
            try
            {
                var command = CommandGenerator.GenerateControlCommand("RS2");
                var response = await device.SendCommand("RS2", command.ToArray(), cancellationToken).ConfigureAwait(false);
                if (response.Status == CommandResponseStatus.OK)
                {
                    return new DeviceResponse<DeviceExtendedStatusModel>
                    {
                        Status = response.Status,
                        Result = CommandParser.ParseDeviceStatus2(response.Response)
                    };
                }

                return new DeviceResponse<DeviceExtendedStatusModel>
                {
                    Status = response.Status,
                    ErrorType = response.ErrorType
                };
            }
            catch (IncorrectResponseException)
            {
                return new DeviceResponse<DeviceExtendedStatusModel>
                {
                    Status = CommandResponseStatus.Error,
                    ErrorType = CommandErrorType.IncorrectResponse
                };
            }
        }

        /// <summary>
        /// The same pattern as ReadDeviceStatus, using RS3 and ParseDeviceStatus3.
        /// </summary>
        public async Task<DeviceResponse<DeviceFaultStatus>> ReadFaultStatus(IDeviceService device, CancellationToken cancellationToken)
        {
            try
            {
                var command = CommandGenerator.GenerateControlCommand("RS3");
                var response = await device.SendCommand("RS3", command.ToArray(), cancellationToken).ConfigureAwait(false);
                if (response.Status == CommandResponseStatus.OK)
                {
                    return new DeviceResponse<DeviceFaultStatus>
                    {
                        Status = response.Status,
                        Result = CommandParser.ParseDeviceStatus3(response.Response)
                    };
                }

                return new DeviceResponse<DeviceFaultStatus>
                {
                    Status = response.Status,
                    ErrorType = response.ErrorType
                };
            }
            catch (IncorrectResponseException)
            {
                return new DeviceResponse<DeviceFaultStatus>
                {
                    Status = CommandResponseStatus.Error,
                    ErrorType = CommandErrorType.IncorrectResponse
                };
            }
        }

        /// <summary>
        /// True only on an OK reply, and the error type is discarded. RunManual and StopManual
        /// below work the same way with WRN and WRS.
        /// </summary>
        public async Task<bool> RunTest(IDeviceService device, CancellationToken cancellationToken)
        {
            var command = CommandGenerator.GenerateControlCommand("WRT");
            var response = await device.SendCommand("WRT", command.ToArray(), cancellationToken).ConfigureAwait(false);
            return response.Status == CommandResponseStatus.OK;
        }

        public async Task<bool> RunManual(IDeviceService device, CancellationToken cancellationToken)
        {
            var command = CommandGenerator.GenerateControlCommand("WRN");
            var response = await device.SendCommand("WRN", command.ToArray(), cancellationToken).ConfigureAwait(false);
            return response.Status == CommandResponseStatus.OK;
        }

        public async Task<bool> StopManual(IDeviceService device, CancellationToken cancellationToken)
        {
            var command = CommandGenerator.GenerateControlCommand("WRS");
            var response = await device.SendCommand("WRS", command.ToArray(), cancellationToken).ConfigureAwait(false);
            return response.Status == CommandResponseStatus.OK;
        }

        /// <summary>
        /// Called before configuration, time and firmware writes, and each of those callers ignores
        /// the bool it returns.
        /// </summary>
        public async Task<bool> ClearAlarm(IDeviceService device, CancellationToken cancellationToken)
        {
            var command = CommandGenerator.GenerateControlCommand("CLA");
            var response = await device.SendCommand("CLA", command.ToArray(), cancellationToken).ConfigureAwait(false);
            return response.Status == CommandResponseStatus.OK;
        }

        /// <summary>
        /// Asks RLI for a number, passes it with the caller's indexRanges to
        /// IndexRangeHelper.Invert, and reads the resulting ranges through RLE. The highest
        /// EndIndex is read first, and within each range reads go downward. On any failed read, the
        /// events and joined ranges collected so far are returned with the error status, so a later
        /// call can continue.
        /// </summary>
        public async Task<DeviceResponse<EventsResponse>> ReadEvents(IDeviceService device, List<Model.Diagnostics.Range> indexRanges, Action<int> progressChanged,
            CancellationToken cancellationToken)
        {
            List<DeviceEventModel> events = new List<DeviceEventModel>();
            var readCommand = CommandGenerator.GenerateControlCommand("RLI");
            var commandResponse =
                await device.SendCommand("RLI", readCommand.ToArray(), cancellationToken)
                    .ConfigureAwait(false);
            if (commandResponse.Status != CommandResponseStatus.OK)
            {
                return new DeviceResponse<EventsResponse>
                {
                    Status = commandResponse.Status,
                    ErrorType = commandResponse.ErrorType
                };
            }

            var availableRanges =
                IndexRangeHelper.Invert((int)CommandParser.ParseResponseToUInt32(commandResponse.Response),indexRanges);
            List<Model.Diagnostics.Range> rangesDownloaded = new List<Model.Diagnostics.Range>();

            // The total number of entries to read, counting both ends of each range. Ranges 3..14
            // and 20..21 give 12 + 2 = 14. When there are no ranges the total is 0, the loops
            // never run and no division happens.
            var count = availableRanges.Select(x => x.EndIndex - x.StartIndex + 1).Sum();
            // Each RLE request asks for at most five entries, counting down from i.
            byte maxEntryCount = 5; 
            foreach (var rangeToDownload in availableRanges.OrderByDescending(x => x.EndIndex))
            {
                // Range 3..14 is read as 10..14, then 5..9, then 3..4. At i = 4, the test 4 < 3 +
                // 5 sets entryCount to 4 - 3 + 1 = 2. The next i, -1, ends the loop.
                for (int i = rangeToDownload.EndIndex; i >= rangeToDownload.StartIndex;)
                {
                    byte entryCount = maxEntryCount;
                    if (i < rangeToDownload.StartIndex + maxEntryCount)
                    {
                        entryCount = (byte) (i - rangeToDownload.StartIndex + 1);
                    }

                    readCommand = CommandGenerator.GenerateRLECommand((uint) i, entryCount, 0);
                    var multiResponseCommands =
                        await device.SendMultiResponseCommand("RLE", readCommand.ToArray(), cancellationToken)
                            .ConfigureAwait(false);
                    if (multiResponseCommands.Status != CommandResponseStatus.OK)
                    {
                        return new DeviceResponse<EventsResponse>
                        {
                            Status = multiResponseCommands.Status,
                            ErrorType = multiResponseCommands.ErrorType,
                            Result = new EventsResponse
                            {
                                Events = events,
                                IndexRanges = IndexRangeHelper.Join(rangesDownloaded)
                            }
                        };
                    }

                    // A block is recorded as downloaded once its request succeeds, even if some of
                    // its replies produce no event.
                    rangesDownloaded.Add(new Model.Diagnostics.Range(i - entryCount + 1, i));
                    foreach (var response in multiResponseCommands.Result)
                    {
                        string data = CommandParser.ParseEvents(response.Response, out var code);
                        // Replies that GetEventByResponse maps to null are skipped, so events can
                        // end up shorter than the number of entries read.
                        var deviceEventModel = DiagnosticsConstants.GetEventByResponse(code, data);
                        if (deviceEventModel != null)
                        {
                            events.Add(deviceEventModel);
                        }
                    }
                    // Integer percentage of the total. It uses the number of events kept rather
                    // than entries read, so skipped replies can leave it below 100.
                    progressChanged?.Invoke(100 * events.Count / count);
                    i -= maxEntryCount;
                }
            }

            return new DeviceResponse<EventsResponse>
            {
                Status = CommandResponseStatus.OK,
                Result = new EventsResponse
                {
                    Events = events,
                    IndexRanges = IndexRangeHelper.Join(rangesDownloaded)
                }
            };
        }

        /// <summary>
        /// Sends FDF with the PIN, and true comes back only for an OK reply.
        /// </summary>
        public async Task<bool> FactoryReset(IDeviceService device, string pinCode, CancellationToken cancellationToken)
        {
            var command = CommandGenerator.GenerateControlCommand("FDF", pinCode);
            var response = await device.SendCommand("FDF", command.ToArray(), cancellationToken).ConfigureAwait(false);
            return response.Status == CommandResponseStatus.OK;
        }
        /// <summary>
        /// Requests the counters for the Ids of metricParameters in list order. The same list goes
        /// to ParseMetric with the reply. Result is set only on OK.
        /// </summary>
        public async Task<DeviceResponse<List<float>>> ReadMetricCounters(IDeviceService device, bool isResettable, List<MetricModel> metricParameters, CancellationToken cancellationToken)
        {
            var indexes = metricParameters.Select(x => x.Id).ToList();
            var readMetricCommand = CommandGenerator.GenerateMetricCounterCommand(isResettable, indexes);
            var response = await device.SendCommand("RMC", readMetricCommand.ToArray(), cancellationToken).ConfigureAwait(false);
            if (response.Status == CommandResponseStatus.OK)
            {
                return new DeviceResponse<List<float>> 
                { 
                    Status = response.Status,
                    ErrorType = response.ErrorType,
                    Result = CommandParser.ParseMetric(response.Response, metricParameters)
                };
            }
            return new DeviceResponse<List<float>>
            {
                Status = response.Status,
                ErrorType = response.ErrorType
            };
        }

        /// <summary>
        /// Sends RMH for the chosen histogram type and resettable flag. On OK the reply is parsed
        /// into a list of uint values, and otherwise Result is null.
        /// </summary>
        public async Task<DeviceResponse<List<uint>>> ReadMetricHistogram(IDeviceService device, bool isResettable, HistogramType histogramType,
            CancellationToken cancellationToken)
        {
            var readMetricCommand = CommandGenerator.GenerateMetricHistogramCommand(isResettable, histogramType);           
            var response = await device.SendCommand("RMH", readMetricCommand.ToArray(), cancellationToken).ConfigureAwait(false);
            if (response.Status == CommandResponseStatus.OK)
            {
                return new DeviceResponse<List<uint>>
                {
                    Status = response.Status,
                    ErrorType = response.ErrorType,
                    Result = CommandParser.ParseHistogram(response.Response)
                };
            }
            return new DeviceResponse<List<uint>>
            {
                Status = response.Status,
                ErrorType = response.ErrorType
            };

        }

        /// <summary>
        /// Result mirrors Status == OK, while Status and ErrorType are passed through.
        /// ClearMetricLubricationCount (CCL) and ResetLogs (RSL) follow the same shape.
        /// </summary>
        public async Task<DeviceResponse<bool>> ClearMetrics(IDeviceService device, string pinCode, CancellationToken cancellationToken)
        {
            var clearMetricsCommand = CommandGenerator.GenerateControlCommand("CVM", pinCode);
            var response = await device.SendCommand("CVM", clearMetricsCommand.ToArray(), cancellationToken).ConfigureAwait(false);
            return new DeviceResponse<bool>
            {
                Status = response.Status,
                ErrorType = response.ErrorType,
                Result = response.Status == CommandResponseStatus.OK
            };
        }

        public async Task<DeviceResponse<bool>> ClearMetricLubricationCount(IDeviceService device, string pinCode, CancellationToken cancellationToken)
        {
            var clearMetricsCommand = CommandGenerator.GenerateControlCommand("CCL", pinCode);
            var response = await device.SendCommand("CCL", clearMetricsCommand.ToArray(), cancellationToken).ConfigureAwait(false);
            return new DeviceResponse<bool>
            {
                Status = response.Status,
                ErrorType = response.ErrorType,
                Result = response.Status == CommandResponseStatus.OK
            };
        }

        public async Task<DeviceResponse<bool>> ResetLogs(IDeviceService device, string pinCode, CancellationToken cancellationToken)
        {
            var resetLogsCommand = CommandGenerator.GenerateControlCommand("RSL", pinCode);
            var response = await device.SendCommand("RSL", resetLogsCommand.ToArray(), cancellationToken).ConfigureAwait(false);
            return new DeviceResponse<bool>
            {
                Status = response.Status,
                ErrorType = response.ErrorType,
                Result = response.Status == CommandResponseStatus.OK
            };
        }

        public async Task<DeviceResponse<DeviceEventModel>> ReadLatestLogEntry(IDeviceService device, LatestLogEntryEvent eventClass,
            CancellationToken cancellationToken)
        {
            // The event class enum is cast to a single byte for the command.
            var readLatestCommand = CommandGenerator.GenerateReadLatestCommand((byte)eventClass);
            var response = await device.SendCommand("RLL", readLatestCommand.ToArray(), cancellationToken).ConfigureAwait(false);
            if (response.Status != CommandResponseStatus.OK)
            {
                return new DeviceResponse<DeviceEventModel>
                {
                    Status = response.Status,
                    ErrorType = response.ErrorType,
                };
            }

            string data = CommandParser.ConvertResponseToString(response.Response);
            // The reply text is mapped with code 0. When no event matches, the status is still OK
            // but Result is null.
            var deviceEventModel = DiagnosticsConstants.GetEventByResponse(0, data);
            return new DeviceResponse<DeviceEventModel>
            {
                Status = CommandResponseStatus.OK,
                Result = deviceEventModel
            };
        }

        public async Task<DeviceResponse<string>> ReadDeviceAddress(IDeviceService device, FirmwareVersion firmwareVersion, CancellationToken cancellationToken)
        {
            try
            {
                // Firmware below 1.03.004 sends no command. The address is taken from the last
                // hyphen-separated group of the device Guid, so an id ending in -1a2b3c4d5e6f
                // gives 1a2b3c4d5e6f.
                if (firmwareVersion < FirmwareVersion.FromString("1.03.004"))
                {
                    return new DeviceResponse<string>
                    {
                        Result = device.DeviceId.ToString().Split(new[] { "-" }, StringSplitOptions.None).Last(),
                        Status = CommandResponseStatus.OK,
                        ErrorType = CommandErrorType.None
                    };
                }

                var command = CommandGenerator.GenerateControlCommand("RBA");
                // Newer firmware is asked with RBA, and the raw reply is turned into a hex string.
                var response = await device.SendCommand("RBA", command.ToArray(), cancellationToken).ConfigureAwait(false);
                if (response.Status == CommandResponseStatus.OK)
                {
                    return new DeviceResponse<string>
                    {
                        Status = response.Status,
                        Result = CommandParser.ConvertResponseToHexString(response.Response)
                    };
                }

                return new DeviceResponse<string>
                {
                    Status = response.Status,
                    ErrorType = response.ErrorType
                };
            }
            catch (IncorrectResponseException)
            {
                return new DeviceResponse<string>
                {
                    Status = CommandResponseStatus.Error,
                    ErrorType = CommandErrorType.IncorrectResponse
                };
            }
        }

        /// <summary>
        /// Opens an STA transaction with the PIN. If one is already open, it sends CAN and tries
        /// STA once more, returning that second STA reply. When the CAN fails, the CAN reply is
        /// returned instead. Any other first STA reply, OK or error, is returned unchanged.
        /// </summary>
        private async Task<CommandResponse> StartNewTrasaction(IDeviceService device, string pin, CancellationToken cancellationToken)
        {
            var startDigestCommand = CommandGenerator.GenerateControlCommand("STA", pin);
            var startResponse = await device.SendCommand("STA", startDigestCommand.ToArray(), cancellationToken);
            if (startResponse.Status == CommandResponseStatus.Error && startResponse.ErrorType == CommandErrorType.AlreadyStarted)
            {
                var cancelCommand = CommandGenerator.GenerateControlCommand("CAN");

                startResponse = await device.SendCommand("CAN", cancelCommand.ToArray(), cancellationToken);
                if (startResponse.Status == CommandResponseStatus.OK)
                {
                    return await device.SendCommand("STA", startDigestCommand.ToArray(), cancellationToken);
                }
                return startResponse;
            }
            return startResponse;
        }
    }
}
