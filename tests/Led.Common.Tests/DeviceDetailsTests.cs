using System;
using System.Linq;
using System.Threading.Tasks;
using Led.Common.ControllerProcess;
using Led.Common.Enums;
using Led.Common.Helper;
using Led.Common.Interfaces;
using Led.Common.Model;
using Led.Common.Model.Ble;
using Led.Common.Resources;
using Led.Common.Service;
using Led.Common.ViewModels;
using Led.Common.ViewModels.ConfigurationTemplateList;
using Led.Common.ViewModels.DeviceDetails;
using Led.Common.ViewModels.Devices;
using Led.Common.ViewModels.DevicesForConfiguration;
using Led.Common.ViewModels.EditConfiguration;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using Stubs;
using Xunit;
using static Led.Common.Tests.TestHost;

namespace Led.Common.Tests
{
    /// <summary>
    /// The device details jobs on a simulated controller, opened from the Online tab of My devices
    /// (or from a configuration's devices for C6). Each test has a controller of its own number, so
    /// that nothing left of a test meets the next test's controller.
    /// </summary>
    public class DeviceDetailsTests : HostTests
    {
        static int _number = 20;

        static T Resolve<T>() where T : class => Mvx.IoCProvider.Resolve<T>();

        static byte[] Uint(uint value) => BitConverter.GetBytes(value);

        static string Field(DeviceConfigurationModel configuration, string id) => configuration.Fields.Single(x => x.Id == id).CommandValue;

        /// <summary>
        /// Starts the app over a new data folder with the controller remembered (under the stored
        /// PIN) with the default settings as its configuration "Stored", puts it in range, and
        /// waits until My devices lists it online and has finished reading it.
        /// </summary>
        async Task<MyDevicesViewModel> StartWith(SimulatedController controller, string storedPin = null)
        {
            // Stored while the terms of use are shown, before My devices reads the known devices.
            var device = Remembered(controller);
            device.PinCode = storedPin ?? controller.Pin;
            await StartOnTermsOfUse(device);
            InRange(controller);
            ((TermsOfUseViewModel)_host.Presenter.Top).ConnectCommand.Execute();
            var myDevices = await Shown<MyDevicesViewModel>();
            await Until(() => myDevices.OnlineDevices.Devices.Count == 1 && controller.Received.Contains("RLL")
                && !Bluetooth.Adapter.ConnectedDevices.Contains(controller));
            return myDevices;
        }

        /// <summary>Opens the controller from the Online tab (D3).</summary>
        async Task<DeviceDetailsViewModel> Open(SimulatedController controller, string storedPin = null)
        {
            var myDevices = await StartWith(controller, storedPin);
            _ = myDevices.OnlineDevices.KnownDeviceClickCommand.ExecuteAsync(myDevices.OnlineDevices.Devices.Single());
            await Until(() => _host.Presenter.Stack.OfType<DeviceDetailsViewModel>().Any());
            return _host.Presenter.Stack.OfType<DeviceDetailsViewModel>().Single();
        }

        /// <summary>The commands of the settings transactions, in the order the controller received them.</summary>
        static string Transactions(SimulatedController controller, int from) =>
            string.Join(" ", controller.Received.ToArray().Skip(from).Where(x => new[] { "STA", "CAN", "W28", "APL" }.Contains(x)));

        [Theory]
        [InlineData(-300, "RDT CLA WDT", 0)]
        [InlineData(50, "RDT", 50)]
        public async Task DD1_opening_sets_the_controller_clock_only_when_it_drifted_more_than_a_minute(int drift, string commands, int driftAfter)
        {
            var controller = new SimulatedController(++_number) { ClockOffset = TimeSpan.FromSeconds(drift) };

            await Open(controller);

            Assert.InRange((controller.Clock - DateTime.Now).TotalSeconds, driftAfter - 5, driftAfter + 5);
            Assert.Equal(commands, string.Join(" ", controller.Received.ToArray().SkipWhile(x => x != "RDT").TakeWhile(x => x != "RS1")));
        }

