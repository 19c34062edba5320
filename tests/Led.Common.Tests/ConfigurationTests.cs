using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Led.Common.Enums;
using Led.Common.Helper;
using Led.Common.Interfaces;
using Led.Common.Model;
using Led.Common.Model.Ble;
using Led.Common.Model.Manager;
using Led.Common.Model.Manager.DeviceSettings;
using Led.Common.Resources;
using Led.Common.ViewModels;
using Led.Common.ViewModels.ConfigurationTemplateList;
using Led.Common.ViewModels.EditConfiguration;
using Led.Common.ViewModels.EditConfiguration.ConfigurationRow;
using Led.Common.ViewModels.Guide;
using Led.Example;
using MvvmCross;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using Xunit;
using static Led.Common.Tests.TestHost;

namespace Led.Common.Tests
{
    /// <summary>
    /// The configuration library, driven from the menu's Configurations entry with the dialog
    /// answers queued on the stand-in dialogs.
    /// </summary>
    public class ConfigurationTests
    {
        static T Resolve<T>() where T : class => Mvx.IoCProvider.Resolve<T>();

        static Task Eventually(Func<bool> condition) => Until(condition, 2000);

        static async Task<ConfigurationListViewModel> OpenConfigurations(HostSetup host)
        {
            var menu = host.Presenter.Stack.OfType<MenuViewModel>().Single();
            menu.ShowCommand.Execute(menu.MenuItemList.Single(x => x.MenuItem == MenuItems.Configurations));
            return await Shown<ConfigurationListViewModel>(host, 2000);
        }

        /// <summary>A configuration stored as the app stores one: the defaults with some values changed.</summary>
        static Guid Store(string name, params (string Id, string Value)[] values)
        {
            var manager = Resolve<IConfigurationManager>();
            var configuration = manager.GetDefaultDeviceConfiguration();
            configuration.ConfigurationId = Guid.NewGuid();
            configuration.ConfigurationName = name;
            foreach (var (id, value) in values)
            {
                configuration.Fields.Single(x => x.Id == id).WriteValue(value);
            }
            manager.SaveConfiguration(configuration);
            return configuration.ConfigurationId;
        }

        /// <summary>A remembered device record that uses the configuration, saved straight into the database.</summary>
        static void StoreDevice(string address, Guid configurationId)
        {
            Resolve<IDeviceDbService>().SaveOrUpdateDevice(new DeviceModel
            {
                BleId = Guid.NewGuid(),
                DeviceAddress = address,
                Name = "Pump " + address,
                FirmwareVersion = "1.03.004",
                IsRemember = true,
                Configuration = Resolve<IConfigurationDbService>().GetConfiguration(configurationId.ToString())
            });
        }

        static ShortcutConfigurationModel Stored(Guid id) => Resolve<IConfigurationDbService>().GetConfiguration(id.ToString());

        static string StoredValue(Guid id, string fieldId) => Stored(id).Fields.Single(x => x.Id == fieldId).CommandValue;

        static ConfigurationRowItemViewModel Row(IEnumerable<ConfigurationHeaderViewModel> items, string id) => items.SelectMany(x => x.Rows).SingleOrDefault(x => x.Id == id);

        static async Task PickFromList(HostSetup host, string displayValue)
        {
            var editor = await Shown<EditListConfigurationRowViewModel>(host, 2000);
            editor.SelectCommand.Execute(editor.Items.Single(x => x.Name == displayValue));
        }

        [Fact]
        public async Task C1_list_shows_name_end_interval_and_device_count_and_survives_a_restart()
        {
            var dataFolder = TestHost.NewDataFolder();
            var host = await TestHost.StartOnMyDevices(dataFolder);
            var pumps = Store("Pumps", ("21", "0"), ("14", "0"));
            Store("Line timer");
            StoreDevice("A1B2C3", pumps);

            var list = await OpenConfigurations(host);
            AssertRows(list);

            var again = await TestHost.StartOnMyDevices(dataFolder);
            AssertRows(await OpenConfigurations(again));

            void AssertRows(ConfigurationListViewModel shown)
            {
                Assert.True(shown.AnyConfigurationExists);
                Assert.Equal(new[] { "Line timer", "Pumps" }, shown.Configurations.Select(x => x.Name));
                var row = shown.Configurations[1];
                Assert.Equal(pumps, row.Id);
                Assert.Equal(Text("CfgPumpCycles"), row.EndType);
                Assert.Equal(Text("CfgMachineCount"), row.StartType);
                Assert.Equal($"1 {StringRes.DeviceLowerAbbr}", row.ConnectedDeviceCountLabel);
                Assert.Equal(Text("CfgTimer"), shown.Configurations[0].EndType);
                Assert.Equal(0, shown.Configurations[0].ConnectedDeviceCount);
            }
        }

