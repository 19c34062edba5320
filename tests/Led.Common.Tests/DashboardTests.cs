using System;
using System.Linq;
using System.Threading.Tasks;
using Led.Common.Enums;
using Led.Common.Interfaces;
using Led.Common.Model.Ble;
using Led.Common.Model.Manager;
using Led.Common.Resources;
using Led.Common.ViewModels.DeviceDetails;
using Led.Common.ViewModels.Devices;
using Led.Common.ViewModels.EditConfiguration;
using Led.Common.ViewModels.Guide;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using Plugin.BLE.Abstractions.Contracts;
using Stubs;
using Xunit;
using static Led.Common.Tests.TestHost;

namespace Led.Common.Tests
{
    /// <summary>The dashboard's jobs against simulated controllers.</summary>
    public class DashboardTests : HostTests
    {
        SimulatedController InRange(int number) => InRange(new SimulatedController(number));

        async Task<MyDevicesViewModel> Start(string dataFolder = null)
        {
            _host = await TestHost.StartOnMyDevices(dataFolder);
            return Assert.IsType<MyDevicesViewModel>(_host.Presenter.Top);
        }

        /// <summary>
        /// Saves the devices, with the default settings as their configuration "Stored", then starts
        /// the app again over the same data folder.
        /// </summary>
        async Task<MyDevicesViewModel> RestartWith(params DeviceModel[] devices) => await Start(await StartOnTermsOfUse(devices));

        /// <summary>Takes the first choice on each page of the guide, then names both.</summary>
        async Task RunGuide(string configurationName, string deviceName)
        {
            await Until(() => _host.Presenter.Stack.Any(x => x is ConfigurationGuideViewModel));
            while (true)
            {
                await Until(() => _host.Presenter.Top is IConfigurationGuidePageViewModel || _host.Presenter.Top is CompleteConfigurationGuideViewModel);
                var page = _host.Presenter.Top;
                if (page is CompleteConfigurationGuideViewModel complete)
                {
                    complete.ConfigurationName = configurationName;
                    complete.DeviceName = deviceName;
                    await complete.DoneCommand.ExecuteAsync();
                    return;
                }
                if (page is ConfigurationGuidePageChoiceViewModel choice)
                {
                    choice.SelectChoiceByIndexCommand.Execute(choice.Choices.FindIndex(x => x.Enabled));
                }
                else
                {
                    ((ConfigurationGuidePageListViewModel)page).NextCommand.Execute();
                }
                await Until(() => _host.Presenter.Top != page);
            }
        }

        [Fact]
        public async Task Scan_sorts_controllers_into_new_online_and_offline_and_binds_an_imported_record()
        {
            var known = new SimulatedController(3);
            var outOfRange = new SimulatedController(4);
            var imported = new SimulatedController(5);

            var myDevices = await RestartWith(Remembered(known), Remembered(outOfRange), Remembered(imported, Guid.Empty));
            InRange(1);
            InRange(2);
            InRange(known);
            InRange(imported);

            await Until(() => myDevices.NewDevices.Count == 2 && myDevices.NewDevices.All(x => x.DisplayName != null));
            Assert.Equal(new[] { "Pump 1", "Pump 2" }, myDevices.NewDevices.Select(x => x.Name).OrderBy(x => x));
            await Until(() => myDevices.OnlineDevices.Devices.Count == 2);
            Assert.Equal(new[] { known.Id, imported.Id }, myDevices.OnlineDevices.Devices.Select(x => x.BleId).OrderBy(x => x));
            Assert.Equal(outOfRange.Id, Assert.Single(myDevices.OfflineDevices.Devices).BleId);
            Assert.Equal(imported.Id, Mvx.IoCProvider.Resolve<IDeviceDbService>().GetDevice(AddressOf(imported)).BleId);
        }
    