        [Fact]
        public async Task DD2_live_status_shows_the_controller_loses_the_link_gets_it_back_and_closes_in_setup()
        {
            var controller = new SimulatedController(++_number) { LowLevel = 70, LevelWarning = true, StateSince = DateTime.Now.AddSeconds(-905) };
            var details = await Open(controller);

            await Until(() => details.DeviceDetailsStatus.Status != null);
            var status = details.DeviceDetailsStatus;
            Assert.Equal((true, DeviceStateEnum.Idle, RssiConverter.GetInPercent(controller.Rssi)), (details.IsOnline, details.DeviceState, details.RssiPercent));
            Assert.Equal((70, true, true), (details.LowLevel, details.IsLevelWarning, details.ShowTankLevel));
            // Idle timer: 905 s (and the time the opening took) of the 60 min pause are gone.
            Assert.Equal((StringRes.TimeRemaining, "44 " + StringRes.Min.ToLower(), 25), (status.Title, status.DisplayedProgress, status.Progress));
            Assert.Equal(70, Resolve<IDeviceDbService>().GetDevice(AddressOf(controller)).DeviceStatus.LowLevel);

            Bluetooth.Adapter.ReportConnectionLost(controller);
            await Until(() => !details.IsOnline);
            Assert.Equal((StringRes.LastConnected, false), (status.Title, details.ShowTankLevel));
            Assert.All(details.DeviceActions.Where(x => x.Type != DeviceDetailsActionType.Diagnostics), x => Assert.False(x.Enabled));

            // The tick that found the link down scanned and linked again; the next finds Setup.
            controller.Status = ControllerState.Setup;
            await Until(() => !_host.Presenter.Stack.Contains(details));
            Assert.True(details.IsOnline);
            Assert.Contains(StringRes.DeviceInSetupModeGoBack, _host.Dialogs.Alerts);
        }

        /// <summary>
        /// The title, the value and the progress shown for each mode that RS2 reports, against the
        /// default settings: pause 60 min (13), run 30 s (20), pressure timeout 120 s (19),
        /// pressure 50 (17), 5 cycles (16), machine count 100 (11).
        /// </summary>
        [Theory]
        [InlineData(ControllerState.Idle, "14=1", 930, 0u, nameof(StringRes.TimeRemaining), "44 min", 25)]
        [InlineData(ControllerState.Idle, "14=0", 0, 25u, nameof(StringRes.CountRemaining), "75", 25)]
        [InlineData(ControllerState.Lubricating, "21=2", 15, 0u, nameof(StringRes.TimeRemaining), "0 min", 50)]
        [InlineData(ControllerState.Lubricating, "21=1 03:1=5", 30, 0u, nameof(StringRes.TimeRemaining), "1 min", 25)]
        [InlineData(ControllerState.Lubricating, "21=1 03:1=1", 0, 25u, nameof(StringRes.CurrentTargetPressure), "25/ 50", 50)]
        [InlineData(ControllerState.Lubricating, "21=0", 0, 2u, nameof(StringRes.CyclesRemaining), "2/ 5", 40)]
        [InlineData(ControllerState.Test, "", 3, 0u, nameof(StringRes.Test), "3/ 10", 30)]
        [InlineData(ControllerState.Alarm, "14=1", 60, 0u, nameof(StringRes.TimeRemaining), "59 min", 1)]
        public void Status_title_value_and_progress_follow_the_mode(ControllerState state, string parameters, int secondsInState, uint reading,
            string title, string shown, int progress)
        {
            var controller = new SimulatedController { Status = state, FirstValue = reading, StateSince = DateTime.Now.AddSeconds(-secondsInState - 0.5) };
            foreach (var parameter in parameters.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Split('=')))
            {
                controller.Parameters[parameter[0]] = new[] { byte.Parse(parameter[1]) };
            }
            var answer = CommandParser.ParseResponse(controller.Handlers["RS2"](new byte[0]));

            var status = new DeviceDetailsStatusViewModel { IsOnline = true };
            status.Update(CommandParser.ParseDeviceStatus2(answer.Response), new ConfigurationManager(null).GetDefaultDeviceConfiguration());

            Assert.Equal((Text(title), shown.Replace("min", StringRes.Min.ToLower()), progress), (status.Title, status.DisplayedProgress, status.Progress));
        }