        [Fact]
        public async Task C2_C3_view_then_edit_checks_the_name_and_saves_over_the_existing_one_or_as_new()
        {
            var host = await TestHost.StartOnMyDevices();
            var alpha = Store("Alpha");
            var beta = Store("Beta", ("21", "0"));
            var list = await OpenConfigurations(host);

            list.Configurations.Single(x => x.Name == "Alpha").ViewCommand.Execute();
            var edit = await Shown<EditConfigurationViewModel>(host, 2000);
            Assert.Equal("Alpha", edit.PageTitle);
            Assert.False(edit.IsEditMode);
            Assert.False(Row(edit.Items, "21").CanEdit);
            edit.SaveOrEditCommand.Execute();
            Assert.True(edit.IsEditMode);
            Assert.True(Row(edit.Items, "21").CanEdit);

            foreach (var (name, error) in new[] { ("", StringRes.FieldRequired), (new string('a', 33), string.Format(StringRes.ShouldBeLess, 32)), ("beta", StringRes.FieldUnique) })
            {
                edit.PageTitle = name;
                edit.SaveOrEditCommand.Execute();
                Assert.False(edit.ConfigurationNameIsValid);
                Assert.Equal(error, edit.ConfigurationNameError);
            }

            edit.PageTitle = "Alpha 2";
            edit.RowClickCommand.Execute(Row(edit.Items, "21"));
            await PickFromList(host, Text("CfgPumpCycles"));
            await Shown<EditConfigurationViewModel>(host, 2000);
            await Eventually(() => Row(edit.Items, "16") != null);

            // Alpha now has Beta's settings: declining the duplicate keeps the screen, accepting saves.
            host.Dialogs.ActionSheetAnswers.Enqueue(StringRes.SaveChangesToExisting);
            host.Dialogs.ConfirmAnswers.Enqueue(false);
            edit.SaveOrEditCommand.Execute();
            await Eventually(() => host.Dialogs.ConfirmAnswers.IsEmpty);
            Assert.Same(edit, host.Presenter.Top);
            host.Dialogs.ActionSheetAnswers.Enqueue(StringRes.SaveChangesToExisting);
            host.Dialogs.ConfirmAnswers.Enqueue(true);
            edit.SaveOrEditCommand.Execute();
            await Shown<ConfigurationListViewModel>(host, 2000);
            await Eventually(() => list.Configurations.Any(x => x.Name == "Alpha 2"));
            Assert.Equal(Text("CfgPumpCycles"), list.Configurations.Single(x => x.Name == "Alpha 2").EndType);
            Assert.Equal("Alpha 2", Stored(alpha).ConfigurationName);
            Assert.Equal("0", StoredValue(alpha, "21"));
            Assert.Equal(Resolve<IConfigurationManager>().GetDefaultDeviceConfiguration().Fields.Count, Stored(alpha).Fields.Count);

            // Save as new under a name already taken asks for another name.
            list.Configurations.Single(x => x.Name == "Beta").EditCommand.Execute();
            edit = await Shown<EditConfigurationViewModel>(host, 2000);
            Assert.True(edit.IsEditMode);
            edit.RowClickCommand.Execute(Row(edit.Items, "14"));
            await PickFromList(host, Text("CfgMachineCount"));
            await Shown<EditConfigurationViewModel>(host, 2000);
            await Eventually(() => Row(edit.Items, "11") != null);
            host.Dialogs.ActionSheetAnswers.Enqueue(StringRes.SaveChangesAsNew);
            host.Dialogs.PromptAnswers.Enqueue("Beta copy");
            edit.SaveOrEditCommand.Execute();
            await Shown<ConfigurationListViewModel>(host, 2000);
            await Eventually(() => list.Configurations.Count == 3);
            Assert.Equal(new[] { "Alpha 2", "Beta", "Beta copy" }, list.Configurations.Select(x => x.Name));
            var copy = list.Configurations.Single(x => x.Name == "Beta copy").Id;
            Assert.Equal("0", StoredValue(copy, "14"));
            Assert.Equal("1", StoredValue(beta, "14"));
        }

