using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Led.Common.Enums;
using Led.Common.Helper;
using Led.Common.Interfaces;
using Led.Common.Model.Manager;
using Led.Common.Resources;
using Led.Common.ViewModels;
using Led.Common.ViewModels.ChangeLanguage;
using Led.Common.ViewModels.Devices;
using Led.Common.ViewModels.Info;
using Led.Common.ViewModels.Share;
using Led.Example;
using MvvmCross;
using Newtonsoft.Json;
using Xamarin.Essentials;
using Xunit;
using static Led.Common.Tests.TestHost;

namespace Led.Common.Tests
{
    public class SettingsAndShareTests : IDisposable
    {
        public void Dispose()
        {
            StringRes.Culture = null;
            App.AppShareInfo = null;
        }

        [Fact]
        public async Task T1_settings_list_shows_its_rows_and_saves_the_auto_update_toggle()
        {
            var host = await TestHost.StartOnMyDevices();

            var settings = OpenFromMenu<SettingsViewModel>(host, MenuItems.Settings);

            Assert.Equal(StringRes.Settings, settings.PageTitle);
            Assert.Equal(new[] { typeof(SettingsLanguageItemViewModel), typeof(SettingsRadioItemViewModel), typeof(SettingsMeasureItemViewModel), typeof(SettingsShareItemViewModel) },
                settings.Settings.Select(x => x.GetType()));
            Assert.Equal(GalbenixLanguage.English, settings.Settings.OfType<SettingsLanguageItemViewModel>().Single().Language);
            var toggle = settings.Settings.OfType<SettingsRadioItemViewModel>().Single();
            Assert.True(toggle.IsOn);

            toggle.IsOn = false;

            Assert.False(Mvx.IoCProvider.Resolve<ICommonDbService>().GetSettings().AutoUpdateOn);
        }

        [Fact]
        public async Task T2_measurement_system_picked_from_the_sheet_is_saved()
        {
            var host = await TestHost.StartOnMyDevices();
            var settings = OpenFromMenu<SettingsViewModel>(host, MenuItems.Settings);
            var measure = settings.Settings.OfType<SettingsMeasureItemViewModel>().Single();
            Assert.Equal(MeasurementSystem.US, measure.System);

            host.Dialogs.ActionSheetAnswers.Enqueue(StringRes.Metric);
            await settings.SettingsCommand.ExecuteAsync(measure);

            Assert.Equal(StringRes.Metric, measure.DisplayValue);
            Assert.Equal(MeasurementSystem.Metric, Mvx.IoCProvider.Resolve<ICommonDbService>().GetSettings().MeasurementSystem);
        }

        [Fact]
        public async Task T3_language_change_translates_the_menu_and_is_applied_at_the_next_start()
        {
            var dataFolder = TestHost.NewDataFolder();
            var host = await TestHost.StartOnMyDevices(dataFolder);
            var menu = host.Presenter.Stack.OfType<MenuViewModel>().Single();
            var englishTitles = menu.MenuItemList.Select(x => x.Title).ToList();
            var settings = OpenFromMenu<SettingsViewModel>(host, MenuItems.Settings);

            await settings.SettingsCommand.ExecuteAsync(settings.Settings.OfType<SettingsLanguageItemViewModel>().Single());
            var changeLanguage = Assert.IsType<ChangeLanguageViewModel>(host.Presenter.Top);
            Assert.Equal(GalbenixLanguage.English, changeLanguage.Languages.Single(x => x.Selected).Language);
            changeLanguage.ChangeLanguageCommand.Execute(changeLanguage.Languages.Single(x => x.Language == GalbenixLanguage.Spanish));

            Assert.Equal("es", StringRes.Culture.Name);
            Assert.Equal("es", Mvx.IoCProvider.Resolve<ICommonDbService>().GetSettings().CurrentCulture);
            var spanishTitles = menu.MenuItemList.Select(x => x.Title).ToList();
            Assert.Equal(englishTitles.Count, spanishTitles.Count);
            Assert.All(spanishTitles.Zip(englishTitles), pair => Assert.NotEqual(pair.Second, pair.First));
            Assert.Equal(StringRes.ResourceManager.GetString("Settings", new CultureInfo("es")), menu.MenuItemList.Single(x => x.MenuItem == MenuItems.Settings).Title);
            Assert.Equal(StringRes.Settings, LocalizationBinder.GetText("Settings"));

            StringRes.Culture = null;
            var restarted = new HostSetup(dataFolder);
            await restarted.Start();

            Assert.Equal("es", StringRes.Culture.Name);
            Assert.Equal(spanishTitles, restarted.Presenter.Stack.OfType<MenuViewModel>().Single().MenuItemList.Select(x => x.Title));
        }

