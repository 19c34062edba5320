/*
 * Minimal Plugin.BLE IDevice that holds only an id, name and signal strength. Every operation does
 * nothing and returns a fixed value, and NativeDevice, State and AdvertisementRecords keep their
 * default values.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;

namespace Led.Common.Model.Manager
{
    public class FakeDevice : IDevice
    {
        public FakeDevice(Guid id, string name, int rssi)
        {
            Id = id;
            Name = name;
            Rssi = rssi;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Completes with a null list rather than an empty one, so callers enumerating services
        /// must check for null.
        /// </summary>
        public async Task<IList<IService>> GetServicesAsync(CancellationToken cancellationToken = default)
        {
            return null;
        }

        /// <summary>
        /// Returns null itself rather than a task.
        /// </summary>
        public Task<IService> GetServiceAsync(Guid id, CancellationToken cancellationToken = default)
        {
            return null;
        }

        /// <summary>
        /// Reports success but leaves Rssi at the constructor value.
        /// </summary>
        public async Task<bool> UpdateRssiAsync()
        {
            return true;
        }

        public async Task<int> RequestMtuAsync(int requestValue)
        {
            return 0;
        }

        public bool UpdateConnectionInterval(ConnectionInterval interval)
        {
            return true;
        }

        public Guid Id { get; }
        public string Name { get; }
        public int Rssi { get; private set; }
        public object NativeDevice { get; }
        public DeviceState State { get; }
        public IList<AdvertisementRecord> AdvertisementRecords { get; }
    }
}
