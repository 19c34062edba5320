using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Led.Common.Interfaces;
using Led.Common.Model.DB;
using Led.Common.ViewModels;
using Led.Common.ViewModels.Devices;
using Led.Example;
using MvvmCross;
using Realms;
using Xamarin.Essentials;
using Xunit;

namespace Led.Common.Tests
{
    public class StartTests
    {
        [Fact]
        public async Task First_start_asks_for_the_terms_and_a_restart_goes_to_my_devices()
        {
            var dataFolder = TestHost.NewDataFolder();

            var first = new HostSetup(dataFolder);
            await first.Start();
            var terms = Assert.IsType<TermsOfUseViewModel>(first.Presenter.Top);
            terms.ConnectCommand.Execute();
            Assert.IsType<MyDevicesViewModel>(first.Presenter.Top);
            Assert.DoesNotContain(first.Presenter.Stack, vm => vm is TermsOfUseViewModel);
            var settings = Mvx.IoCProvider.Resolve<ICommonDbService>().GetSettings();
            Assert.True(settings.TermsOfUseShown);
            Assert.Contains(settings.CurrentCulture, new[] { "en", "ru", "fr", "es" });

            var second = new HostSetup(dataFolder);
            await second.Start();
            Assert.Equal(new[] { typeof(MenuViewModel), typeof(MyDevicesViewModel) }, second.Presenter.Stack.Select(vm => vm.GetType()));
        }

        /// <summary>
        /// A database file of an older schema (devices keyed by their BLE id, or already by their
        /// address) opened by this version: the device stays known, keyed by its address.
        /// </summary>
        [Theory]
        [InlineData(2, "6F1D2C3B-4A59-4E8D-9B7C-A1B2C3D4E5F6")]
        [InlineData(3, "A1B2C3D4E5F6")]
        public async Task A_database_of_an_older_schema_keeps_its_devices_under_their_addresses(int version, string id)
        {
            const string bleId = "6F1D2C3B-4A59-4E8D-9B7C-A1B2C3D4E5F6";
            var host = new HostSetup(TestHost.NewDataFolder());
            var key = RandomNumberGenerator.GetBytes(64);
            await SecureStorage.SetAsync("EncryptionKey", string.Join(",", key));
            using (var realm = Realm.GetInstance(new RealmConfiguration("galbenix_led2") { SchemaVersion = (ulong)version, EncryptionKey = key }))
            {
                // Version 2 had no remember flag yet.
                realm.Write(() => realm.Add(new DbDevice { Id = id, BleId = bleId, Name = "Pump 1", IsRemember = version > 2 }));
            }

            await host.Start();
            var device = Assert.Single(Mvx.IoCProvider.Resolve<IDeviceDbService>().GetKnownDevices());
            Assert.Equal(("A1B2C3D4E5F6", Guid.Parse(bleId), "Pump 1"), (device.DeviceAddress, device.BleId, device.Name));
        }
    }
}
