// Stand-in for the device: the BLE lubrication controller. A Plugin.BLE IDevice that tests and the
// example put in range with StubAdapter.AddDevice. It advertises a controller name, exposes the
// UART service with its command (write), response (notify) and control characteristics, reads each
// request frame (3 ASCII command characters, length, 2 checksum bytes, payload) and answers it with
// an "OK+" or "ERR" notification computed from its own state.
//
// How to extend it (one partial class, one file per area):
//  - Handlers maps a command id ("R22", "STA", ...) to a handler that takes the request payload and
//    returns the one answer: Ok(payload) or Err(code). A handler that answers with several frames
//    (RLE) calls Send(frame) for each before it returns the last one.
//  - The constructor calls the partial methods below after the commands of SimulatedController.
//    Commands.cs are registered; another file of this class implements one of them and registers
//    its commands there (SimulatedController.DeviceDetails.cs, .Firmware.cs, .Diagnostics.cs).
//  - A command without a handler is R<id>/W<id> of the parameter table (Parameters) or, failing
//    that, answered with ERR 2.
//  - State is in public fields that tests read and set; handlers run one at a time under a lock.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace Stubs
{
    public partial class SimulatedController : IDevice, IStubConnectable
    {
        public static readonly Guid ServiceId = Guid.Parse("49535343-fe7d-4ae5-8fa9-9fafd205e455");
        public static readonly Guid CommandCharacteristicId = Guid.Parse("49535343-8841-43f4-a8d4-ecbe34729bb3");
        public static readonly Guid ResponseCharacteristicId = Guid.Parse("49535343-1e4d-4bd9-ba61-23c647249616");
        public static readonly Guid ControlCharacteristicId = Guid.Parse("49535343-4c8a-39b3-2f49-511cff073b7e");

        readonly object _lock = new object();
        readonly Service _service;
        List<byte[]> _outbox;

        /// <summary>Command id to handler: request payload in, the one answer out.</summary>
        public readonly Dictionary<string, Func<byte[], byte[]>> Handlers = new Dictionary<string, Func<byte[], byte[]>>();

        /// <summary>The command id of each request received, in order.</summary>
        public readonly List<string> Received = new List<string>();

        /// <summary>The bytes last written to the control characteristic (the app writes 0x14).</summary>
        public byte[] Control;

        /// <summary>
        /// Controller number n gets the address D0:2E:AB:10:20:(0x10+n), the id with that address in
        /// its last 6 bytes (as Android forms it) and the name "Pump n".
        /// </summary>
        public SimulatedController(int number = 1)
        {
            Address = new byte[] { 0xD0, 0x2E, 0xAB, 0x10, 0x20, (byte)(0x10 + number) };
            Id = Guid.Parse("00000000-0000-0000-0000-" + string.Concat(Address.Select(x => x.ToString("x2"))));
            FriendlyName = "Pump " + number;
            _service = new Service(this);
            AddCommands();
            AddDeviceDetailsCommands();
            AddFirmwareCommands();
            AddDiagnosticsCommands();
        }

        partial void AddDeviceDetailsCommands();
        partial void AddFirmwareCommands();
        partial void AddDiagnosticsCommands();

        public Guid Id { get; }
        public string Name => AdvertisedName;
        public int Rssi { get; set; } = -60;
        public object NativeDevice => this;
        public DeviceState State { get; private set; }
        public IList<AdvertisementRecord> AdvertisementRecords { get; } = new List<AdvertisementRecord>();

        public void SetState(DeviceState state)
        {
            State = state;
        }

        public async Task<IList<IService>> GetServicesAsync(CancellationToken cancellationToken = default)
        {
            return new List<IService> { _service };
        }

        public async Task<IService> GetServiceAsync(Guid id, CancellationToken cancellationToken = default)
        {
            return id == ServiceId ? _service : null;
        }

        public async Task<bool> UpdateRssiAsync()
        {
            return State == DeviceState.Connected;
        }

        public async Task<int> RequestMtuAsync(int requestValue)
        {
            return requestValue;
        }

        public bool UpdateConnectionInterval(ConnectionInterval interval)
        {
            return true;
        }

        /// <summary>As on a phone, disposing the device ends its link.</summary>
        public void Dispose()
        {
            CrossBluetoothLE.Current.Adapter.DisconnectDeviceAsync(this);
        }

        /// <summary>An answer frame: OK+ with the payload.</summary>
        public static byte[] Ok(params byte[] payload)
        {
            return Frame("OK+", payload);
        }

        /// <summary>An answer frame: ERR with the error code.</summary>
        public static byte[] Err(ControllerError error)
        {
            return Frame("ERR", (byte)error);
        }

        /// <summary>For a handler that answers with several frames: sends one before its last.</summary>
        public void Send(byte[] frame)
        {
            _outbox.Add(frame);
        }

        /// <summary>
        /// Laid out as the app lays out its requests: 3 ASCII characters, the payload length, the
        /// checksum, the payload.
        /// </summary>
        static byte[] Frame(string command, params byte[] payload)
        {
            var head = Encoding.ASCII.GetBytes(command).Concat(new[] { (byte)payload.Length }).ToArray();
            return head.Concat(Checksum(head, payload)).Concat(payload).ToArray();
        }

        /// <summary>
        /// Fletcher-16 from 0xFF, 0xFF over command, length, two zero bytes, payload and 12 04 AD FF,
        /// folded after each block of 20 bytes and once more at the end; the first sum comes first.
        /// </summary>
        static byte[] Checksum(byte[] head, byte[] payload)
        {
            var data = head.Concat(new byte[] { 0, 0 }).Concat(payload).Concat(new byte[] { 0x12, 0x04, 0xAD, 0xFF }).ToArray();
            int sum1 = 0xFF, sum2 = 0xFF;
            for (var block = 0; block < data.Length; block += 20)
            {
                foreach (var b in data.Skip(block).Take(20))
                {
                    sum1 += b;
                    sum2 += sum1;
                }
                sum1 = (sum1 & 0xFF) + (sum1 >> 8);
                sum2 = (sum2 & 0xFF) + (sum2 >> 8);
            }
            sum1 = (sum1 & 0xFF) + (sum1 >> 8);
            sum2 = (sum2 & 0xFF) + (sum2 >> 8);
            return new[] { (byte)sum1, (byte)sum2 };
        }

        /// <summary>
        /// Answers one request after the write returns, as a radio does: the handler's frames, then
        /// its answer, one notification each. A frame with a wrong length or checksum, or a payload
        /// that its handler cannot read, gets ERR 2.
        /// </summary>
        void Receive(byte[] request)
        {
            List<byte[]> outbox;
            lock (_lock)
            {
                _outbox = new List<byte[]>();
                var command = Encoding.ASCII.GetString(request, 0, Math.Min(3, request.Length));
                var payload = request.Skip(6).ToArray();
                Received.Add(command);
                if (request.Length < 6 || request[3] != payload.Length
                    || !Checksum(request.Take(4).ToArray(), payload).SequenceEqual(request.Skip(4).Take(2)))
                {
                    _outbox.Add(Err(ControllerError.FormatInvalid));
                }
                else
                {
                    try
                    {
                        _outbox.Add(Handlers.TryGetValue(command, out var handler) ? handler(payload) : ReadOrWriteParameter(command, payload));
                    }
                    catch (Exception)
                    {
                        _outbox.Add(Err(ControllerError.FormatInvalid));
                    }
                }
                outbox = _outbox;
            }
            foreach (var frame in outbox)
            {
                _service.Response.Notify(frame);
            }
        }

        class Service : IService
        {
            public Service(SimulatedController controller)
            {
                Command = new Characteristic(CommandCharacteristicId, controller);
                Response = new Characteristic(ResponseCharacteristicId, controller);
                Control = new Characteristic(ControlCharacteristicId, controller);
            }

            public Characteristic Command { get; }
            public Characteristic Response { get; }
            public Characteristic Control { get; }

            public async Task<ICharacteristic> GetCharacteristicAsync(Guid id)
            {
                return new[] { Command, Response, Control }.FirstOrDefault(x => x.Id == id);
            }

            public void Dispose()
            {
            }
        }

        class Characteristic : ICharacteristic
        {
            readonly SimulatedController _controller;
            bool _notifying;

            public Characteristic(Guid id, SimulatedController controller)
            {
                Id = id;
                _controller = controller;
            }

            public event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;

            public Guid Id { get; }
            public byte[] Value { get; private set; }

            /// <summary>Throws while not linked, as the radio does.</summary>
            public async Task<bool> WriteAsync(byte[] data, CancellationToken cancellationToken = default)
            {
                if (_controller.State != DeviceState.Connected)
                {
                    throw new InvalidOperationException("Not connected");
                }
                if (Id == ControlCharacteristicId)
                {
                    _controller.Control = data;
                }
                else if (Id == CommandCharacteristicId)
                {
                    _ = Task.Run(() => _controller.Receive(data));
                }
                return true;
            }

            public async Task StartUpdatesAsync()
            {
                _notifying = true;
            }

            public async Task StopUpdatesAsync()
            {
                _notifying = false;
            }

            public void Notify(byte[] frame)
            {
                if (!_notifying || _controller.State != DeviceState.Connected)
                {
                    return;
                }
                Value = frame;
                ValueUpdated?.Invoke(this, new CharacteristicUpdatedEventArgs(this));
            }
        }
    }
}
