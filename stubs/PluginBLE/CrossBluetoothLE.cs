// Stand-in for Plugin.BLE (CrossBluetoothLE, the radio and its adapter): an in-process adapter over
// the devices that the host (a test, the example) puts in range, e.g. simulated controllers.
//
// Host-facing members, which the real library does not have:
//  - StubBluetoothLE.SetState switches the radio: it raises StateChanged (old, new), and leaving On
//    loses every link. While the radio is not On, scans find nothing and connects fail.
//  - StubAdapter.AddDevice / RemoveDevice put a device in or out of range (out of range loses its
//    link); StubAdapter.ReportConnectionLost is how a device reports a lost link.
//  - StubAdapter.ScanLength, when set, is how many ms a scan lasts whatever ScanTimeout the app
//    asks (every device in range is discovered at its start), so that hosts need not wait 10 s.
//  - IStubConnectable: IDevice.State is get-only, so the adapter tells a device that implements this
//    interface when it becomes Connected or Disconnected. A device whose Dispose should end its link,
//    as on a phone, calls the adapter's DisconnectDeviceAsync from its Dispose.
//  - ProcessBluetoothLE: the radio and adapter as one run of the app sees them; End ends that run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE
{
    public interface IStubConnectable
    {
        void SetState(DeviceState state);
    }

    public static class CrossBluetoothLE
    {
        static readonly Lazy<IBluetoothLE> _current = new Lazy<IBluetoothLE>(() => new StubBluetoothLE());

        public static IBluetoothLE Current => _current.Value;
    }

    public class StubBluetoothLE : IBluetoothLE
    {
        public StubBluetoothLE()
        {
            Adapter = new StubAdapter(this);
        }

        public event EventHandler<BluetoothStateChangedArgs> StateChanged;

        public BluetoothState State { get; private set; } = BluetoothState.On;
        public bool IsOn => State == BluetoothState.On;
        public StubAdapter Adapter { get; }
        IAdapter IBluetoothLE.Adapter => Adapter;

        public void SetState(BluetoothState state)
        {
            var oldState = State;
            if (oldState == state)
            {
                return;
            }

            State = state;
            if (!IsOn)
            {
                foreach (var device in Adapter.ConnectedDevices)
                {
                    Adapter.ReportConnectionLost(device);
                }
            }
            StateChanged?.Invoke(this, new BluetoothStateChangedArgs(oldState, state));
        }
    }

    public class StubAdapter : IAdapter
    {
        readonly StubBluetoothLE _bluetooth;
        readonly object _lock = new object();
        readonly List<IDevice> _inRange = new List<IDevice>();
        readonly List<IDevice> _connected = new List<IDevice>();
        Scan _scan;

        internal StubAdapter(StubBluetoothLE bluetooth)
        {
            _bluetooth = bluetooth;
        }

        public event EventHandler<DeviceEventArgs> DeviceDiscovered;
        public event EventHandler ScanTimeoutElapsed;
        public event EventHandler<DeviceEventArgs> DeviceDisconnected;
        public event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost;

        public ScanMode ScanMode { get; set; } = ScanMode.LowPower;
        public int ScanTimeout { get; set; } = 10000;

        public int? ScanLength { get; set; }

        public bool IsScanning => _scan != null;

        /// <summary>A snapshot of the devices linked now.</summary>
        public IList<IDevice> ConnectedDevices
        {
            get
            {
                lock (_lock)
                {
                    return _connected.ToList();
                }
            }
        }

        /// <summary>Puts a device in range; a running scan discovers it at once.</summary>
        public void AddDevice(IDevice device)
        {
            Scan scan;
            lock (_lock)
            {
                _inRange.Add(device);
                scan = _scan;
            }
            if (scan != null)
            {
                Discover(scan, device);
            }
        }

        /// <summary>Takes a device out of range; a link to it is lost.</summary>
        public void RemoveDevice(IDevice device)
        {
            lock (_lock)
            {
                _inRange.Remove(device);
            }
            ReportConnectionLost(device);
        }

        /// <summary>Drops the link to a connected device and raises DeviceConnectionLost.</summary>
        public void ReportConnectionLost(IDevice device)
        {
            if (Unlink(device))
            {
                DeviceConnectionLost?.Invoke(this, new DeviceErrorEventArgs { Device = device });
            }
        }

        /// <summary>
        /// Discovers each device in range (not linked, passing the filter) once, then ends after
        /// ScanTimeout ms with ScanTimeoutElapsed, or silently when cancelled or stopped. Returns at
        /// once while another scan runs.
        /// </summary>
        public async Task StartScanningForDevicesAsync(Guid[] serviceUuids = null, Func<IDevice, bool> deviceFilter = null,
            bool allowDuplicatesKey = false, CancellationToken cancellationToken = default)
        {
            var scan = new Scan { Filter = deviceFilter };
            List<IDevice> inRange;
            lock (_lock)
            {
                if (_scan != null)
                {
                    return;
                }
                _scan = scan;
                inRange = _inRange.ToList();
            }

            bool timedOut;
            using (cancellationToken.Register(() => scan.Stopped.TrySetResult(true)))
            {
                foreach (var device in inRange)
                {
                    Discover(scan, device);
                }
                var timeout = Task.Delay(ScanLength ?? ScanTimeout);
                timedOut = await Task.WhenAny(timeout, scan.Stopped.Task).ConfigureAwait(false) == timeout;
            }

            lock (_lock)
            {
                _scan = null;
            }
            if (timedOut)
            {
                ScanTimeoutElapsed?.Invoke(this, System.EventArgs.Empty);
            }
        }

        public async Task StopScanningForDevicesAsync()
        {
            lock (_lock)
            {
                _scan?.Stopped.TrySetResult(true);
            }
        }

        /// <summary>Links the device in range with that id; throws if there is none or when cancelled.</summary>
        public async Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid, ConnectParameters connectParameters = default,
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            IDevice device;
            // One lock, so that a device taken out of range meanwhile is not linked.
            lock (_lock)
            {
                device = _bluetooth.IsOn ? _inRange.FirstOrDefault(x => x.Id == deviceGuid) : null;
                if (device != null && !_connected.Contains(device))
                {
                    (device as IStubConnectable)?.SetState(DeviceState.Connected);
                    _connected.Add(device);
                }
            }
            if (device == null)
            {
                throw new InvalidOperationException($"Device {deviceGuid} is not in range");
            }
            return device;
        }

        /// <summary>Drops the link and raises DeviceDisconnected; does nothing for a device not linked.</summary>
        public async Task DisconnectDeviceAsync(IDevice device)
        {
            if (Unlink(device))
            {
                DeviceDisconnected?.Invoke(this, new DeviceEventArgs { Device = device });
            }
        }

        bool Unlink(IDevice device)
        {
            lock (_lock)
            {
                if (!_connected.Remove(device))
                {
                    return false;
                }
            }
            (device as IStubConnectable)?.SetState(DeviceState.Disconnected);
            return true;
        }

        void Discover(Scan scan, IDevice device)
        {
            if (!_bluetooth.IsOn || (scan.Filter != null && !scan.Filter(device)))
            {
                return;
            }
            lock (_lock)
            {
                if (_connected.Contains(device) || !scan.Found.Add(device.Id))
                {
                    return;
                }
            }
            DeviceDiscovered?.Invoke(this, new DeviceEventArgs { Device = device });
        }

        class Scan
        {
            public Func<IDevice, bool> Filter;
            public readonly HashSet<Guid> Found = new HashSet<Guid>();
            public readonly TaskCompletionSource<bool> Stopped =
                new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }
}