        [Fact]
        public async Task C4_delete_is_refused_while_a_device_uses_the_configuration_otherwise_confirmed()
        {
            var host = await TestHost.StartOnMyDevices();
            var used = Store("Used");
            var spare = Store("Spare", ("21", "0"));
            var old = Store("Old", ("21", "1"));
            StoreDevice("C0FFEE", used);
            var list = await OpenConfigurations(host);

            list.Configurations.Single(x => x.Name == "Used").DeleteCommand.Execute();
            await Eventually(() => host.Dialogs.Alerts.Count == 1);
            Assert.Equal(string.Format(StringRes.ConfigurationIsUsedCannotDelete, 1), host.Dialogs.Alerts[0]);
            Assert.NotNull(Stored(used));

            host.Dialogs.ConfirmAnswers.Enqueue(false);
            list.Configurations.Single(x => x.Name == "Spare").DeleteCommand.Execute();
            await Eventually(() => host.Dialogs.ConfirmAnswers.IsEmpty);
            Assert.NotNull(Stored(spare));
            host.Dialogs.ActionSheetAnswers.Enqueue(StringRes.DeleteConfiguration);
            host.Dialogs.ConfirmAnswers.Enqueue(true);
            list.Configurations.Single(x => x.Name == "Spare").MoreCommand.Execute();
            await Eventually(() => list.Configurations.Count == 2);
            Assert.Null(Stored(spare));

            // From the configuration's own screen.
            list.Configurations.Single(x => x.Name == "Old").ViewCommand.Execute();
            var edit = await Shown<EditConfigurationViewModel>(host, 2000);
            host.Dialogs.ConfirmAnswers.Enqueue(true);
            await edit.DeleteConfigurationCommand.ExecuteAsync();
            await Shown<ConfigurationListViewModel>(host, 2000);
            await Eventually(() => list.Configurations.Count == 1);
            Assert.Null(Stored(old));
            Assert.Equal("Used", list.Configurations.Single().Name);
        }