        [Fact]
        public async Task Commissioning_with_a_pin_and_the_guide_writes_the_configuration_and_name_and_lists_the_device_online()
        {
            var controller = InRange(1);
            var myDevices = await Start();
            await Until(() => myDevices.NewDevices.Any(x => x.DisplayName != null));
            _host.Dialogs.ActionSheetAnswers.Enqueue(StringRes.BasicSetup);

            var adding = myDevices.AddDeviceCommand.ExecuteAsync(myDevices.NewDevices.Single());
            var enterPin = await Shown<EnterPinViewModel>();
            enterPin.PinCode = "9999";
            await ((IMvxAsyncCommand)enterPin.ConfirmPinCommand).ExecuteAsync();
            Assert.Equal(StringRes.PinInvalid, enterPin.ErrorText);
            enterPin.PinCode = controller.Pin;
            await ((IMvxAsyncCommand)enterPin.ConfirmPinCommand).ExecuteAsync();
            await RunGuide("Guided", "Line 1");
            var details = await Shown<DeviceDetailsViewModel>();

            Assert.Equal("Line 1", controller.FriendlyName);
            Assert.Equal(new byte[] { 0 }, controller.Parameters["14"]);
            Assert.False(controller.TransactionOpen);
            var stored = Mvx.IoCProvider.Resolve<IDeviceDbService>().GetDevice(AddressOf(controller));
            Assert.Equal(("Line 1", "1234", "Guided", true), (stored.Name, stored.PinCode, stored.Configuration.ConfigurationName, stored.IsRemember));
            Assert.Equal(controller.Id, Assert.Single(myDevices.OnlineDevices.Devices).BleId);
            Assert.Empty(myDevices.NewDevices);

            await details.OnBackPressed();
            await adding;
        }

        [Theory]
        [InlineData(nameof(StringRes.AdvancedSetup), "Line 2", 30, true)]
        [InlineData(nameof(StringRes.UseDeviceSettings), "Pump 1", 45, false)]
        public async Task Commissioning_without_a_pin_through_the_settings_screen(string option, string deviceName, byte runTime, bool uploaded)
        {
            var controller = new SimulatedController(1) { SecurityOn = false };
            controller.Parameters["20"] = new byte[] { 45, 0, 0, 0 };
            InRange(controller);
            var myDevices = await Start();
            await Until(() => myDevices.NewDevices.Any(x => x.DisplayName != null));
            _host.Dialogs.ActionSheetAnswers.Enqueue(Text(option));
            _host.Dialogs.PromptAnswers.Enqueue("Settings of " + deviceName);

            var adding = myDevices.AddDeviceCommand.ExecuteAsync(myDevices.NewDevices.Single());
            var settings = await Shown<EditDeviceConfigurationViewModel>();
            settings.PageTitle = deviceName;
            await ((IMvxAsyncCommand)settings.SaveOrEditCommand).ExecuteAsync();
            var details = await Shown<DeviceDetailsViewModel>();

            Assert.Equal(deviceName, controller.FriendlyName);
            Assert.Equal(new byte[] { runTime, 0, 0, 0 }, controller.Parameters["20"]);
            Assert.Equal(uploaded, controller.Received.Contains("APL"));
            var stored = Mvx.IoCProvider.Resolve<IDeviceDbService>().GetDevice(AddressOf(controller));
            Assert.Equal((deviceName, "0000", "Settings of " + deviceName), (stored.Name, stored.PinCode, stored.Configuration.ConfigurationName));
            Assert.Equal(runTime.ToString(), stored.Configuration.Fields.Single(x => x.Id == "20").CommandValue);
            Assert.Equal(controller.Id, Assert.Single(myDevices.OnlineDevices.Devices).BleId);

            await details.OnBackPressed();
            await adding;
        }

