using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using Led.Common.Interfaces;
using Led.Common.Model.Manager;
using Led.Common.Resources;
using Led.Common.ViewModels;
using Led.Example;
using MvvmCross;
using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;
using Stubs;
using Xunit;

// The app keeps process-wide state (IoC, the device command queue, the mapper), as on the phone.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Led.Common.Tests
{
    static class TestHost
    {
        public static string NewDataFolder()
        {
            var dir = Path.Combine(Path.GetTempPath(), "led-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>The app started over a new data folder, past the terms of use, on My devices.</summary>
        public static async Task<HostSetup> StartOnMyDevices(string dataFolder = null)
        {
            var host = new HostSetup(dataFolder ?? NewDataFolder());
            await host.Start();
            (host.Presenter.Top as TermsOfUseViewModel)?.ConnectCommand.Execute();
            return host;
        }

        /// <summary>Waits until the condition holds, then asserts it.</summary>
        public static async Task Until(Func<bool> condition, int timeoutMs = 15000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition() && DateTime.UtcNow < end)
            {
                await Task.Delay(20);
            }
            Assert.True(condition());
        }

        public static async Task<T> Shown<T>(HostSetup host, int timeoutMs = 15000)
        {
            await Until(() => host.Presenter.Top is T, timeoutMs);
            return (T)host.Presenter.Top;
        }

        public static string Text(string key) => StringRes.ResourceManager.GetString(key, StringRes.Culture);
    }

    /// <summary>
    /// Tests of the app against simulated controllers. Scans are cut to 300 ms. After each test its
    /// controllers leave range and the radio is on; the rest of its run (screens, scans, links)
    /// ends as the next start ends it.
    /// </summary>
    public abstract class HostTests : IAsyncLifetime
    {
        protected static readonly StubBluetoothLE Bluetooth = (StubBluetoothLE)CrossBluetoothLE.Current;
        readonly List<SimulatedController> _inRange = new List<SimulatedController>();
        protected HostSetup _host;

        public Task InitializeAsync()
        {
            Bluetooth.Adapter.ScanLength = 300;
            return Task.CompletedTask;
        }

        public Task DisposeAsync()
        {
            foreach (var controller in _inRange)
            {
                Bluetooth.Adapter.RemoveDevice(controller);
            }
            Bluetooth.SetState(BluetoothState.On);
            Bluetooth.Adapter.ScanLength = null;
            return Task.CompletedTask;
        }

        protected SimulatedController InRange(SimulatedController controller)
        {
            _inRange.Add(controller);
            Bluetooth.Adapter.AddDevice(controller);
            return controller;
        }

        protected Task<T> Shown<T>() => TestHost.Shown<T>(_host);

        protected static string AddressOf(SimulatedController controller) => string.Concat(controller.Address.Select(x => x.ToString("X")));

        /// <summary>The controller as a remembered device (firmware 1.03.004, its own PIN).</summary>
        protected static DeviceModel Remembered(SimulatedController controller, Guid? bleId = null) => new DeviceModel
        {
            BleId = bleId ?? controller.Id,
            DeviceAddress = AddressOf(controller),
            Name = controller.FriendlyName,
            FirmwareVersion = "1.03.004",
            PinCode = controller.Pin,
            IsRemember = true,
            DeviceAddressUpdated = true
        };

        /// <summary>
        /// Starts the app over a new data folder, left on the terms of use (where nothing scans yet),
        /// and saves the devices with the default settings as their configuration "Stored".
        /// </summary>
        protected async Task<string> StartOnTermsOfUse(params DeviceModel[] devices)
        {
            var dataFolder = TestHost.NewDataFolder();
            _host = new HostSetup(dataFolder);
            await _host.Start();
            var configuration = Mapper.Map<ShortcutConfigurationModel>(Mvx.IoCProvider.Resolve<IConfigurationManager>().GetDefaultDeviceConfiguration());
            configuration.ConfigurationId = Guid.NewGuid();
            configuration.ConfigurationName = "Stored";
            foreach (var device in devices)
            {
                device.Configuration = configuration;
                Mvx.IoCProvider.Resolve<IDeviceDbService>().SaveOrUpdateDevice(device);
            }
            return dataFolder;
        }
    }
}