        [Fact]
        public async Task C5_guided_setup_creates_a_configuration_and_skip_leads_to_advanced_setup()
        {
            var host = await TestHost.StartOnMyDevices();
            var list = await OpenConfigurations(host);

            host.Dialogs.ActionSheetAnswers.Enqueue(StringRes.BasicSetup);
            list.AddClickCommand.Execute();
            var start = await Shown<ConfigurationGuidePageChoiceViewModel>(host, 2000);
            Assert.Equal(new[] { Text("CfgMachineCount"), Text("CfgTimer") }, start.Choices.Select(x => x.Name));
            start.SelectSensorChoice.Execute(start.Choices[0]);

            var machineCount = await Shown<ConfigurationGuidePageListViewModel>(host, 2000);
            Assert.Equal(Text("CfgMachineCountSettings"), machineCount.PageTitle);
            machineCount.RowClickCommand.Execute(Row(machineCount.Items, "11"));
            var target = await Shown<EditStringConfigurationRowViewModel>(host, 2000);
            target.Value = "300";
            target.SaveCommand.Execute();
            await Eventually(() => Row(machineCount.Items, "11").DisplayValue == "300");
            machineCount.NextCommand.Execute();

            var end = await Shown<ConfigurationGuidePageChoiceViewModel>(host, 2000);
            end.SelectSensorChoice.Execute(end.Choices.Single(x => x.Name == Text("CfgPressure")));
            await Eventually(() => host.Presenter.Top != end);
            var pressureInput = await Shown<ConfigurationGuidePageChoiceViewModel>(host, 2000);
            pressureInput.SelectSensorChoice.Execute(pressureInput.Choices.Single(x => x.Name == Text("CfgSensor")));
            var sensor = await Shown<ConfigurationGuidePageListViewModel>(host, 2000);
            Assert.NotNull(Row(sensor.Items, "17"));
            sensor.NextCommand.Execute();

            var lowLevel = await Shown<ConfigurationGuidePageChoiceViewModel>(host, 2000);
            // A paddle needs input 4, which the machine count takes.
            Assert.False(lowLevel.Choices.Single(x => x.Name == Text("CfgPaddle")).Enabled);
            Assert.Equal(StringRes.Input4MachineCount, lowLevel.ErrorDescription);
            lowLevel.SelectSensorChoice.Execute(lowLevel.Choices.Single(x => x.Name == Text("CfgSwitch")));
            var lowLevelSwitch = await Shown<ConfigurationGuidePageListViewModel>(host, 2000);
            Assert.NotNull(Row(lowLevelSwitch.Items, "LLW"));
            lowLevelSwitch.NextCommand.Execute();

            var complete = await Shown<CompleteConfigurationGuideViewModel>(host, 2000);
            complete.ConfigurationName = "";
            await complete.DoneCommand.ExecuteAsync();
            Assert.Equal(StringRes.FieldRequired, complete.ConfigurationNameError);
            complete.ConfigurationName = "Guided";
            complete.DoneCommand.Execute();
            await Eventually(() => list.Configurations.Any(x => x.Name == "Guided"));
            var guided = list.Configurations.Single(x => x.Name == "Guided");
            Assert.Equal(Text("CfgPressure"), guided.EndType);
            Assert.Equal(Text("CfgMachineCount"), guided.StartType);
            Assert.Equal(new[] { "0", "300", "1", "1", "2", "5", "5" }, new[] { "14", "11", "21", "0301", "08", "0302", "LLS" }.Select(x => StoredValue(guided.Id, x)));

            // Back from each page, down to leaving the guide.
            host.Dialogs.ActionSheetAnswers.Enqueue(StringRes.BasicSetup);
            list.AddClickCommand.Execute();
            start = await Shown<ConfigurationGuidePageChoiceViewModel>(host, 2000);
            var guide = host.Presenter.Stack.OfType<ConfigurationGuideViewModel>().Last();
            start.SelectSensorChoice.Execute(start.Choices[1]);
            await Shown<ConfigurationGuidePageListViewModel>(host, 2000);
            guide.LeftButtonCommand.Execute();
            await Eventually(() => host.Presenter.Top == start);
            guide.LeftButtonCommand.Execute();
            await Eventually(() => !host.Presenter.Stack.Contains(guide));
            Assert.Single(list.Configurations);

            // Skip on the first page opens advanced setup over what the guide holds.
            host.Dialogs.ActionSheetAnswers.Enqueue(StringRes.BasicSetup);
            list.AddClickCommand.Execute();
            start = await Shown<ConfigurationGuidePageChoiceViewModel>(host, 2000);
            start.SkipCommand.Execute();
            var edit = await Shown<EditConfigurationViewModel>(host, 2000);
            Assert.True(edit.IsEditMode);
            edit.PageTitle = "Skipped first";
            edit.SaveOrEditCommand.Execute();
            await Eventually(() => list.Configurations.Any(x => x.Name == "Skipped first"));

            // Skip later keeps the choices made so far.
            host.Dialogs.ActionSheetAnswers.Enqueue(StringRes.BasicSetup);
            list.AddClickCommand.Execute();
            start = await Shown<ConfigurationGuidePageChoiceViewModel>(host, 2000);
            start.SelectSensorChoice.Execute(start.Choices[0]);
            machineCount = await Shown<ConfigurationGuidePageListViewModel>(host, 2000);
            machineCount.SkipCommand.Execute();
            edit = await Shown<EditConfigurationViewModel>(host, 2000);
            Assert.Equal(Text("CfgMachineCount"), Row(edit.Items, "14").DisplayValue);
            edit.PageTitle = "Skipped later";
            edit.SaveOrEditCommand.Execute();
            await Eventually(() => list.Configurations.Any(x => x.Name == "Skipped later"));
            Assert.Equal("0", StoredValue(list.Configurations.Single(x => x.Name == "Skipped later").Id, "14"));
            Assert.Equal(3, Resolve<IConfigurationDbService>().ListConfigurations().Count);
        }