        [Fact]
        public async Task T4_about_shows_the_version_and_opens_mail_dialer_site_and_privacy()
        {
            var host = await TestHost.StartOnMyDevices();
            var about = OpenFromMenu<AboutViewModel>(host, MenuItems.About);

            Assert.Matches(@"^\d+\.\d+\.\d+\.\d+$", about.VersionText);
            await about.ComposeEmailCommand.ExecuteAsync();
            await about.OpenDialerCommand.ExecuteAsync();
            await about.OpenLinkCommand.ExecuteAsync();
            await about.OpenPrivacyCommand.ExecuteAsync();

            Assert.Equal(new[] { StringRes.HelpEmail }, Email.Messages.Last().To);
            Assert.Equal(StringRes.GalbenixPhone, PhoneDialer.Numbers.Last());
            Assert.Equal(new[] { "http://" + StringRes.GalbenixUrl, StringRes.PrivacyPolicyUrl }, Browser.Uris.Skip(Browser.Uris.Count - 2));
        }

        [Fact]
        public async Task X1_share_writes_the_shareable_devices_and_all_configurations_to_the_file()
        {
            var host = await TestHost.StartOnMyDevices();
            var settings = OpenFromMenu<SettingsViewModel>(host, MenuItems.Settings);
            var sentBefore = ShareFileService.Sent.Count;

            await settings.SettingsCommand.ExecuteAsync(settings.Settings.OfType<SettingsShareItemViewModel>().Single());
            Assert.Equal(new[] { StringRes.NoAnyDevicesConfigurations }, host.Dialogs.Toasts);
            Assert.Equal(sentBefore, ShareFileService.Sent.Count);

            var grease = SaveConfiguration("Grease A");
            var oil = SaveConfiguration("Oil B");
            SaveDevice("AA:00:00:00:00:01", "1.03.004", true, grease);
            SaveDevice("AA:00:00:00:00:02", "1.02.009", true, grease);
            SaveDevice("AA:00:00:00:00:03", "1.04.000", false, oil);
            await settings.SettingsCommand.ExecuteAsync(settings.Settings.OfType<SettingsShareItemViewModel>().Single());

            Assert.Equal(2, host.Dialogs.Alerts.Count);
            Assert.Contains(StringRes.DevicesLess13004Exists, host.Dialogs.Alerts[0]);
            Assert.Contains("AA:00:00:00:00:03", host.Dialogs.Alerts[1]);
            var (title, content) = ShareFileService.Sent.Last();
            Assert.Equal("Configurations.galc", title);
            var shared = JsonConvert.DeserializeObject<ShareAppInfoModel>(content);
            var device = Assert.Single(shared.Devices);
            Assert.Equal(("AA:00:00:00:00:01", "Pump AA:00:00:00:00:01", "1234", "1.03.004", grease.ConfigurationId),
                (device.DeviceAddress, device.Name, device.PinCode, device.FirmwareVersion, device.ConfigurationId));
            Assert.Equal(new[] { "Grease A", "Oil B" }, shared.Configurations.Select(x => x.ConfigurationName));
            Assert.Equal(grease.Fields.Select(x => (x.Id, x.MessageId, x.CommandValue)),
                shared.Configurations[0].Fields.Select(x => (x.Id, x.MessageId, x.CommandValue)));
        }

        [Fact]
        public async Task X2_shared_file_imports_picked_devices_and_configurations_onto_the_dashboard()
        {
            var content = await SharedFile();
            var dataFolder = TestHost.NewDataFolder();
            await TestHost.StartOnMyDevices(dataFolder);

            App.AppShareInfo = JsonConvert.DeserializeObject<ShareAppInfoModel>(content);
            var host = new HostSetup(dataFolder);
            await host.Start();
            var devicesDialog = await Shown<ShareDevicesDialogViewModel>(host, 5000);
            Assert.Equal(new[] { "Pump AA:00:00:00:00:01", "Pump AA:00:00:00:00:02" }, devicesDialog.Items.Select(x => x.Name));
            devicesDialog.SelectItemCommand.Execute(devicesDialog.Items[1]);
            devicesDialog.DoneCommand.Execute();
            var configurationsDialog = await Shown<ShareConfigurationsDialogViewModel>(host, 5000);
            Assert.Equal(new[] { false, true }, configurationsDialog.Items.Select(x => x.CanDeselect));
            configurationsDialog.DoneCommand.Execute();
            var myDevices = await Shown<MyDevicesViewModel>(host, 5000);
            await Until(() => App.AppShareInfo == null, 5000);

            Assert.Equal(new[] { "Grease A", "Oil B" }, Mvx.IoCProvider.Resolve<IConfigurationDbService>().ListConfigurations().Select(x => x.ConfigurationName));
            var device = Assert.Single(Mvx.IoCProvider.Resolve<IDeviceDbService>().GetKnownDevices());
            Assert.Equal(("AA:00:00:00:00:01", "1234", Guid.Empty, true, "Grease A"),
                (device.DeviceAddress, device.PinCode, device.BleId, device.DeviceAddressUpdated, device.Configuration.ConfigurationName));
            Assert.Equal(new[] { "AA:00:00:00:00:01" }, myDevices.OfflineDevices.Devices.Select(x => x.DeviceAddress));
        }