namespace Plugin.BLE
{
    /// <summary>
    /// The radio and its adapter as one run of the app sees them (host part; the host makes one for
    /// each start). End is the end of that process: its links drop and its scan stops, and from then
    /// on it hears no events, its scans find nothing and its connects fail.
    /// </summary>
    public class ProcessBluetoothLE : IBluetoothLE, IAdapter
    {
        readonly StubBluetoothLE _radio;
        readonly List<IDevice> _linked = new List<IDevice>();
        bool _ended, _scanning;

        public ProcessBluetoothLE(StubBluetoothLE radio)
        {
            _radio = radio;
            radio.StateChanged += (sender, e) => { if (!_ended) StateChanged?.Invoke(this, e); };
            radio.Adapter.DeviceDiscovered += (sender, e) => { if (!_ended) DeviceDiscovered?.Invoke(this, e); };
            radio.Adapter.ScanTimeoutElapsed += (sender, e) => { if (!_ended) ScanTimeoutElapsed?.Invoke(this, e); };
            radio.Adapter.DeviceDisconnected += (sender, e) => { if (!_ended) DeviceDisconnected?.Invoke(this, e); };
            radio.Adapter.DeviceConnectionLost += (sender, e) => { if (!_ended) DeviceConnectionLost?.Invoke(this, e); };
        }

        public event EventHandler<BluetoothStateChangedArgs> StateChanged;
        public event EventHandler<DeviceEventArgs> DeviceDiscovered;
        public event EventHandler ScanTimeoutElapsed;
        public event EventHandler<DeviceEventArgs> DeviceDisconnected;
        public event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost;

        public BluetoothState State => _radio.State;
        public bool IsOn => _radio.IsOn;
        public IAdapter Adapter => this;

        public ScanMode ScanMode { get => _radio.Adapter.ScanMode; set => _radio.Adapter.ScanMode = value; }
        public int ScanTimeout { get => _radio.Adapter.ScanTimeout; set => _radio.Adapter.ScanTimeout = value; }
        public IList<IDevice> ConnectedDevices => _radio.Adapter.ConnectedDevices;

        public async Task StartScanningForDevicesAsync(Guid[] serviceUuids = null, Func<IDevice, bool> deviceFilter = null,
            bool allowDuplicatesKey = false, CancellationToken cancellationToken = default)
        {
            if (_ended)
            {
                return;
            }
            _scanning = true;
            try
            {
                await _radio.Adapter.StartScanningForDevicesAsync(serviceUuids, deviceFilter, allowDuplicatesKey, cancellationToken);
            }
            finally
            {
                _scanning = false;
            }
        }

        public Task StopScanningForDevicesAsync() => _ended ? Task.CompletedTask : _radio.Adapter.StopScanningForDevicesAsync();

        public async Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid, ConnectParameters connectParameters = default,
            CancellationToken cancellationToken = default)
        {
            if (_ended)
            {
                throw new InvalidOperationException("The app's process has ended");
            }
            var device = await _radio.Adapter.ConnectToKnownDeviceAsync(deviceGuid, connectParameters, cancellationToken);
            lock (_linked)
            {
                _linked.Add(device);
            }
            return device;
        }

        public Task DisconnectDeviceAsync(IDevice device) => _ended ? Task.CompletedTask : _radio.Adapter.DisconnectDeviceAsync(device);

        public void End()
        {
            if (_scanning)
            {
                _radio.Adapter.StopScanningForDevicesAsync();
            }
            List<IDevice> linked;
            lock (_linked)
            {
                linked = _linked.Distinct().ToList();
            }
            foreach (var device in linked)
            {
                _radio.Adapter.ReportConnectionLost(device);
            }
            _ended = true;
        }
    }
}