        [Fact]
        public async Task C5_C7_advanced_setup_edits_every_row_type_and_saves_a_new_configuration()
        {
            var host = await TestHost.StartOnMyDevices();
            var lowWarning = Store("Low warning", ("05", "1"), ("09", "0"));
            var list = await OpenConfigurations(host);

            // A warning level of 1 leaves no room for an alarm level below it.
            list.Configurations.Single(x => x.Name == "Low warning").EditCommand.Execute();
            var edit = await Shown<EditConfigurationViewModel>(host, 2000);
            var useAlarmLevel = (ConfigurationRowSwitchItemViewModel)Row(edit.Items, "UseAlarmLevel");
            Assert.False(useAlarmLevel.On);
            useAlarmLevel.On = true;
            await Eventually(() => !useAlarmLevel.On);
            Assert.Null(Row(edit.Items, "09"));
            host.Dialogs.ConfirmAnswers.Enqueue(true);
            edit.LeftButtonCommand.Execute();
            await Shown<ConfigurationListViewModel>(host, 2000);
            Assert.Equal("0", StoredValue(lowWarning, "09"));

            host.Dialogs.ActionSheetAnswers.Enqueue(StringRes.AdvancedSetup);
            list.AddClickCommand.Execute();
            edit = await Shown<EditConfigurationViewModel>(host, 2000);
            Assert.True(edit.IsEditMode);

            // List
            edit.RowClickCommand.Execute(Row(edit.Items, "14"));
            var listEditor = await Shown<EditListConfigurationRowViewModel>(host, 2000);
            Assert.Equal(new[] { Text("CfgMachineCount"), Text("CfgTimer") }, listEditor.Items.Select(x => x.Name));
            Assert.True(listEditor.Items[1].Selected);
            listEditor.SelectCommand.Execute(listEditor.Items[0]);
            await Shown<EditConfigurationViewModel>(host, 2000);
            await Eventually(() => Row(edit.Items, "11") != null);
            Assert.Null(Row(edit.Items, "13"));

            // Number with a large range: the text editor
            edit.RowClickCommand.Execute(Row(edit.Items, "11"));
            var stringEditor = await Shown<EditStringConfigurationRowViewModel>(host, 2000);
            Assert.Equal(1, stringEditor.Min);
            Assert.Equal(9999, stringEditor.Max);
            stringEditor.Value = "0";
            Assert.False(stringEditor.IsValid);
            Assert.Equal(StringRes.NotInCorrectRange, stringEditor.NumberValidationText);
            stringEditor.SaveCommand.Execute();
            Assert.Same(stringEditor, host.Presenter.Top);
            stringEditor.Value = "250.5";
            Assert.False(stringEditor.IsValid);
            stringEditor.SaveCommand.Execute();
            Assert.Same(stringEditor, host.Presenter.Top);
            stringEditor.Value = "250";
            stringEditor.SaveCommand.Execute();
            await Shown<EditConfigurationViewModel>(host, 2000);
            await Eventually(() => Row(edit.Items, "11").DisplayValue == "250");

            // String number, under the choices that reveal it
            edit.RowClickCommand.Execute(Row(edit.Items, "21"));
            await PickFromList(host, Text("CfgPressure"));
            await Eventually(() => Row(edit.Items, "PressureInputType") != null);
            edit.RowClickCommand.Execute(Row(edit.Items, "PressureInputType"));
            await PickFromList(host, Text("CfgSensor"));
            await Eventually(() => Row(edit.Items, "17") != null);
            edit.RowClickCommand.Execute(Row(edit.Items, "17"));
            stringEditor = await Shown<EditStringConfigurationRowViewModel>(host, 2000);
            Assert.Equal(2, stringEditor.NumbersAfterComma);
            stringEditor.Value = "12.5";
            stringEditor.SaveCommand.Execute();
            await Shown<EditConfigurationViewModel>(host, 2000);
            await Eventually(() => Row(edit.Items, "17").DisplayValue == "12.5");

            // Time
            edit.RowClickCommand.Execute(Row(edit.Items, "31"));
            var timeEditor = await Shown<EditTimeConfigurationRowViewModel>(host, 2000);
            Assert.Equal(TimeSpan.FromHours(1), timeEditor.Items.Time);
            timeEditor.Items.Hours = 2;
            timeEditor.Items.Minutes = 30;
            timeEditor.SaveCommand.Execute();
            await Shown<EditConfigurationViewModel>(host, 2000);
            await Eventually(() => Row(edit.Items, "31").DisplayValue == "02:30:00");

            // Number with a small range; its minimum follows the alarm level it must stay above
            edit.RowClickCommand.Execute(Row(edit.Items, "05"));
            var numberEditor = await Shown<EditNumberConfigurationRowViewModel>(host, 2000);
            Assert.Equal(11, numberEditor.Min);
            Assert.Equal(100, numberEditor.Max);
            numberEditor.Value = 40;
            numberEditor.SaveCommand.Execute();
            await Shown<EditConfigurationViewModel>(host, 2000);
            await Eventually(() => Row(edit.Items, "05").DisplayValue == "40");

            // Switch
            useAlarmLevel = (ConfigurationRowSwitchItemViewModel)Row(edit.Items, "UseAlarmLevel");
            useAlarmLevel.On = false;
            await Eventually(() => Row(edit.Items, "09") == null);
            useAlarmLevel.On = true;
            await Eventually(() => Row(edit.Items, "09") != null);
            Assert.Equal("10", Row(edit.Items, "09").DisplayValue);

            // Next screen, saved
            edit.RowClickCommand.Execute(Row(edit.Items, "AdvancedSettings"));
            var advanced = await Shown<EditAdvancedConfigurationViewModel>(host, 2000);
            Assert.Equal(Text("CfgAdvancedSettings"), advanced.PageTitle);
            advanced.RowClickCommand.Execute(Row(advanced.Items, "06"));
            numberEditor = await Shown<EditNumberConfigurationRowViewModel>(host, 2000);
            // The warning count stays below the alarm count (5).
            Assert.Equal(4, numberEditor.Max);
            numberEditor.Value = 2;
            numberEditor.SaveCommand.Execute();
            await Shown<EditAdvancedConfigurationViewModel>(host, 2000);
            await Eventually(() => Row(advanced.Items, "06").DisplayValue == "2");
            advanced.SaveCommand.Execute();
            await Shown<EditConfigurationViewModel>(host, 2000);

            // Next screen, backed out of: its changes stay
            edit.RowClickCommand.Execute(Row(edit.Items, "AdvancedSettings"));
            advanced = await Shown<EditAdvancedConfigurationViewModel>(host, 2000);
            Assert.Equal("2", Row(advanced.Items, "06").DisplayValue);
            ((ConfigurationRowSwitchItemViewModel)Row(advanced.Items, "UseAlarmCountThreshold")).On = false;
            await Eventually(() => Row(advanced.Items, "30") == null);
            advanced.LeftButtonCommand.Execute();
            await Shown<EditConfigurationViewModel>(host, 2000);

            edit.PageTitle = "Machine line";
            edit.SaveOrEditCommand.Execute();
            await Shown<ConfigurationListViewModel>(host, 2000);
            await Eventually(() => list.Configurations.Any(x => x.Name == "Machine line"));
            Assert.Equal(new[] { "Low warning", "Machine line" }, list.Configurations.Select(x => x.Name));
            var created = list.Configurations.Single(x => x.Name == "Machine line").Id;
            Assert.Equal(new[] { "0", "250", "150", "1", "1", "12.5", "40", "10", "2", "0" }, new[] { "14", "11", "31", "21", "0301", "17", "05", "09", "06", "30" }.Select(x => StoredValue(created, x)));
        }

