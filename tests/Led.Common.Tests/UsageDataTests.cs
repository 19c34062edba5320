using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Led.Common.Helper;
using Led.Common.Interfaces;
using Led.Common.Model.Ble;
using Led.Common.Model.Manager;
using Led.Common.ViewModels;
using Led.Common.ViewModels.DeviceDetails;
using Led.Common.ViewModels.Devices;
using Led.Common.ViewModels.EditConfiguration;
using Led.Common.ViewModels.Logs;
using Led.Example;
using MvvmCross;
using MvvmCross.Navigation;
using Newtonsoft.Json.Linq;
using Stubs;
using Xunit;
using static Led.Common.Tests.TestHost;

namespace Led.Common.Tests
{
    /// <summary>The usage-data receiver started and the app pointed at it, for one test.</summary>
    sealed class UsageServer : IDisposable
    {
        public const string Key = "test-usage-key";

        public UsageDataReceiver Receiver { get; } = new UsageDataReceiver();

        public UsageServer()
        {
            Receiver.Start();
            Environment.SetEnvironmentVariable("LED_USAGE_DATA_URL", Receiver.Url);
            Environment.SetEnvironmentVariable("LED_USAGE_DATA_KEY", Key);
        }

        public void Dispose()
        {
            Receiver.Stop();
            Environment.SetEnvironmentVariable("LED_USAGE_DATA_URL", null);
            Environment.SetEnvironmentVariable("LED_USAGE_DATA_KEY", null);
        }
    }

    /// <summary>The usage data: its counters, their report at start and the history posted.</summary>
    public class UsageDataTests : HostTests
    {
        static IDataUsageDbService Db => Mvx.IoCProvider.Resolve<IDataUsageDbService>();

        [Fact]
        public async Task At_start_the_counters_go_to_analytics_are_cleared_the_kept_history_is_sent_and_the_launch_counted()
        {
            using (var server = new UsageServer())
            {
                var dataFolder = TestHost.NewDataFolder();
                await TestHost.StartOnMyDevices(dataFolder);
                Assert.Equal(1, Db.GetUsageData().AppLaunchCount);
                Db.MetricsRefreshCount(2);
                Db.AddUsageDataHistory(new UsageDataHistoryModel { Id = "a1b2c3d4e5f6", Events = new Dictionary<string, EventNetModel>() });

                AnalyticsService.Events.Clear();
                await TestHost.StartOnMyDevices(dataFolder);
                await Until(() => Db.GetUsageData().AppLaunchCount == 1 && Db.GetUsageDataHistory().Count == 0);

                var sent = Assert.Single(AnalyticsService.Events);
                Assert.Equal("UsageData", sent.Category);
                Assert.Equal("2", sent.Parameters["MetricsRefreshCount"]);
                Assert.Equal("1", sent.Parameters["AppLaunchCount"]);
                Assert.Equal("0", sent.Parameters["KnownControllersCount"]);
                Assert.Equal(new UserDeviceInfoService().DeviceId, sent.Parameters["DeviceId"]);
                Assert.Equal(0, Db.GetUsageData().MetricsRefreshCount);
                Assert.Equal("a1b2c3d4e5f6", (string)JObject.Parse(Assert.Single(server.Receiver.Posts).Body)["uid"]);
            }
        }

        [Fact]
        public void Counters_become_parameters_while_locale_OS_version_and_device_id_are_unset()
        {
            var parameters = new UsageDataModel { AppLaunchCount = 1 }.ToDictionary();
            Assert.Equal("1", parameters["AppLaunchCount"]);
            Assert.Null(parameters["Locale"]);
        }

