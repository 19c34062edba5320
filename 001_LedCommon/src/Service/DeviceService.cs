/*
 * Talks to one Bluetooth LE LED controller. It connects with retries, finds a fixed service with
 * three characteristics, and sends byte commands whose replies arrive as notifications.
 * SendCommand and SendMultiResponseCommand put each command in a queue shared by all instances and
 * wait until it reaches the head, so one command runs at a time. The invoke methods store a
 * completion source in a field, write the bytes and wait. TxCharacteristicOnValueUpdated completes
 * that source with one parsed reply, or collects replies until an end package arrives. Adapter
 * disconnect events call Dispose, which faults any pending source so the waiting command returns a
 * connection-lost error.
 */
using Led.Common.ControllerProcess;
using Led.Common.Interfaces;
using Led.Common.Model.Ble;
using MvvmCross;
using MvvmCross.Logging;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Led.Common.Service
{
    /// <summary>
    /// Service to work with a ble controller
    /// </summary>
    public class DeviceService : IDeviceService, IDisposable
    {
        // characteristic to send commands
        ICharacteristic _rxCharacteristic;
        // characteristic to configure controller
        ICharacteristic _configureCharacteristic;
        // characteristic to receive responses
        ICharacteristic _txCharacteristic;

        // Sends a single response
        TaskCompletionSource<CommandResponse> _completionSource;

        // Sends multi responses
        TaskCompletionSource<List<CommandResponse>> _multipleCompletionSource;

        /// <summary>
        /// Static, so commands from every DeviceService instance wait in one first-in, first-out
        /// line. Only the head entry runs, and it is dequeued after its invoke finishes.
        /// </summary>
        static ConcurrentQueue<CommandInQueue> _commands = new ConcurrentQueue<CommandInQueue>();

        /// <summary>
        /// Private. Instances come from Connect, which also opens the link, or from ConnectOffline,
        /// which does not.
        /// </summary>
        DeviceService(IAdapter adapter, Guid deviceId)
        {
            _adapter = adapter;
            DeviceId = deviceId;

            _logger = Mvx.IoCProvider.Resolve<IMvxLog>();
        }

        /// <summary>
        /// Connect to a controller
        /// </summary>
        /// <param name="adapter">Bluetooth LE adapter</param>
        /// <param name="deviceId">Device Id</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns></returns>
        public static async Task<DeviceService> Connect(IAdapter adapter,
            Guid deviceId,
            CancellationToken cancellationToken)
        {
            Mvx.IoCProvider.Resolve<IMvxLog>().Debug($"-----------------Connect. deviceId {deviceId}");

            var service = new DeviceService(adapter, deviceId);
            // A thrown failure is only logged. The service is returned either way, and if
            // Connected stayed false, the first command runs Reconnect again.
            try
            {
                await service.Reconnect(cancellationToken);
            }
            catch (Exception e)
            {
                Mvx.IoCProvider.Resolve<IMvxLog>().Error("DeviceService Connect exception. " + e.Message);
            }

            return service;
        }

        public static DeviceService ConnectOffline(IAdapter adapter,
          Guid deviceId)
        {
            // No link is opened here. Connected starts false, so the first InvokeCommand or
            // InvokeMultiResponseCommand runs Reconnect before writing.
            return new DeviceService(adapter, deviceId);
        }

        public async Task<CommandResponse> SendCommand(string commandId, byte[] command,
            CancellationToken cancellationToken)
        {
            // An empty AllowedCommands list lets everything through. Otherwise commandId must
            // contain one of the entries as a substring, so an entry "Read" lets "ReadState" pass.
            // A rejected command is never queued and gets an OperationCancelled error.
            if (AllowedCommands.Any() && !AllowedCommands.Any(commandId.Contains))
            {
                return new CommandResponse { ErrorType = Enums.CommandErrorType.OperationCancelled, Status = Enums.CommandResponseStatus.Error };
            }

            // The entry is matched by this fresh Guid, not by commandId, so two sends with the
            // same commandId still queue separately.
            var id = Guid.NewGuid();

            var commandInQueue = new CommandInQueue
            {
                Id = id,
                Command = command,
                CancellationToken = cancellationToken
            };

            _commands.Enqueue(commandInQueue);

            _logger.Debug($"---------------------------Add command with id {commandId} in queue");

            // Polls every 100 ms on a pool thread until this entry is the queue head and not yet
            // running. The wait does not look at the cancellation token, so a cancelled command
            // still waits its turn, and the cancel is only seen once InvokeCommand runs.
            var commandFromQueue = await Task.Run(async () =>
            {
                while (true)
                {
                    if (_commands.TryPeek(out var result))
                        if (result.Id == id && !result.IsWorking)
                        {
                            // Only the loop holding this id can match the head. The flag records
                            // that the head is now running.
                            result.IsWorking = true;
                            return result;
                        }

                    _logger.Debug($"------------------------------Command with id {commandId} wait it's queue");
                    await Task.Delay(100);
                }
            });

            _logger.Debug($"------------------------------Peek command with id {commandId} and start");

            // InvokeCommand turns its errors into a CommandResponse, so the dequeue below is still
            // reached after a failure.
            var response = await InvokeCommand(commandFromQueue.Command, commandFromQueue.CancellationToken);

            _logger.Debug($"------------------------------Finish command with id {commandId} with result {response.Status}");

            // Removes the head, which is this command, since no other entry can start until it
            // leaves. The next waiting command sees itself at the head within 100 ms.
            _commands.TryDequeue(out _);

            _logger.Debug($"------------------------------Dequeue command with id {commandId}");

            return response;
        }

        /// <summary>
        /// Send a command to a controller
        /// </summary>
        /// <param name="command"></param>
        /// <param name="cancellationToken"></param>
        private async Task<CommandResponse> InvokeCommand(byte[] command, CancellationToken cancellationToken)
        {
            try
            {
                if (!Connected)
                {
                    // Reconnect can throw once its retries are used up. The catch (Exception)
                    // below turns that into ConnectionLost.
                    var connectionResult = await Reconnect(cancellationToken);

                    if (!connectionResult)
                    {
                        return new CommandResponse
                        {
                            ErrorType = Enums.CommandErrorType.ConnectionLost,
                            Status = Enums.CommandResponseStatus.Error
                        };
                    }
                }

                // Created before the write, so a reply that arrives while WriteAsync is still
                // awaiting finds a pending source in TxCharacteristicOnValueUpdated.
                _completionSource = new TaskCompletionSource<CommandResponse>();
                await _rxCharacteristic.WriteAsync(command, cancellationToken).ConfigureAwait(false);
                CommandResponse result;
                // A cancel faults the pending source with OperationCanceledException, which ends
                // the await and lands in the matching catch. Disposing the registration after the
                // reply stops a later cancel from touching the next command's source in the same
                // field.
                using (cancellationToken.Register(() =>
                {
                    _completionSource?.TrySetException(new OperationCanceledException());
                }))
                {
                    result = await _completionSource.Task.ConfigureAwait(false);
                }
                // A 5 ms pause follows each reply before the entry is dequeued. If the token fires
                // during it, the received result is discarded and the catch returns an error.
                await Task.Delay(5, cancellationToken).ConfigureAwait(false);
                return result;
            }
            catch (OperationCanceledException)
            {
                // A cancel while still connected means the caller gave up, so OperationCancelled
                // is returned. If Dispose already set Connected to false, the same exception is
                // reported as ConnectionLost.
                if (Connected)
                {
                    return new CommandResponse
                    {
                        ErrorType = Enums.CommandErrorType.OperationCancelled,
                        Status = Enums.CommandResponseStatus.Error
                    };
                }

                Connected = false;

                return new CommandResponse
                {
                    ErrorType = Enums.CommandErrorType.ConnectionLost,
                    Status = Enums.CommandResponseStatus.Error
                };
            }
            catch (Exception e)
            {
                // Any other failure, including the "Connection lost" exception Dispose puts on the
                // source, marks the service disconnected so the next command reconnects first.
                // Setting Connected to false also records the connection time.
                Connected = false;
                return new CommandResponse
                {
                    ErrorType = Enums.CommandErrorType.ConnectionLost,
                    Status = Enums.CommandResponseStatus.Error
                };
            }
        }

        /// <summary>
        /// Start read state command
        /// </summary>
        /// <returns></returns>
        public async Task<DeviceResponse<List<CommandResponse>>> SendMultiResponseCommand(string commandId, byte[] command,
            CancellationToken cancellationToken)
        {
            // Same queueing as SendCommand, but without the AllowedCommands check, so these
            // commands are never rejected up front.
            var logger = Mvx.IoCProvider.Resolve<IMvxLog>();

            var id = Guid.NewGuid();

            var commandInQueue = new CommandInQueue
            {
                Id = id,
                Command = command,
                CancellationToken = cancellationToken
            };

            _commands.Enqueue(commandInQueue);

            logger.Debug($"---------------------------Add command with id {commandId} in queue");

            var commandFromQueue = await Task.Run(async () =>
            {
                while (true)
                {
                    if (_commands.TryPeek(out var result))
                        if (result.Id == id && !result.IsWorking)
                        {
                            result.IsWorking = true;
                            return result;
                        }

                    logger.Debug($"------------------------------Command with id {commandId} wait it's queue");
                    await Task.Delay(100);
                }
            });

            logger.Debug($"------------------------------Peek command with id {commandId} and start");

            // Like InvokeCommand, this returns errors as a DeviceResponse instead of throwing, so
            // the dequeue below is reached.
            var response = await InvokeMultiResponseCommand(commandFromQueue.Command, commandFromQueue.CancellationToken);

            _commands.TryDequeue(out _);

            logger.Debug($"------------------------------Dequeue command with id {commandId}");

            return response;
        }

        private async Task<DeviceResponse<List<CommandResponse>>> InvokeMultiResponseCommand(byte[] command, CancellationToken cancellationToken)
        {
            try
            {
                if (!Connected)
                {
                    var connectionResult = await Reconnect(cancellationToken);

                    if (!connectionResult)
                    {
                        return new DeviceResponse<List<CommandResponse>>
                        {
                            ErrorType = Enums.CommandErrorType.ConnectionLost,
                            Status = Enums.CommandResponseStatus.Error
                        };
                    }
                }

                // Parts left from an earlier command that was cancelled midway are dropped.
                _responses = new List<CommandResponse>();
                _multipleCompletionSource = new TaskCompletionSource<List<CommandResponse>>();
                // Set before the write so every notification from here on goes into _responses
                // instead of the single-reply source.
                _awaitMultipleResponse = true;
                await _rxCharacteristic.WriteAsync(command, cancellationToken).ConfigureAwait(false);
                List<CommandResponse> result;
                // The registration works as in InvokeCommand but faults the multi-reply source.
                using (cancellationToken.Register(() =>
                {
                    _multipleCompletionSource?.TrySetException(new OperationCanceledException());
                }))
                {
                    result = await _multipleCompletionSource.Task.ConfigureAwait(false);
                }
                // The same 5 ms pause as in InvokeCommand. A cancel during it drops the collected
                // list.
                await Task.Delay(5, cancellationToken).ConfigureAwait(false);

                return new DeviceResponse<List<CommandResponse>>
                {
                    Status = Enums.CommandResponseStatus.OK,
                    Result = result
                };
            }
            catch (OperationCanceledException)
            {
                // Same split as InvokeCommand: cancelled while connected gives OperationCancelled,
                // and cancelled after a drop gives ConnectionLost.
                if (Connected)
                {
                    return new DeviceResponse<List<CommandResponse>>
                    {
                        ErrorType = Enums.CommandErrorType.OperationCancelled,
                        Status = Enums.CommandResponseStatus.Error
                    };
                }

                Connected = false;
                return new DeviceResponse<List<CommandResponse>>
                {
                    ErrorType = Enums.CommandErrorType.ConnectionLost,
                    Status = Enums.CommandResponseStatus.Error
                };
            }
            catch (Exception e)
            {
                Connected = false;
                return new DeviceResponse<List<CommandResponse>>
                {
                    ErrorType = Enums.CommandErrorType.ConnectionLost,
                    Status = Enums.CommandResponseStatus.Error
                };
            }
            finally
            {
                // Cleared on success and on every error, so later notifications go back to the
                // single-reply path.
                _awaitMultipleResponse = false;
            }
        }

        /// <summary>
        /// Update RSSI
        /// </summary>
        /// <returns></returns>
        public async Task<int> UpdateRssi()
        {
            // Returns 0 when there is no device or it is not in the Connected state. Otherwise it
            // reads a fresh RSSI from the radio.
            if (_device != null && _device.State == DeviceState.Connected)
            {
                await _device.UpdateRssiAsync();
                return _device.Rssi;
            }

            return 0;
        }

        /// <summary>
        /// Disconnect
        /// </summary>
        public void Dispose()
        {
            // Set first so the connection time is reported once. A running command reached through
            // the faulted sources below then sees Connected false and reports ConnectionLost.
            Connected = false;
            Mvx.IoCProvider.Resolve<IMvxLog>().Debug($"-----------------Dispose. DeviceId {DeviceId}");

            // Removed so that later adapter events for this device do not call Dispose again.
            _adapter.DeviceConnectionLost -= DeviceConnectionLost;
            _adapter.DeviceDisconnected -= DeviceDisconnected;

            _device?.Dispose();
            _device = null;

            if (_txCharacteristic != null)
            {
                _txCharacteristic.ValueUpdated -= TxCharacteristicOnValueUpdated;
                // Not awaited, so Dispose returns without waiting on the radio.
                _txCharacteristic.StopUpdatesAsync().ConfigureAwait(false);
            }

            // A source still pending is faulted, so a command waiting for its reply ends at once
            // with ConnectionLost instead of waiting for its token.
            if (_completionSource != null && !_completionSource.Task.IsCanceled &
                !_completionSource.Task.IsCompleted && !_completionSource.Task.IsFaulted)
            {
                _completionSource?.TrySetException(new Exception("Connection lost"));
            }

            if (_multipleCompletionSource != null && !_multipleCompletionSource.Task.IsCanceled &
                !_multipleCompletionSource.Task.IsCompleted && !_multipleCompletionSource.Task.IsFaulted)
            {
                _multipleCompletionSource?.TrySetException(new Exception("Connection lost"));
            }
        }

        /// <summary>
        /// Public entry point, which starts the attempt count at 0.
        /// </summary>
        public async Task<bool> Reconnect(CancellationToken cancellationToken)
        {
            return await Reconnect(cancellationToken, 0);
        }

        private async Task<bool> Reconnect(CancellationToken cancellationToken, int tryCount)
        {
            // A device that is already connected is reused directly, without running Configure or
            // re-subscribing events, once this service has its characteristics. Otherwise it is
            // set up below as a new connection would be.
            var device = _adapter.ConnectedDevices
                .FirstOrDefault(x => x != null && x.Id == DeviceId);

            if (device != null && _rxCharacteristic != null)
            {
                Connected = true;
                _device = device;
                return true;
            }

            try
            {
                // Each attempt gets its own 4000 ms timeout. The caller's token is linked by hand:
                // its cancellation cancels this source unless the timeout has already fired.
                using (var connectCancellationTokenSource = new CancellationTokenSource(4000))
                {
                    var token = connectCancellationTokenSource.Token;
                    using (cancellationToken.Register(() =>
                    {
                        if (token.IsCancellationRequested)
                        {
                            return;
                        }

                        connectCancellationTokenSource.Cancel();
                    }))
                    {
                        // A device the adapter already lists as connected is taken as it is. A new
                        // connection is opened only when none is listed.
                        _device = device ?? await _adapter.ConnectToKnownDeviceAsync(DeviceId, cancellationToken: token);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // A timeout is retried. A cancel from the caller, or a failure on the attempt with
                // tryCount 3, is rethrown. Attempts run with tryCount 0, 1, 2 and 3, each retry
                // after a 500 ms pause, so there are at most four connects of up to 4 s each.
                if (cancellationToken.IsCancellationRequested || tryCount >= 3)
                {
                    _logger.Error($"----------------------------Reconnect Failed");
                    throw;
                }

                _logger.Error($"----------------------------Reconnect Failed. attempt {tryCount}. Retry");
                await Task.Delay(500, cancellationToken);
                return await Reconnect(cancellationToken, tryCount + 1);
            }
            catch (Exception e)
            {
                // Other errors follow the same retry rule as timeouts.
                if (cancellationToken.IsCancellationRequested || tryCount >= 3)
                {
                    _logger.Error($"----------------------------Reconnect Failed with error {e.Message}");
                    throw;
                }

                _logger.Error($"----------------------------Reconnect Failed with error {e.Message}. attempt {tryCount}. Retry");
                await Task.Delay(500, cancellationToken);
                return await Reconnect(cancellationToken, tryCount + 1);
            }

            // Connected becomes true only after the service, the characteristics and the
            // controller setup write have all succeeded.
            if (_device != null)
            {
                var configurationResult = await Configure(cancellationToken, 0);
                if (configurationResult)
                {
                    await ConfigureControllerBeforeUsing();

                    // Handlers left from an earlier link are removed first, so each stays attached once.
                    _adapter.DeviceDisconnected -= DeviceDisconnected;
                    _adapter.DeviceConnectionLost -= DeviceConnectionLost;
                    _adapter.DeviceDisconnected += DeviceDisconnected;
                    _adapter.DeviceConnectionLost += DeviceConnectionLost;

                    Connected = true;

                    return true;
                }

                // When Configure fails, the link is dropped and false is returned. InvokeCommand
                // turns false into ConnectionLost.
                await _adapter.DisconnectDeviceAsync(_device);
            }
            return false;
        }

        /// <summary>
        /// Configuring a service and characteristics
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <param name="tryCount"></param>
        /// <returns></returns>
        async Task<bool> Configure(CancellationToken cancellationToken, int tryCount = 0)
        {
            // tryCount 0 through 3 each look up the service. A null result waits 500 ms and tries
            // again, so after four misses false is returned, about 2 s later.
            if (tryCount > 3)
            {
                return false;
            }

            // specific service don't forget to set it up
            var service = await _device.GetServiceAsync(Guid.Parse("49535343-fe7d-4ae5-8fa9-9fafd205e455"), cancellationToken).ConfigureAwait(false);

            if (service == null)
            {
                await Task.Delay(500);
                return await Configure(cancellationToken, tryCount + 1);
            }

            // The three fields are replaced on every configure, so after a new connection the
            // writes and notifications use that link's characteristics.
            _rxCharacteristic = await service.GetCharacteristicAsync(Guid.Parse("49535343-8841-43f4-a8d4-ecbe34729bb3")).ConfigureAwait(false);
            _txCharacteristic = await service.GetCharacteristicAsync(Guid.Parse("49535343-1e4d-4bd9-ba61-23c647249616")).ConfigureAwait(false);
            _configureCharacteristic = await service.GetCharacteristicAsync(Guid.Parse("49535343-4C8A-39B3-2F49-511CFF073B7E")).ConfigureAwait(false);

            // Replies arrive as notifications on the tx characteristic. A handler left from an
            // earlier link is removed first, so each notification is handled once.
            _txCharacteristic.ValueUpdated -= TxCharacteristicOnValueUpdated;
            _txCharacteristic.ValueUpdated += TxCharacteristicOnValueUpdated;
            // The handler is attached before notifications start, so a notification that comes
            // right away still reaches it.
            await _txCharacteristic.StartUpdatesAsync().ConfigureAwait(false);

            return true;
        }

        /// <summary>
        /// Is needed because controller after sending responses and data in default mode sets a smaller mtu
        /// </summary>
        private async Task ConfigureControllerBeforeUsing()
        {
            // Writes a one-byte value to the configure characteristic, then waits 50 ms before
            // Reconnect marks the link connected. The caller's token is not passed, so this step
            // cannot be cancelled.
            var bytes = new List<byte> { 0x14 };

            await _configureCharacteristic.WriteAsync(bytes.ToArray(), CancellationToken.None);

            await Task.Delay(50);
        }

        /// <summary>
        /// Sets a command response
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void TxCharacteristicOnValueUpdated(object sender, CharacteristicUpdatedEventArgs args)
        {
            // Parsing runs outside the try, so only failures while completing a source are logged
            // below.
            var response = CommandParser.ParseResponse(args.Characteristic.Value);

            try
            {
                // The flag picks the path. It is set only while InvokeMultiResponseCommand is
                // running.
                if (_awaitMultipleResponse)
                {
                    if (_multipleCompletionSource == null || _multipleCompletionSource.Task.IsCanceled || _multipleCompletionSource.Task.IsCompleted ||
                        _multipleCompletionSource.Task.IsFaulted)
                    {
                        return;
                    }

                    // In a multi response command stream the last package contains only 4 bytes with 255
                    if (response.Response.Length == 4)
                    {
                        // A 4-byte response of 255, 255, 255, 255 completes the source with
                        // everything gathered so far and starts a new list. A 4-byte response with
                        // any other byte is kept as data.
                        var isEndPackage = response.Response.All(x => x == 255);
                        if (isEndPackage)
                        {
                            _multipleCompletionSource?.SetResult(_responses);
                            _responses = new List<CommandResponse>();
                            return;
                        }
                    }

                    // Every other package, of any length, is appended in arrival order.
                    _responses.Add(response);
                }
                else
                {
                    // With no pending single-reply source, such as a late reply after a cancel,
                    // the notification is dropped.
                    if (_completionSource == null || _completionSource.Task.IsCanceled || _completionSource.Task.IsCompleted || _completionSource.Task.IsFaulted)
                    {
                        return;
                    }

                    // Only the first reply completes a command. Further notifications before the
                    // next command fail the check above and are dropped.
                    _completionSource?.SetResult(response);
                }
            }
            catch (Exception e)
            {
                // Errors such as completing a source that a cancel faulted at the same moment are
                // logged and not rethrown into the BLE event.
                Mvx.IoCProvider.Resolve<IMvxLog>().Error("TxCharacteristicOnValueUpdated " + e.Message);
            }
        }

        /// <summary>
        /// Events for other devices on the shared adapter are ignored. A match for this device
        /// tears the service down through Dispose.
        /// </summary>
        private void DeviceConnectionLost(object sender, DeviceErrorEventArgs e)
        {
            if (_device == null)
            {
                return;
            }

            if (e.Device.Id == _device.Id)
            {
                Dispose();
            }
        }

        /// <summary>
        /// Same rule as DeviceConnectionLost, for a normal disconnect.
        /// </summary>
        private void DeviceDisconnected(object sender, DeviceEventArgs e)
        {
            if (_device == null)
            {
                return;
            }

            if (e.Device.Id == _device.Id)
            {
                Dispose();
            }
        }

        public Guid DeviceId { get; private set; }
        public bool Connected
        {
            get
            {
                return _connected;
            }
            private set
            {
                // Only a real change acts. Going true stores the start time; going false reports
                // whole seconds since then to IDataUsageDbService, so a link that lasted 90.7 s
                // reports 90.
                if (_connected != value)
                {
                    if (value)
                    {
                        _startConnectionDateTime = DateTime.UtcNow;
                    }
                    else
                    {
                        var dataUsageDbService = Mvx.IoCProvider.Resolve<IDataUsageDbService>();
                        dataUsageDbService.BluetoothConnectionTime((int)(DateTime.UtcNow - _startConnectionDateTime).TotalSeconds);
                    }
                }
                _connected = value;
            }
        }

        /// <summary>
        /// Substrings matched against commandId in SendCommand. Empty means no restriction.
        /// </summary>
        public List<string> AllowedCommands { get; set; } = new List<string>();
        /// <summary>
        /// Replies gathered for the current multi-response command. The list is replaced after each
        /// end package and at the start of each such command.
        /// </summary>
        private List<CommandResponse> _responses = new List<CommandResponse>();
        /// <summary>
        /// Set by Reconnect and cleared by Dispose. The disconnect handlers compare event devices
        /// against it.
        /// </summary>
        IDevice _device;
        readonly IAdapter _adapter;

        /// <summary>
        /// Written when Connected becomes true and read when it becomes false.
        /// </summary>
        DateTime _startConnectionDateTime;
        bool _connected;

        // Need to parse multi response
        bool _awaitMultipleResponse;

        /// <summary>
        /// Resolved once in the constructor. Connect, Dispose, SendMultiResponseCommand and the
        /// notification handler resolve their own logger.
        /// </summary>
        IMvxLog _logger;
    }
}