        [Fact]
        public async Task C8_a_stored_configuration_is_picked_for_a_device()
        {
            var host = await TestHost.StartOnMyDevices();
            var own = Store("Own");
            var pumps = Store("Pumps", ("21", "0"));
            StoreDevice("D1E2F3", own);
            var manager = Resolve<IConfigurationManager>();

            var parameter = new EditDeviceConfigurationParameter(manager.GetConfigurationByDeviceId("D1E2F3"), FirmwareVersion.FromString("1.03.004"), false) { FriendlyName = "Pump D1E2F3" };
            var closed = Resolve<IMvxNavigationService>().Navigate<EditDeviceConfigurationViewModel, EditDeviceConfigurationParameter, EditConfigurationResult>(parameter);
            var edit = await Shown<EditDeviceConfigurationViewModel>(host, 2000);
            Assert.Equal("Own", edit.ConfigurationName);
            edit.SaveOrEditCommand.Execute();

            edit.SelectConfigurationCommand.Execute();
            var pick = await Shown<SelectableConfigurationListViewModel>(host, 2000);
            Assert.Equal(new[] { "Own", "Pumps" }, pick.Configurations.Select(x => x.Name));
            pick.Configurations.Single(x => x.Name == "Pumps").ViewCommand.Execute();
            await Shown<EditDeviceConfigurationViewModel>(host, 2000);
            await Eventually(() => edit.ConfigurationName == "Pumps");
            Assert.Equal(Text("CfgPumpCycles"), Row(edit.Items, "21").DisplayValue);
            Assert.Equal("Pump D1E2F3", edit.PageTitle);

            edit.SaveOrEditCommand.Execute();
            var result = await closed;
            Assert.Equal(EditConfigurationResult.CrudAction.CreateOrUpdate, result.Action);
            Assert.Equal(pumps, result.Configuration.ConfigurationId);
            Assert.Equal("Pumps", result.Configuration.ConfigurationName);
            Assert.Equal("0", result.Configuration.Fields.Single(x => x.Id == "21").CommandValue);
            Assert.Equal("Pump D1E2F3", result.DeviceFriendlyName);
        }