        [Theory]
        [InlineData(nameof(StringRes.AdjustAssigned), "45", "7", "Stored")]
        [InlineData(nameof(StringRes.AdjustByAssignedConfiguration), "30", "5", "Stored")]
        [InlineData(nameof(StringRes.SaveDeviceSettingsToNewConfiguration), "45", "7", "From the pump")]
        public async Task DD3_a_configuration_mismatch_is_compared_and_resolved(string choice, string runTime, string alarmCount, string configurationName)
        {
            var controller = new SimulatedController(++_number);
            // Run time (on the first page) and alarm count (on the advanced page) set on the controller's keys.
            controller.Parameters["20"] = Uint(45);
            controller.Parameters["30"] = new byte[] { 7 };
            var details = await Open(controller);

            var compare = await Shown<CompareDeviceConfigurationViewModel>();
            Assert.Contains(StringRes.DeviceSettingsNotMatch, _host.Dialogs.Alerts);
            var rows = compare.Items.SelectMany(x => x.Rows).ToList();
            Assert.Equal("00:00:45", rows.Single(x => x.Id == "20").ConfigurationMismatchValue);
            _ = compare.RowClickCommand.ExecuteAsync(rows.Single(x => x.Type == TemplateFieldType.NextScreen));
            var advanced = await Shown<CompareAdvancedConfigurationViewModel>();
            Assert.Equal("7", advanced.Items.SelectMany(x => x.Rows).Single(x => x.Id == "30").ConfigurationMismatchValue);
            Assert.All(advanced.Items.SelectMany(x => x.Rows), x => Assert.False(x.IsInEditMode));
            await advanced.OnBackPressed();
            await Until(() => _host.Presenter.Top == compare);

            _host.Dialogs.ActionSheetAnswers.Enqueue(Text(choice));
            _host.Dialogs.PromptAnswers.Enqueue("From the pump");
            await ((IMvxAsyncCommand)compare.AdjustCommand).ExecuteAsync();

            var configurationItem = details.AdditionalActions.First();
            await Until(() => configurationItem.Description == string.Empty);
            Assert.Equal(configurationName, configurationItem.Value);
            // The device's configuration and the controller agree.
            Assert.Equal(Uint(uint.Parse(runTime)), controller.Parameters["20"]);
            Assert.Equal(new[] { byte.Parse(alarmCount) }, controller.Parameters["30"]);
            var stored = Resolve<IConfigurationManager>().GetConfigurationByDeviceId(AddressOf(controller));
            Assert.Equal((configurationName, runTime, alarmCount), (stored.ConfigurationName, Field(stored, "20"), Field(stored, "30")));
        }

        [Fact]
        public async Task DD4_renaming_writes_the_name_inside_a_transaction_and_refuses_invalid_names()
        {
            var controller = new SimulatedController(++_number);
            var details = await Open(controller);
            var address = AddressOf(controller);

            _host.Dialogs.PromptAnswers.Enqueue("Pump #1");
            await details.SaveOrEditNameCommand.ExecuteAsync();
            Assert.DoesNotContain("W28", controller.Received.ToArray());

            var from = controller.Received.Count;
            _host.Dialogs.PromptAnswers.Enqueue("  Line 1  ");
            await details.SaveOrEditNameCommand.ExecuteAsync();
            Assert.Equal("STA W28 APL", Transactions(controller, from));
            Assert.Equal(("Line 1", "Line 1", "Line 1"), (controller.FriendlyName, details.PageTitle, Resolve<IDeviceDbService>().GetDevice(address).Name));

            // The prompt takes no more than 32 characters.
            _host.Dialogs.PromptAnswers.Enqueue("Line 1 north hall pump 2 of 3 at gate 7");
            await details.SaveOrEditNameCommand.ExecuteAsync();
            Assert.Equal("Line 1 north hall pump 2 of 3 at", controller.FriendlyName);
        }

        /// <summary>
        /// A transaction left open on the controller (ERR 4) is cancelled, dropping what it had
        /// staged, and started again; a stored PIN the controller refuses (ERR 6) is asked for,
        /// checked (STA, CAN), stored, and the write is done again with it.
        /// </summary>
        [Theory]
        [InlineData(false, "STA CAN STA W28 APL")]
        [InlineData(true, "STA STA CAN STA W28 APL")]
        public async Task Transactions_recover_from_an_open_transaction_and_a_refused_pin(bool wrongStoredPin, string transactions)
        {
            var controller = new SimulatedController(++_number);
            var details = await Open(controller, wrongStoredPin ? "1111" : null);
            if (!wrongStoredPin)
            {
                controller.TransactionOpen = true;
                controller.Staged["20"] = Uint(99);
            }
            var from = controller.Received.Count;

            _host.Dialogs.PromptAnswers.Enqueue("Line 1");
            var renaming = details.SaveOrEditNameCommand.ExecuteAsync();
            if (wrongStoredPin)
            {
                var enterPin = await Shown<EnterPinViewModel>();
                enterPin.PinCode = controller.Pin;
                await ((IMvxAsyncCommand)enterPin.ConfirmPinCommand).ExecuteAsync();
            }
            await renaming;

            Assert.Equal(transactions, Transactions(controller, from));
            Assert.Equal(("Line 1", false), (controller.FriendlyName, controller.TransactionOpen));
            Assert.Equal(Uint(30), controller.Parameters["20"]);
            Assert.Equal(controller.Pin, Resolve<IDeviceDbService>().GetDevice(AddressOf(controller)).PinCode);
        }

