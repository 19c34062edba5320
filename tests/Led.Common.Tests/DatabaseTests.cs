using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Led.Common.Enums;
using Led.Common.Interfaces;
using Led.Common.Model.Diagnostics;
using Led.Common.Model.Manager;
using Led.Common.ViewModels.Logs;
using Led.Example;
using MvvmCross;
using Xunit;
using Range = Led.Common.Model.Diagnostics.Range;

namespace Led.Common.Tests
{
    /// <summary>The device's stored diagnostics, through the app's own database service.</summary>
    public class DatabaseTests
    {
        static IDeviceDbService Devices => Mvx.IoCProvider.Resolve<IDeviceDbService>();
        static IDiagnosticsDbService Diagnostics => Mvx.IoCProvider.Resolve<IDiagnosticsDbService>();

        /// <summary>
        /// Starts the app over a new data folder and stores a remembered device, still keyed by its
        /// BLE id, with two events (an error and an event) in index range 1-2.
        /// </summary>
        static async Task<string> StoredDeviceWithEvents()
        {
            await new HostSetup(TestHost.NewDataFolder()).Start();
            var bleId = Guid.NewGuid();
            Devices.SaveOrUpdateDevice(new DeviceModel { BleId = bleId, DeviceAddress = bleId.ToString(), Name = "Pump 1", IsRemember = true });
            Diagnostics.SaveEvents(bleId.ToString(), new List<DeviceEventModel>
            {
                new DeviceEventModel { AbsoluteIndex = 2, EventId = 4, Type = DiagnosticsEventType.Error, DateTime = new DateTime(2024, 3, 5, 13, 45, 0) },
                new DeviceEventModel { AbsoluteIndex = 1, EventId = 7, Type = DiagnosticsEventType.Event, DateTime = new DateTime(2024, 3, 4, 13, 45, 0) },
            }, new List<Range> { new Range(1, 2) });
            return bleId.ToString();
        }

        [Fact]
        public async Task Filtering_events_by_no_type_shows_none()
        {
            var key = await StoredDeviceWithEvents();
            try
            {
                Assert.Single(Diagnostics.ObserveEvents(key, true, DateTime.MinValue, DateTime.MaxValue, new List<DiagnosticsEventType> { DiagnosticsEventType.Error }));
                Assert.Empty(Diagnostics.ObserveEvents(key, true, DateTime.MinValue, DateTime.MaxValue, new List<DiagnosticsEventType>()));
            }
            finally
            {
                Diagnostics.EndObserveEvents();
            }
        }

        [Fact]
        public async Task A_device_moved_to_its_address_keeps_its_events_metrics_and_latest_logs()
        {
            var key = await StoredDeviceWithEvents();
            Diagnostics.SaveMetricCounters(key, new List<DeviceMetricCounterModel> { new DeviceMetricCounterModel { MetricId = 1, UserValue = 5 } });
            Diagnostics.SaveMetricHistogram(key, new List<DeviceHistogramItemModel> { new DeviceHistogramItemModel { HistogramId = 1, UserValue = 3 } });
            Diagnostics.SaveLatestEvents(key, new List<LatestLogEntryModel> { new LatestLogEntryModel { Type = LatestLogEntryEvent.MetricsReset } });

            Devices.UpdateDeviceAddress(key, "A1B2C3D4E5F6");

            Assert.Equal(2, Diagnostics.GetAllEvents("A1B2C3D4E5F6").Count);
            Assert.Single(Diagnostics.GetEventIndexes("A1B2C3D4E5F6"));
            Assert.Single(Diagnostics.GetMetricCounters("A1B2C3D4E5F6"));
            Assert.Single(Diagnostics.GetMetricHistogram("A1B2C3D4E5F6"));
            Assert.Single(Diagnostics.GetLatestEvents("A1B2C3D4E5F6"));
        }
    }
}