        [Fact]
        public async Task A_new_configuration_opened_without_a_parameter_closes_on_back()
        {
            var host = await TestHost.StartOnMyDevices();
            var list = await OpenConfigurations(host);
            var navigation = Resolve<IMvxNavigationService>();

            var closed = navigation.Navigate<EditConfigurationViewModel, EditConfigurationParameter, EditConfigurationResult>(null);
            var edit = await Shown<EditConfigurationViewModel>(host, 2000);
            Assert.True(await edit.OnBackPressed());
            Assert.Null(await closed);
            Assert.Same(list, host.Presenter.Top);

            // After a change, back asks first and closes once the loss is confirmed.
            closed = navigation.Navigate<EditConfigurationViewModel, EditConfigurationParameter, EditConfigurationResult>(null);
            edit = await Shown<EditConfigurationViewModel>(host, 2000);
            edit.RowClickCommand.Execute(Row(edit.Items, "14"));
            await PickFromList(host, Text("CfgMachineCount"));
            await Eventually(() => Row(edit.Items, "11") != null);
            host.Dialogs.ConfirmAnswers.Enqueue(true);
            Assert.True(await edit.OnBackPressed());
            Assert.Null(await closed);
            Assert.Same(list, host.Presenter.Top);
        }

        [Fact]
        public async Task The_connected_device_row_is_told_when_the_device_names_arrive()
        {
            await TestHost.StartOnMyDevices();
            var used = Store("Used");
            StoreDevice("C0FFEE", used);
            var edit = Mvx.IoCProvider.IoCConstruct<EditConfigurationViewModel>();
            edit.Prepare(new EditConfigurationParameter(Resolve<IConfigurationManager>().GetConfiguration(used), false));

            await Assert.PropertyChangedAsync(edit, nameof(edit.ShowConnectedDevice), edit.Initialize);
            Assert.True(edit.ShowConnectedDevice);
        }

        [Fact]
        public async Task A_row_a_change_brings_in_is_checked_against_the_device_firmware()
        {
            var host = await TestHost.StartOnMyDevices();
            var current = Store("Current sensor", ("21", "1"), ("0301", "2"));
            var parameter = new EditDeviceConfigurationParameter(Resolve<IConfigurationManager>().GetConfiguration(current), FirmwareVersion.FromString("1.03.000"), true);
            _ = Resolve<IMvxNavigationService>().Navigate<EditDeviceConfigurationViewModel, EditDeviceConfigurationParameter, EditConfigurationResult>(parameter);
            var edit = await Shown<EditDeviceConfigurationViewModel>(host, 2000);
            Assert.Equal(StringRes.IsNotSupported, Row(edit.Items, "0301").ConfigurationMismatchValue);

            // The 4-20 mA sensor needs 1.03.004; its row comes back when pressure is chosen again.
            edit.RowClickCommand.Execute(Row(edit.Items, "21"));
            await PickFromList(host, Text("CfgTimer"));
            await Eventually(() => Row(edit.Items, "0301") == null);
            edit.RowClickCommand.Execute(Row(edit.Items, "21"));
            await PickFromList(host, Text("CfgPressure"));
            await Eventually(() => Row(edit.Items, "0301") != null);
            Assert.Equal(StringRes.IsNotSupported, Row(edit.Items, "0301").ConfigurationMismatchValue);
        }

        [Fact]
        public async Task A_switch_row_written_from_the_configuration_tells_its_switch()
        {
            await TestHost.StartOnMyDevices();
            var row = new ConfigurationRowSwitchItemViewModel();

            Assert.PropertyChanged(row, nameof(row.On), () => row.WriteValue(true));
            Assert.True(row.On);
        }

        [Theory]
        [InlineData(0, 30 * 60, true, 45, 30 * 60)]   // minutes over the maximum
        [InlineData(0, 30, false, 45, 30)]            // seconds over the maximum
        [InlineData(30, 59 * 60, false, 10, 30)]      // seconds under the minimum
        public void The_picked_time_follows_the_clamped_pickers(int minSeconds, int maxSeconds, bool minutes, int value, int expectedSeconds)
        {
            var pickers = new TimeUnitList(TimeSpan.FromSeconds(minSeconds), TimeSpan.FromSeconds(maxSeconds));
            pickers.Add(TimeUnits.Min);
            pickers.Add(TimeUnits.Sec);

            if (minutes)
            {
                pickers.Minutes = value;
            }
            else
            {
                pickers.Seconds = value;
            }

            Assert.Equal(TimeSpan.FromSeconds(expectedSeconds), pickers.Time);
            Assert.Equal(new TimeSpan(0, pickers.Minutes, pickers.Seconds), pickers.Time);
        }

        static DeviceConfigurationModel Values(params (string Id, string Value)[] values) =>
            new DeviceConfigurationModel(values.Select(x => new ConfigurationFieldModel { Id = x.Id, CommandValue = x.Value }).ToList());