        [Fact]
        public async Task DD5_DD6_test_and_manual_runs_start_and_stop_on_the_controller_and_a_refusal_shows_its_alert()
        {
            var controller = new SimulatedController(++_number);
            var details = await Open(controller);
            var test = details.DeviceActions.Single(x => x.Type == DeviceDetailsActionType.Test);
            var manual = details.DeviceActions.Single(x => x.Type == DeviceDetailsActionType.ManualRun);

            async Task Click(DeviceDetailsActionItem item, ControllerState state, bool testRuns, bool manualRuns)
            {
                await details.DeviceActionClickCommand.ExecuteAsync(item);
                Assert.Equal(state, controller.Status);
                // The click leaves the item running until the poll that follows it.
                await Until(() => test.IsRunning == testRuns && manual.IsRunning == manualRuns && item.Enabled);
            }

            await Click(test, ControllerState.Test, true, false);
            Assert.Equal(StringRes.StopTest, test.Description);
            // No lubrication while the test runs.
            await Click(manual, ControllerState.Test, true, false);
            Assert.Contains(StringRes.ManualRunFailed, _host.Dialogs.Alerts);
            await Click(test, ControllerState.Idle, false, false);
            await Click(manual, ControllerState.Lubricating, false, true);
            await Click(manual, ControllerState.Idle, false, false);
            Assert.Equal(new[] { "WRT", "WRN", "WRS", "WRN", "WRS" }, controller.Received.ToArray().Where(x => x.StartsWith("WR")));
        }

        [Fact]
        public async Task DD8_an_alarm_shows_with_its_text_and_clears()
        {
            var controller = new SimulatedController(++_number);
            controller.RaiseAlarm((byte)DeviceAlarmEnum.PressureTimeOut);
            var details = await Open(controller);

            await Until(() => details.IsAlarm && details.AlarmText == DeviceAlarmEnum.PressureTimeOut.Display());
            Assert.All(details.DeviceActions.Where(x => x.Type != DeviceDetailsActionType.Diagnostics), x => Assert.False(x.Enabled));

            await details.ClearAlarmCommand.ExecuteAsync();
            Assert.Equal(ControllerState.Idle, controller.Status);
            // The actions follow at the end of the tick that found the alarm gone.
            await Until(() => !details.IsAlarm && details.DeviceActions.All(x => x.Enabled));
            Assert.All(details.DeviceActions, x => Assert.True(x.Enabled));
        }

        [Fact]
        public async Task DD9_the_device_configuration_is_viewed_replaced_by_a_stored_one_uploaded_and_saved()
        {
            var controller = new SimulatedController(++_number);
            var details = await Open(controller);
            var manager = Resolve<IConfigurationManager>();
            var longRun = manager.GetDefaultDeviceConfiguration();
            longRun.ConfigurationId = Guid.NewGuid();
            longRun.ConfigurationName = "Long run";
            longRun.Fields.Single(x => x.Id == "20").WriteValue("45");
            manager.SaveConfiguration(longRun);

            _ = details.AdditionalActionClickCommand.ExecuteAsync(details.AdditionalActions.First());
            var edit = await Shown<EditDeviceConfigurationViewModel>();
            Assert.Equal(("Stored", false, controller.FriendlyName), (edit.ConfigurationName, edit.IsEditMode, edit.PageTitle));
            edit.SelectConfigurationCommand.Execute();
            var pick = await Shown<SelectableConfigurationListViewModel>();
            pick.Configurations.Single(x => x.Name == "Long run").ViewCommand.Execute();
            await Until(() => _host.Presenter.Top == edit && edit.ConfigurationName == "Long run");
            await ((IMvxAsyncCommand)edit.SaveOrEditCommand).ExecuteAsync();

            await Until(() => details.AdditionalActions.First().Value == "Long run" && controller.Received.Contains("APL"));
            Assert.Equal(Uint(45), controller.Parameters["20"]);
            Assert.Equal("Long run", Resolve<IDeviceDbService>().GetDevice(AddressOf(controller)).Configuration.ConfigurationName);
        }