        [Fact]
        public async Task History_is_posted_with_the_key_and_what_fails_is_kept_until_SendAll()
        {
            using (var server = new UsageServer())
            {
                await TestHost.StartOnMyDevices();
                var service = Mvx.IoCProvider.Resolve<IUsageDataRemoteService>();
                var configuration = Mvx.IoCProvider.Resolve<IConfigurationManager>().GetDefaultDeviceConfiguration();
                UsageDataHistoryModel Report(string name, Dictionary<int, MetricNetModel> metrics = null, Dictionary<string, EventNetModel> events = null, Dictionary<string, string> configs = null)
                    => new UsageDataHistoryModel { Id = "a1b2c3d4e5f6", DeviceName = name, Firmware = "1.03.004", MobileDeviceId = "phone", Metrics = metrics, Events = events, Configs = configs };
                var metric = new Dictionary<int, MetricNetModel> { [1] = new MetricNetModel { UserValue = "5", FactoryValue = "7" } };
                var events = new Dictionary<string, EventNetModel> { ["14"] = new EventNetModel { Id = 4, EventParam = "x", EventTimeStamp = "05-03-2024 13:45:00" } };
                var configs = UsageDataHistoryHelper.Convert(configuration, FirmwareVersion.FromString("1.03.004"));

                Assert.True(await service.SendOrSave(Report("sent", metrics: metric)));
                var post = Assert.Single(server.Receiver.Posts);
                Assert.Equal(UsageServer.Key, post.Headers["x-api-key"]);
                var json = JObject.Parse(post.Body);
                Assert.Equal("a1b2c3d4e5f6", (string)json["uid"]);
                Assert.Equal("5", (string)json["metrics"]["1"]["user"]);
                Assert.Equal("7", (string)json["metrics"]["1"]["factory"]);
                Assert.Empty(Db.GetUsageDataHistory());

                server.Receiver.Stop();
                Assert.False(await service.SendOrSave(Report("old metrics", metrics: metric)));
                Assert.False(await service.SendOrSave(Report("new metrics", metrics: metric)));
                Assert.False(await service.SendOrSave(Report("events 1", events: events)));
                Assert.False(await service.SendOrSave(Report("events 2", events: events)));
                Assert.False(await service.SendOrSave(Report("configs", configs: configs)));
                Assert.Equal(new[] { "configs", "events 1", "events 2", "new metrics" }, Db.GetUsageDataHistory().Values.Select(x => x.DeviceName).OrderBy(x => x));

                server.Receiver.Start();
                await service.SendAll();
                Assert.Empty(Db.GetUsageDataHistory());
                var names = server.Receiver.Posts.Skip(1).Select(x => JObject.Parse(x.Body)).ToList();
                Assert.Equal(new[] { "configs", "events 1", "events 2", "new metrics" }, names.Select(x => (string)x["name"]).OrderBy(x => x));
                var sentConfigs = names.Single(x => (string)x["name"] == "configs")["configs"];
                Assert.NotEmpty(configs);
                Assert.Equal(configs.Count, sentConfigs.Count());
                Assert.All(configs.Keys, key => Assert.StartsWith("w", key));
                Assert.Equal("05-03-2024 13:45:00", (string)names.First(x => (string)x["name"] == "events 1")["events"]["14"]["timestamp"]);
            }
        }

        [Fact]
        public async Task Counters_grow_with_connections_time_connected_time_on_screens_and_refreshes()
        {
            var controller = new SimulatedController(1);
            // Known before My devices first appears, past the terms of use of a first start.
            await StartOnTermsOfUse(Remembered(controller));
            var presenter = _host.Presenter;
            InRange(controller);
            ((TermsOfUseViewModel)presenter.Top).ConnectCommand.Execute();
            var myDevices = (MyDevicesViewModel)presenter.Top;
            // Online, and the status refresh that follows each scan has read it and let it go.
            await Until(() => myDevices.OnlineDevices.Devices.Count == 1 && controller.Received.Contains("RS1") && !Bluetooth.Adapter.ConnectedDevices.Any());
            var connections = Db.GetUsageData().ConnectionsToDevicesCount;
            var opening = myDevices.OnlineDevices.KnownDeviceClickCommand.ExecuteAsync(myDevices.OnlineDevices.Devices.Single());
            await Until(() => presenter.Top is DeviceDetailsViewModel);
            var details = (DeviceDetailsViewModel)presenter.Top;
            Assert.Equal(connections + 1, Db.GetUsageData().ConnectionsToDevicesCount);

            await Task.Delay(1050);
            await details.DeviceActionClickCommand.ExecuteAsync(details.DeviceActions.Single(x => x.Type == DeviceDetailsActionType.Diagnostics));
            Assert.True(Db.GetUsageData().DeviceDetailsScreenTimeSpent >= 1);
            var diagnostics = presenter.Stack.OfType<DiagnosticsViewModel>().Single();
            await diagnostics.ShowInitialViewModels();
            await diagnostics.UpdateCommand.ExecuteAsync();
            diagnostics.ItemIndex = 1;
            await diagnostics.UpdateCommand.ExecuteAsync();
            Assert.Equal((1, 1), (Db.GetUsageData().MetricsRefreshCount, Db.GetUsageData().EventLogRefreshCount));
            while (presenter.Top != details)
            {
                await presenter.Close(presenter.Top);
            }

            var editing = details.AdditionalActionClickCommand.ExecuteAsync(details.AdditionalActions.Single(x => x.Type == DeviceDetailsConfigurationActionType.Configuration));
            await Until(() => presenter.Top is EditDeviceConfigurationViewModel);
            await Task.Delay(1050);
            await Mvx.IoCProvider.Resolve<IMvxNavigationService>().Close((EditDeviceConfigurationViewModel)presenter.Top, (EditConfigurationResult)null);
            await editing;
            Assert.True(Db.GetUsageData().ConfigurationScreensTimeSpent >= 1);

            await details.OnBackPressed();
            await opening;
            await Until(() => Db.GetUsageData().BluetoothConnectionTime >= 2);
        }
    }
}
