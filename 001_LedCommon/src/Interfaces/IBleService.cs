using System;
using Plugin.BLE.Abstractions.Contracts;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using Led.Common.Model;

namespace Led.Common.Interfaces
{
    public interface IBleService
    {
        bool BluetoothIsOn { get; }

        /// <summary>
        /// Calls addOrUpdate as each device is seen and returns all found devices when the scan
        /// ends or times out. The default timeout ends the scan within the dashboard's 10 s
        /// budget for it, so that the pass goes on to the new and known devices.
        /// </summary>
        Task<IEnumerable<IDevice>> ScanForDevices(CancellationToken token, System.Action<IDevice> addOrUpdate, int timeout = 9000);

        Task StopScan();

        /// <summary>
        /// Asks for the location permission without which a scan finds nothing (Android 6–11);
        /// true when it is granted.
        /// </summary>
        Task<bool> RequestLocationPermission();

        /// <summary>
        /// Only one subscriber is implied by the parameterless unsubscribe.
        /// </summary>
        void SubscribeToBleStateChanged(System.Action<BleChangedEventArgs> action);

        void UnsubscribeToBleStateChanged();

        Task<IDeviceService> Connect(Guid deviceId, CancellationToken cancellationToken);

        /// <summary>
        /// Returns a device service without connecting, so Connected is false.
        /// </summary>
        IDeviceService CreateOfflineDevice(Guid deviceId);

        Task Disconnect(IDeviceService device);
    }
}