        [Fact]
        public async Task DD11_forgetting_the_device_from_its_details_puts_it_back_among_the_new()
        {
            var controller = new SimulatedController(++_number);
            var details = await Open(controller);
            var myDevices = _host.Presenter.Stack.OfType<MyDevicesViewModel>().Single();
            _host.Dialogs.ConfirmAnswers.Enqueue(true);

            await details.AdditionalActionClickCommand.ExecuteAsync(details.AdditionalActions.Last());

            Assert.Same(myDevices, _host.Presenter.Top);
            await Until(() => myDevices.NewDevices.Any(x => x.Id == controller.Id));
            Assert.Empty(myDevices.OnlineDevices.Devices);
            Assert.Empty(Resolve<IDeviceDbService>().GetKnownDevices());
        }

        /// <summary>
        /// After the process is restored, each page is rebuilt from its saved state as MvvmCross
        /// does (ReloadState, then Start, Prepare and Initialize) and works on a link of its own.
        /// </summary>
        [Fact]
        public async Task The_details_and_the_pin_page_are_rebuilt_from_their_saved_state()
        {
            var controller = new SimulatedController(++_number);
            var details = await Open(controller, "1111");
            _host.Dialogs.PromptAnswers.Enqueue("Line 1");
            var renaming = details.SaveOrEditNameCommand.ExecuteAsync();
            var enterPin = await Shown<EnterPinViewModel>();
            MvxBundle detailsState = new MvxBundle(), enterPinState = new MvxBundle();
            details.SaveState(detailsState);
            enterPin.SaveState(enterPinState);
            enterPin.PinCode = controller.Pin;
            await ((IMvxAsyncCommand)enterPin.ConfirmPinCommand).ExecuteAsync();
            await renaming;

            await NewProcess(controller);
            var from = controller.Received.Count;
            var restoredPin = await Restored<EnterPinViewModel>(enterPinState);
            restoredPin.PinCode = controller.Pin;
            await ((IMvxAsyncCommand)restoredPin.ConfirmPinCommand).ExecuteAsync();
            Assert.Equal((string.Empty, "STA CAN"), (restoredPin.ErrorText, Transactions(controller, from)));

            await NewProcess(controller);
            var restoredDetails = await Restored<DeviceDetailsViewModel>(detailsState);
            _host.Dialogs.PromptAnswers.Enqueue("Line 2");
            await restoredDetails.SaveOrEditNameCommand.ExecuteAsync();
            Assert.Equal(("Line 2", "Line 2"), (controller.FriendlyName, restoredDetails.PageTitle));
        }

        /// <summary>The app started again over the same data, with My devices leaving the radio alone.</summary>
        async Task NewProcess(SimulatedController controller)
        {
            _host = await TestHost.StartOnMyDevices(StubSettings.DataDirectory);
            await Assert.IsType<MyDevicesViewModel>(_host.Presenter.Top).StopScanningBeforeCommand();
            await Until(() => !Bluetooth.Adapter.ConnectedDevices.Contains(controller));
        }

        static async Task<T> Restored<T>(IMvxBundle state) where T : IMvxViewModel
        {
            var viewModel = (T)Mvx.IoCProvider.IoCConstruct(typeof(T));
            viewModel.ReloadState(state);
            viewModel.Start();
            viewModel.Prepare();
            await viewModel.Initialize();
            return viewModel;
        }

        [Fact]
        public async Task C6_a_device_of_a_configuration_opens_with_its_settings_compared()
        {
            var controller = new SimulatedController(++_number);
            controller.Parameters["20"] = Uint(45);
            await StartWith(controller);
            var menu = _host.Presenter.Stack.OfType<MenuViewModel>().Single();
            menu.ShowCommand.Execute(menu.MenuItemList.Single(x => x.MenuItem == MenuItems.Configurations));
            var configurations = await Shown<ConfigurationListViewModel>();

            configurations.Configurations.Single(x => x.Name == "Stored").DevicesCommand.Execute();
            var devices = await Shown<DevicesForConfigurationViewModel>();
            var device = Assert.Single(devices.Devices);
            Assert.Equal(controller.FriendlyName, device.Name);
            _ = devices.ShowDeviceCommand.ExecuteAsync(device);
            var compare = await Shown<CompareDeviceConfigurationViewModel>();
            var details = _host.Presenter.Stack.OfType<DeviceDetailsViewModel>().Single();
            Assert.Equal((controller.FriendlyName, true), (details.PageTitle, details.IsOnline));

            await Resolve<IMvxNavigationService>().Close(compare, (EditConfigurationResult)null);
            await details.OnBackPressed();
            await Until(() => _host.Presenter.Top == devices);
            Assert.Single(devices.Devices);
        }
    }
}