        [Theory]
        [InlineData(DependencyType.Less, "30", "20", 1f, 20f, "19")]        // the other field is the max, not reached: max - 1
        [InlineData(DependencyType.LessOrEqual, "30", "20", 1f, 20f, "19")]
        [InlineData(DependencyType.Less, "15", "20", 1f, 20f, "15")]        // in range: kept
        [InlineData(DependencyType.Less, "30", "0", 1f, 100f, "30")]        // the other field at 0 leaves the row's own max
        [InlineData(DependencyType.More, "5", "10", 10f, 100f, "11")]       // the other field is the min, not reached: min + 1
        [InlineData(DependencyType.MoreOrEqual, "5", "10", 10f, 100f, "11")]
        [InlineData(DependencyType.None, "5", "10", 1f, 100f, "5")]
        public void Dependent_numbers_take_a_bound_from_the_other_field_and_are_pulled_inside_it(DependencyType type, string value, string other, float min, float max, string corrected)
        {
            var configuration = Values(("other", other));
            var field = new ConfigurationFieldModel { Id = "this", Type = TemplateFieldType.Number, CommandValue = value };
            var row = new ConfigurationRowNumberItemViewModel { Min = 1, Max = 100, DependencyType = type, Dependency = "other", Field = field };

            Assert.Equal(min, FieldDependencyResolver.GetMinValue(configuration, row));
            Assert.Equal(max, FieldDependencyResolver.GetMaxValue(configuration, row));
            Assert.Equal(type != DependencyType.None, FieldDependencyResolver.UpdateCurrentValueAccordingToMinMax(configuration, row));
            Assert.Equal(corrected, field.CommandValue);
        }

        [Theory]
        [InlineData("UseAlarmLevel", "05", "1", false)]
        [InlineData("UseAlarmLevel", "05", "2", true)]
        [InlineData("UseWarningLevel", "09", "100", false)]
        [InlineData("UseWarningCountThreshold", "30", "1", false)]
        [InlineData("UseAlarmCountThreshold", "06", "99", false)]
        [InlineData("MachineCountUseTimeout", "06", "99", true)]
        public void A_switch_stays_closed_when_the_other_field_leaves_no_room(string switchId, string otherId, string otherValue, bool canOpen)
        {
            var configuration = Values(("05", "20"), ("09", "10"), ("06", "3"), ("30", "5"));
            configuration.Fields.Single(x => x.Id == otherId).CommandValue = otherValue;

            Assert.Equal(canOpen, FieldDependencyResolver.CheckIfSwitchCanOpened(configuration, new ConfigurationRowSwitchItemViewModel { Id = switchId }));
        }

        [Theory]
        [InlineData("LowLevel", "0", "2", "Paddle", nameof(StringRes.Input4MachineCount))]
        [InlineData("14", "1", "4", "0", nameof(StringRes.Input4PaddleLowLevel))]
        [InlineData("LowLevel", "1", "2", null, null)]
        public void Machine_count_and_a_paddle_low_level_rule_each_other_out(string fieldId, string start, string lowLevelInput, string disabled, string error)
        {
            var configuration = Values(("14", start), ("08", lowLevelInput), ("0302", "1"));
            var field = new ConfigurationFieldModel
            {
                Id = fieldId,
                PossibleValues = (fieldId == "14" ? new[] { "0", "1" } : new[] { "Paddle", "Switch", "Sensor" })
                    .Select(x => new ConfigurationTemplateModel { CommandValue = x, DisplayValue = x }).ToList()
            };

            var values = FieldDependencyResolver.ResolvePossibleValues(configuration, field);

            Assert.Equal(field.PossibleValues.Select(x => x.CommandValue), values.Select(x => x.CommandValue));
            Assert.Equal(disabled == null ? new string[0] : new[] { disabled }, values.Where(x => !x.Enabled).Select(x => x.CommandValue));
            Assert.Equal(error == null ? new string[0] : new[] { Text(error) }, values.Select(x => x.ErrorDescription).Where(x => !string.IsNullOrEmpty(x)));
        }

        [Theory]
        [InlineData("Line 1_a-b", null)]
        [InlineData("Ligne été", null)]
        [InlineData("   ", nameof(StringRes.FieldRequired))]
        [InlineData("Line #1", nameof(StringRes.AlphaOrNumberRequired))]
        [InlineData("abcdefghijabcdefghijabcdefghijab", null)]
        [InlineData("abcdefghijabcdefghijabcdefghijabc", nameof(StringRes.ShouldBeLess))]
        public void Configuration_names_are_required_letters_digits_and_at_most_32_characters(string name, string error)
        {
            var expected = error == null ? null : string.Format(Text(error), 32);
            Assert.Equal(expected, NameValidator.ValidateConfigurationName(name));
        }
    }
}