        [Theory]
        [InlineData("Rewrite", new[] { "Grease A" }, true)]
        [InlineData("MakeCopy", new[] { "Grease A", "Grease A_Copy1" }, true)]
        [InlineData("No", new[] { "Grease A" }, false)]
        public async Task Import_name_clash_rewrites_copies_or_skips(string answer, string[] names, bool deviceImported)
        {
            var content = await SharedFile();
            var shared = JsonConvert.DeserializeObject<ShareAppInfoModel>(content);
            shared.Configurations.RemoveAll(x => x.ConfigurationName != "Grease A");
            var dataFolder = TestHost.NewDataFolder();
            await TestHost.StartOnMyDevices(dataFolder);
            var existing = SaveConfiguration("Grease A", "4");

            App.AppShareInfo = shared;
            var host = new HostSetup(dataFolder);
            host.Dialogs.ActionSheetAnswers.Enqueue(StringRes.ResourceManager.GetString(answer, StringRes.Culture));
            await host.Start();
            (await Shown<ShareDevicesDialogViewModel>(host, 5000)).DoneCommand.Execute();
            (await Shown<ShareConfigurationsDialogViewModel>(host, 5000)).DoneCommand.Execute();
            await Until(() => App.AppShareInfo == null, 5000);

            var configurations = Mvx.IoCProvider.Resolve<IConfigurationDbService>().ListConfigurations();
            Assert.Equal(names, configurations.Select(x => x.ConfigurationName));
            var kept = configurations.Single(x => x.ConfigurationId == existing.ConfigurationId);
            Assert.Equal(answer == "Rewrite" ? shared.Configurations[0].Fields.Single(x => x.Id == "08").CommandValue : "4",
                kept.Fields.Single(x => x.Id == "08").CommandValue);
            var devices = Mvx.IoCProvider.Resolve<IDeviceDbService>().GetKnownDevices();
            Assert.Equal(deviceImported ? new[] { "AA:00:00:00:00:01", "AA:00:00:00:00:02" } : new string[0], devices.Select(x => x.DeviceAddress).OrderBy(x => x));
            Assert.All(devices, x => Assert.Equal(names.Last(), x.Configuration.ConfigurationName));
        }

        /// <summary>The share file of an app with two shareable devices on "Grease A" and the configurations "Grease A" and "Oil B".</summary>
        static async Task<string> SharedFile()
        {
            var host = await TestHost.StartOnMyDevices();
            var grease = SaveConfiguration("Grease A");
            SaveConfiguration("Oil B");
            SaveDevice("AA:00:00:00:00:01", "1.03.004", true, grease);
            SaveDevice("AA:00:00:00:00:02", "1.04.000", true, grease);
            var settings = OpenFromMenu<SettingsViewModel>(host, MenuItems.Settings);
            await settings.SettingsCommand.ExecuteAsync(settings.Settings.OfType<SettingsShareItemViewModel>().Single());
            return ShareFileService.Sent.Last().Content;
        }

        static T OpenFromMenu<T>(HostSetup host, MenuItems item)
        {
            host.Presenter.Stack.OfType<MenuViewModel>().Single().ShowMenuItemCommand.Execute(item);
            return Assert.IsType<T>(host.Presenter.Top);
        }

        static ShortcutConfigurationModel SaveConfiguration(string name, string lowLevelValue = null)
        {
            var manager = Mvx.IoCProvider.Resolve<IConfigurationManager>();
            var configuration = manager.GetDefaultDeviceConfiguration();
            configuration.ConfigurationId = Guid.NewGuid();
            configuration.ConfigurationName = name;
            if (lowLevelValue != null)
            {
                configuration.Fields.Single(x => x.Id == "08").CommandValue = lowLevelValue;
            }
            manager.SaveConfiguration(configuration);
            return Mvx.IoCProvider.Resolve<IConfigurationDbService>().GetConfiguration(configuration.ConfigurationId.ToString());
        }

        static void SaveDevice(string address, string firmware, bool addressUpdated, ShortcutConfigurationModel configuration)
        {
            Mvx.IoCProvider.Resolve<IDeviceDbService>().SaveOrUpdateDevice(new DeviceModel
            {
                BleId = Guid.NewGuid(),
                DeviceAddress = address,
                Name = "Pump " + address,
                PinCode = "1234",
                FirmwareVersion = firmware,
                Configuration = configuration,
                IsRemember = true,
                DeviceAddressUpdated = addressUpdated
            });
        }
    }
}