        [Fact]
        public async Task An_online_device_opens_with_the_settings_and_name_read_from_the_controller()
        {
            var controller = new SimulatedController(1);
            var myDevices = await RestartWith(Remembered(controller));
            // Changed on the controller's own keys.
            controller.FriendlyName = "Renamed";
            controller.Parameters["20"] = new byte[] { 45, 0, 0, 0 };
            controller.Log(2, 1);
            InRange(controller);
            await Until(() => myDevices.OnlineDevices.Devices.Any(x => x.IsConfigurationMismatch));

            var opening = myDevices.OnlineDevices.KnownDeviceClickCommand.ExecuteAsync(myDevices.OnlineDevices.Devices.Single());
            var compare = await Shown<CompareDeviceConfigurationViewModel>();
            var details = _host.Presenter.Stack.OfType<DeviceDetailsViewModel>().Single();
            Assert.Equal("Renamed", details.PageTitle);
            Assert.True(details.IsOnline);
            Assert.Equal(StringRes.ConfigurationMismatch, details.AdditionalActions.First().Description);
            Assert.Contains(StringRes.DeviceSettingsNotMatch, _host.Dialogs.Alerts);
            Assert.Contains("R20", controller.Received);

            await Mvx.IoCProvider.Resolve<IMvxNavigationService>().Close(compare, (EditConfigurationResult)null);
            // Back on the details, which poll the status once its appearing has finished.
            await Until(() => controller.Received.Contains("RS2"));
            await details.OnBackPressed();
            await opening;
            Assert.Equal("Renamed", Mvx.IoCProvider.Resolve<IDeviceDbService>().GetDevice(AddressOf(controller)).Name);
        }

        [Fact]
        public async Task An_offline_device_opens_with_its_stored_settings()
        {
            var controller = new SimulatedController(1);
            var myDevices = await RestartWith(Remembered(controller));
            var item = Assert.Single(myDevices.OfflineDevices.Devices);

            var opening = myDevices.OfflineDevices.KnownDeviceClickCommand.ExecuteAsync(item);
            var details = await Shown<DeviceDetailsViewModel>();
            Assert.Equal(("Pump 1", false), (details.PageTitle, details.IsOnline));
            Assert.Equal("Stored", details.AdditionalActions.First().Value);
            Assert.Empty(controller.Received);

            await details.OnBackPressed();
            await opening;
        }

        [Fact]
        public async Task A_forgotten_device_leaves_the_tabs_and_comes_back_as_new()
        {
            var controller = new SimulatedController(1);
            var myDevices = await RestartWith(Remembered(controller));
            InRange(controller);
            await Until(() => myDevices.OnlineDevices.Devices.Count == 1);
            _host.Dialogs.ConfirmAnswers.Enqueue(true);

            await myDevices.OnlineDevices.ForgetDeviceCommand.ExecuteAsync(myDevices.OnlineDevices.Devices.Single());

            Assert.Empty(myDevices.OnlineDevices.Devices);
            Assert.Empty(myDevices.OfflineDevices.Devices);
            Assert.Equal(controller.Id, Assert.Single(myDevices.NewDevices).Id);
            Assert.Empty(Mvx.IoCProvider.Resolve<IDeviceDbService>().GetKnownDevices());
        }

        /// <summary>A status update raises the problem text (alarm, then level warning) it leaves shown.</summary>
        [Theory]
        [InlineData(false, DeviceStateEnum.Alarm, false)]
        [InlineData(false, DeviceStateEnum.Idle, true)]
        [InlineData(true, DeviceStateEnum.Idle, false)]
        public void A_status_update_raises_the_problem_text_it_leaves(bool alarmBefore, DeviceStateEnum state, bool levelWarning)
        {
            var item = new DeviceItemViewModel { IsAlarm = alarmBefore };
            string raised = null;
            item.PropertyChanged += (sender, e) => raised = e.PropertyName == nameof(item.IncorrectStateString) ? item.IncorrectStateString : raised;

            item.Update(new DeviceStatusModel { DeviceState = state, IsLevelWarning = levelWarning });

            Assert.Equal(item.IncorrectStateString, raised);
        }

        [Fact]
        public async Task Bluetooth_off_stops_scanning_with_a_toast_and_on_starts_it_again()
        {
            InRange(1);
            var myDevices = await Start();
            await Until(() => myDevices.NewDevices.Any(x => x.DisplayName != null) && !Bluetooth.Adapter.IsScanning);

            Bluetooth.SetState(BluetoothState.Off);
            Assert.Contains(StringRes.BluetoothOff, _host.Dialogs.Toasts);
            var second = InRange(2);
            await Task.Delay(500);
            Assert.DoesNotContain(myDevices.NewDevices, x => x.Id == second.Id);

            // At once, not at the next 25 s tick.
            Bluetooth.SetState(BluetoothState.On);
            await Until(() => myDevices.NewDevices.Any(x => x.Id == second.Id), 5000);
        }
    }
}
