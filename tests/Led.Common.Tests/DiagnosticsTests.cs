using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Led.Common.ControllerProcess;
using Led.Common.Converters;
using Led.Common.Enums;
using Led.Common.Helper;
using Led.Common.Interfaces;
using Led.Common.Model.Diagnostics;
using Led.Common.Resources;
using Led.Common.ViewModels.DeviceDetails;
using Led.Common.ViewModels.Devices;
using Led.Common.ViewModels.Logs;
using MvvmCross;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using Stubs;
using Xamarin.Essentials;
using Xunit;
using static Led.Common.Tests.TestHost;

namespace Led.Common.Tests
{
    /// <summary>
    /// Diagnostics of a remembered controller, opened as the user does: My devices, the online
    /// device, its Diagnostics action.
    /// </summary>
    public class DiagnosticsTests : HostTests
    {
        readonly SimulatedController _controller = new SimulatedController(1);

        static IDiagnosticsDbService Db => Mvx.IoCProvider.Resolve<IDiagnosticsDbService>();

        string Address => AddressOf(_controller);

        /// <summary>
        /// Remembers the controller (with the stored PIN given) in a new data folder, sets the
        /// measurement system, starts the app, opens the device and its diagnostics with both tabs.
        /// </summary>
        async Task<DiagnosticsViewModel> OpenDiagnostics(string storedPin = "1234", MeasurementSystem units = MeasurementSystem.US)
        {
            var device = Remembered(_controller);
            device.PinCode = storedPin;
            var dataFolder = await StartOnTermsOfUse(device);
            var settings = Mvx.IoCProvider.Resolve<ICommonDbService>().GetSettings();
            settings.MeasurementSystem = units;
            settings.TermsOfUseShown = true;
            Mvx.IoCProvider.Resolve<ICommonDbService>().SaveSettings(settings);

            _host = await TestHost.StartOnMyDevices(dataFolder);
            var myDevices = Assert.IsType<MyDevicesViewModel>(_host.Presenter.Top);
            InRange(_controller);
            // Online, and the status refresh after the scan has let it go.
            await Until(() => myDevices.OnlineDevices.Devices.Count == 1 && _controller.Received.Contains("RS1") && !Bluetooth.Adapter.ConnectedDevices.Any());
            _ = myDevices.OnlineDevices.KnownDeviceClickCommand.ExecuteAsync(myDevices.OnlineDevices.Devices.Single());
            var details = await Shown<DeviceDetailsViewModel>();
            await details.DeviceActionClickCommand.ExecuteAsync(details.DeviceActions.Single(x => x.Type == DeviceDetailsActionType.Diagnostics));
            var diagnostics = Assert.IsType<DiagnosticsViewModel>(_host.Presenter.Top);
            await diagnostics.ShowInitialViewModels();
            return diagnostics;
        }

        /// <summary>The commands the controller got from the given point on, status polling left out.</summary>
        List<string> ReceivedSince(int from) => _controller.Received.Skip(from).Where(x => !x.StartsWith("RS")).ToList();

        /// <summary>The entry the controller logs at the given time; its clock is set right again.</summary>
        void LogAt(DateTime time, int eventId, int type, string value = "")
        {
            _controller.Clock = time;
            _controller.Log(eventId, type, value);
            _controller.ClockOffset = TimeSpan.Zero;
        }

        static float Hours(uint seconds) => (float)Math.Round((decimal)(seconds / 3600f), 1);

        [Fact]
        public async Task Reading_metrics_shows_and_saves_counters_histograms_in_the_unit_setting_and_latest_events_and_a_lost_link_alerts()
        {
            LogAt(new DateTime(2024, 3, 5, 13, 45, 0), 2, 1);
            var diagnostics = await OpenDiagnostics();
            var metrics = (MetricsViewModel)diagnostics.Tabs[0];
            Assert.False(diagnostics.ShareCommand.CanExecute());
            var from = _controller.Received.Count;

            await diagnostics.UpdateCommand.ExecuteAsync();

            Assert.Equal(new[] { "RMC", "RMC", "RMH", "RMH", "RMH", "RMH", "RLL", "RLL" }, ReceivedSince(from));
            // Temperatures in °F, as the settings say: -20 °C is -4 °F.
            var temperature = metrics.Bars[0];
            Assert.Equal(new[] { "<-4", "32", "68", "104", "140", "176", ">176" }, temperature.XLabels);
            Assert.Equal(_controller.UserHistograms[0].Select(Hours), temperature.SeriesList[0].Values);
            Assert.Equal(_controller.FactoryHistograms[0].Select(Hours), temperature.SeriesList[1].Values);
            Assert.Equal(_controller.FactoryHistograms[1].Select(Hours), metrics.Bars[1].SeriesList[1].Values);
            var rows = metrics.MetricCounts.OfType<MetricCounterViewModel>().ToDictionary(x => x.Title);
            Assert.Equal(("41", "10"), (rows[StringRes.MetricCounter11 + ", °F"].UserValue, rows[StringRes.MetricCounter11 + ", °F"].FactoryValue));
            Assert.Equal(("340", "5200"), (rows[StringRes.MetricCounter1].UserValue, rows[StringRes.MetricCounter1].FactoryValue));
            Assert.Equal(("24:00:00", "23.5"), (rows[StringRes.MetricCounter10].UserValue, rows[StringRes.MetricCounter21].UserValue));
            var latest = metrics.MetricCounts.OfType<MetricLatestEventViewModel>().ToList();
            Assert.Equal(new DateTime(2024, 3, 5, 13, 45, 0), latest[0].UserValue);
            Assert.Equal(StringRes.Unknown, latest[1].UserValueString);

            Assert.Equal(22, Db.GetMetricCounters(Address).Count);
            Assert.Equal(5200, Db.GetMetricCounters(Address).Single(x => x.MetricId == 1).FactoryValue);
            Assert.Equal(13, Db.GetMetricHistogram(Address).Count);
            Assert.Equal(new DateTime(2024, 3, 5, 13, 45, 0), Db.GetLatestEvents(Address).Single(x => x.Type == LatestLogEntryEvent.ConfigurationChanges).LogDate);
            var saved = Mvx.IoCProvider.Resolve<IDeviceDbService>().GetDevice(Address).MetricLastUpdate;
            Assert.True(saved > DateTimeOffset.UtcNow.AddMinutes(-1));
            Assert.True(diagnostics.ShareCommand.CanExecute());

            // The link drops at the last histogram and comes back: its alert, and the stored read stays.
            var histogram = _controller.Handlers["RMH"];
            _controller.Handlers["RMH"] = payload =>
            {
                if (payload[0] == 1 && payload[1] == 1)
                {
                    Bluetooth.Adapter.RemoveDevice(_controller);
                    Task.Delay(200).ContinueWith(_ => Bluetooth.Adapter.AddDevice(_controller));
                }
                return histogram(payload);
            };
            _controller.UserMetrics[1] = 341;
            await diagnostics.UpdateCommand.ExecuteAsync();
            Assert.Contains(StringRes.DeviceConnectionLost, _host.Dialogs.Alerts);
            Assert.Equal(340, Db.GetMetricCounters(Address).Single(x => x.MetricId == 1).UserValue);
            Assert.Equal(saved, Mvx.IoCProvider.Resolve<IDeviceDbService>().GetDevice(Address).MetricLastUpdate);
        }

        [Fact]
        public async Task A_histogram_opens_in_detail_with_user_and_factory_hours_and_switches_to_the_other()
        {
            var diagnostics = await OpenDiagnostics(units: MeasurementSystem.Metric);
            var metrics = (MetricsViewModel)diagnostics.Tabs[0];
            await diagnostics.UpdateCommand.ExecuteAsync();

            await metrics.ShowDetailsCommand.ExecuteAsync(nameof(HistogramType.Temperature));

            var details = Assert.IsType<HistogramDetailsViewModel>(_host.Presenter.Top);
            Assert.Equal($"{StringRes.Temperature}, {StringRes.HoursShort}", details.PageTitle);
            Assert.Equal(new[] { "<-20", "0", "20", "40", "60", "80", ">80" }, details.Bar.XLabels);
            Assert.Equal((StringRes.User, StringRes.Factory), (details.Bar.SeriesList[0].SeriesName, details.Bar.SeriesList[1].SeriesName));
            Assert.Equal(_controller.UserHistograms[0].Select(Hours), details.Bar.SeriesList[0].Values);
            Assert.Equal(_controller.FactoryHistograms[0].Select(Hours), details.Bar.SeriesList[1].Values);

            details.ChangeHistogramCommand.Execute(details.HistogramItems.Single(x => x.HistogramType == HistogramType.PumpOnAmperage));

            Assert.Equal($"{StringRes.PumpCurrent}, {StringRes.HoursShort}", details.PageTitle);
            Assert.Equal(new[] { false, true }, details.HistogramItems.Select(x => x.Selected));
            Assert.Equal(new[] { "<1", "1", "3", "5", "7", ">9" }, details.Bar.XLabels);
            Assert.Equal(_controller.UserHistograms[1].Select(Hours), details.Bar.SeriesList[0].Values);
            Assert.Equal(_controller.FactoryHistograms[1].Select(Hours), details.Bar.SeriesList[1].Values);
        }

        [Fact]
        public async Task Resetting_the_lubrication_count_asks_the_pin_again_when_the_stored_one_is_refused_and_resetting_all_clears_the_user_metrics()
        {
            var diagnostics = await OpenDiagnostics(storedPin: "9999");
            var metrics = (MetricsViewModel)diagnostics.Tabs[0];
            await diagnostics.UpdateCommand.ExecuteAsync();
            var from = _controller.Received.Count;

            _host.Dialogs.ActionSheetAnswers.Enqueue(StringRes.ResetLubricationCountMetric);
            diagnostics.ClearCommand.Execute();
            await Until(() => _host.Presenter.Top is EnterPinViewModel);
            var enterPin = (EnterPinViewModel)_host.Presenter.Top;
            enterPin.PinCode = _controller.Pin;
            await ((MvvmCross.Commands.IMvxAsyncCommand)enterPin.ConfirmPinCommand).ExecuteAsync();

            await Until(() => ReceivedSince(from).Count(x => x == "RLL") == 2 && !metrics.IsLoading);
            Assert.Equal(new[] { "CCL", "R26", "STA", "CAN", "CCL", "RMC" }, ReceivedSince(from).Take(6));
            Assert.Equal(_controller.Pin, Mvx.IoCProvider.Resolve<IDeviceDbService>().GetDevice(Address).PinCode);
            var counters = Db.GetMetricCounters(Address).ToDictionary(x => x.MetricId);
            Assert.Equal((0f, 5200f), (counters[1].UserValue, counters[1].FactoryValue));
            Assert.Equal(6, counters[2].UserValue);

            _host.Dialogs.ActionSheetAnswers.Enqueue(StringRes.ResetAllMetrics);
            _host.Dialogs.ConfirmAnswers.Enqueue(true);
            diagnostics.ClearCommand.Execute();

            // With the PIN just entered: not asked again.
            await Until(() => Db.GetLatestEvents(Address).Single(x => x.Type == LatestLogEntryEvent.MetricsReset).LogDate.Year > 1);
            Assert.Equal((1, 1), (ReceivedSince(from).Count(x => x == "CVM"), ReceivedSince(from).Count(x => x == "STA")));
            Assert.All(Db.GetMetricCounters(Address), x => Assert.Equal(0, x.UserValue));
            Assert.All(Db.GetMetricHistogram(Address), x => Assert.Equal(0u, x.UserValue));
            Assert.Equal(5200, Db.GetMetricCounters(Address).Single(x => x.MetricId == 1).FactoryValue);
            Assert.DoesNotContain(StringRes.ClearMetricsFailed, _host.Dialogs.Alerts);
        }

        [Fact]
        public async Task The_event_log_downloads_in_blocks_only_what_is_not_stored_and_a_cancel_keeps_what_came()
        {
            for (var i = 0; i < 12; i++)
            {
                LogAt(DateTime.Now.AddHours(i - 24), 4, 0, "LowLevel");
            }
            var diagnostics = await OpenDiagnostics();
            diagnostics.ItemIndex = 1;
            var events = (EventLogsViewModel)diagnostics.Tabs[1];
            var progress = new List<int>();
            var cancel = true;
            events.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(EventLogsViewModel.Progress))
                {
                    progress.Add(events.Progress);
                    if (cancel)
                    {
                        cancel = false;
                        _host.Dialogs.ConfirmAnswers.Enqueue(true);
                        events.CancelCommand.Execute();
                    }
                }
            };
            var from = _controller.Received.Count;

            // Cancelled after the newest block: its five entries are kept, with no alert.
            await diagnostics.UpdateCommand.ExecuteAsync();
            Assert.Equal(new[] { "RLI", "RLE" }, ReceivedSince(from).Take(2));
            Assert.Equal(new[] { 41 }, progress);
            Assert.Equal(new uint[] { 11, 10, 9, 8, 7 }, Db.GetAllEvents(Address).Select(x => x.AbsoluteIndex));
            Assert.Equal((7, 11), Db.GetEventIndexes(Address).Select(x => (x.StartIndex, x.EndIndex)).Single());
            Assert.Equal(5, events.Events.Count);
            Assert.Empty(_host.Dialogs.Alerts);

            // The rest, once the late frames of the cancelled read are in: 6 down to 2, then 1 and 0.
            await Task.Delay(100);
            progress.Clear();
            from = _controller.Received.Count;
            await diagnostics.UpdateCommand.ExecuteAsync();
            Assert.Equal(new[] { "RLI", "RLE", "RLE" }, ReceivedSince(from));
            Assert.Equal(new[] { 71, 100 }, progress);
            Assert.Equal(Enumerable.Range(0, 12).Reverse().Select(x => (uint)x), Db.GetAllEvents(Address).Select(x => x.AbsoluteIndex));
            Assert.Equal((0, 11), Db.GetEventIndexes(Address).Select(x => (x.StartIndex, x.EndIndex)).Single());

            // Two new entries: only they are read.
            _controller.Log(5, 1, "LowLevel");
            _controller.Log(4, 0, "PressureTimeOut");
            from = _controller.Received.Count;
            await diagnostics.UpdateCommand.ExecuteAsync();
            Assert.Equal(new[] { "RLI", "RLE" }, ReceivedSince(from));
            Assert.Equal(14, Db.GetAllEvents(Address).Count);
            Assert.Equal(13, events.Events.Count);
            Assert.Equal(13, events.Events.First().AbsoluteIndex);
            Assert.Empty(_host.Dialogs.Alerts);
        }

        [Fact]
        public async Task Events_filter_by_type_and_dates_and_removing_a_chip_widens_the_list()
        {
            var today = DateTime.UtcNow.Date;
            LogAt(today.AddDays(-40).AddHours(9), 4, 0, "LowLevel");
            LogAt(today.AddDays(-90).AddHours(9), 1, 1);
            LogAt(today.AddDays(-5).AddHours(9), 4, 0, "PressureTimeOut");
            LogAt(today.AddDays(-2).AddHours(9), 7, 1);
            var diagnostics = await OpenDiagnostics();
            diagnostics.ItemIndex = 1;
            var events = (EventLogsViewModel)diagnostics.Tabs[1];
            await diagnostics.UpdateCommand.ExecuteAsync();

            // At first: the errors of the last month.
            Assert.Equal(new long[] { 2 }, events.Events.Select(x => x.AbsoluteIndex));
            Assert.Equal(2, events.SelectedFilters.Count);

            var filtering = diagnostics.FilterCommand.ExecuteAsync();
            await Until(() => _host.Presenter.Top is EventFilterViewModel);
            var filter = (EventFilterViewModel)_host.Presenter.Top;
            await filter.ItemClickCommand.ExecuteAsync(filter.Items[1].Filters.Cast<EventFilterItemViewModel>().Single(x => x.Type == DiagnosticsEventType.Event));
            ((DateRangeItemViewModel)filter.Items[0].Filters[0]).SelectedDateTime = today.AddDays(-60);
            filter.SaveCommand.Execute();
            await filtering;
            Assert.Equal(new long[] { 3, 2, 0 }, events.Events.Select(x => x.AbsoluteIndex));
            Assert.Equal(3, events.SelectedFilters.Count);

            await events.RemoveFilterCommand.ExecuteAsync(events.SelectedFilters.OfType<EventFilterItemViewModel>().Single(x => x.Type == DiagnosticsEventType.Error));
            Assert.Equal(new long[] { 3 }, events.Events.Select(x => x.AbsoluteIndex));

            await events.RemoveFilterCommand.ExecuteAsync(events.SelectedFilters.OfType<DateRangeFilterItemViewModel>().Single());
            Assert.Equal(new long[] { 3, 1 }, events.Events.Select(x => x.AbsoluteIndex));
            Assert.Equal(DiagnosticsEventType.Event, Assert.IsType<EventFilterItemViewModel>(Assert.Single(events.SelectedFilters)).Type);
        }

        [Fact]
        public async Task Clearing_stored_events_leaves_the_controller_log_and_the_next_update_reads_it_all_again()
        {
            LogAt(DateTime.Now.AddHours(-2), 4, 0, "LowLevel");
            LogAt(DateTime.Now.AddHours(-1), 5, 1, "LowLevel");
            var diagnostics = await OpenDiagnostics();
            var clearEnabled = new List<bool>();
            diagnostics.ClearCommand.CanExecuteChanged += (sender, e) => clearEnabled.Add(diagnostics.ClearCommand.CanExecute());
            diagnostics.ItemIndex = 1;
            var events = (EventLogsViewModel)diagnostics.Tabs[1];
            await diagnostics.UpdateCommand.ExecuteAsync();
            Assert.True(diagnostics.ClearCommand.CanExecute());
            // Told at the change to the tab with no events yet, and as the update starts and ends.
            Assert.Equal(new[] { false, false, true }, clearEnabled);

            _host.Dialogs.ConfirmAnswers.Enqueue(true);
            diagnostics.ClearCommand.Execute();

            await Until(() => !Db.AreAnyEventsExist(Address));
            Assert.Empty(Db.GetEventIndexes(Address));
            Assert.Equal(StringRes.PleaseUpdateDeviceEvents, events.NoEventsMessage);
            Assert.Empty(events.SelectedFilters);
            Assert.False(diagnostics.ShareCommand.CanExecute());
            Assert.Equal(2, _controller.EventLog.Count);
            Assert.DoesNotContain("RSL", _controller.Received);

            var from = _controller.Received.Count;
            await diagnostics.UpdateCommand.ExecuteAsync();
            Assert.Equal(new[] { "RLI", "RLE" }, ReceivedSince(from));
            Assert.Equal(2, Db.GetAllEvents(Address).Count);
        }

        [Fact]
        public async Task Metrics_and_events_export_as_csv_in_the_cache_folder_through_the_share_call()
        {
            var alarm = new DateTime(2024, 3, 5, 13, 45, 0);
            LogAt(alarm, 4, 0, "PressureTimeOut");
            LogAt(alarm.AddMinutes(15), 6, 1, "15");
            var diagnostics = await OpenDiagnostics(units: MeasurementSystem.Metric);
            await diagnostics.UpdateCommand.ExecuteAsync();
            // Counters as an older list of them was stored: one of them the current list no longer has.
            Db.SaveMetricCounters(Address, Db.GetMetricCounters(Address).Append(new DeviceMetricCounterModel { MetricId = 99, UserValue = 7 }).ToList());
            var shared = Share.Requests.Count;

            diagnostics.ShareCommand.Execute();

            await Until(() => Share.Requests.Count > shared);
            var file = Share.Requests.Last().File.FullPath;
            Assert.StartsWith(Path.Combine(FileSystem.CacheDirectory, "Metrics_Pump 1_d02eab102011_"), file);
            var lines = File.ReadAllLines(file);
            Assert.Contains($"{StringRes.MetricCounter1},340,5200", lines);
            Assert.Contains($"\"{StringRes.MetricCounter11}, C\",5.0,-12.0", lines);
            Assert.Contains($"{StringRes.MetricCounter10},24:00:00,250:00:00", lines);
            Assert.Contains($"\"{StringRes.Temperature} 20C {StringRes.To} 40C, {StringRes.HoursShort}\",5.0,75.0", lines);
            Assert.Contains($"\"{StringRes.PumpCurrent} <1.0A, {StringRes.HoursShort}\",20.0,200.0", lines);

            diagnostics.ItemIndex = 1;
            await diagnostics.UpdateCommand.ExecuteAsync();
            shared = Share.Requests.Count;
            diagnostics.ShareCommand.Execute();

            await Until(() => Share.Requests.Count > shared);
            file = Share.Requests.Last().File.FullPath;
            Assert.StartsWith(Path.Combine(FileSystem.CacheDirectory, "Events_Pump 1_d02eab102011_"), file);
            Assert.Equal(new[]
            {
                $"{StringRes.Index},{StringRes.Time},{StringRes.LogName},{StringRes.LogValue},{StringRes.Type}",
                $"1,{alarm.AddMinutes(15).ConvertToLocalString()},{Text("EventLog6")},15,{StringRes.Event}",
                $"0,{alarm.ConvertToLocalString()},{Text("EventLog4")},{Text("EventValuePressureTimeOut")},{StringRes.Error}"
            }, File.ReadAllLines(file));
        }

        [Fact]
        public async Task After_the_process_ended_the_screen_and_its_tabs_restored_from_their_state_read_the_controller()
        {
            LogAt(DateTime.Now.AddHours(-1), 4, 0, "LowLevel");
            var diagnostics = await OpenDiagnostics();
            var saved = new IMvxViewModel[] { diagnostics, diagnostics.Tabs[0], diagnostics.Tabs[1] }.Select(x =>
            {
                var bundle = new MvxBundle();
                x.SaveState(bundle);
                return bundle;
            }).ToList();
            var from = _controller.Received.Count;

            // Started again, the platform makes the screen and its tabs from their state, without
            // Prepare, and shows them.
            _host = await TestHost.StartOnMyDevices(StubSettings.DataDirectory);
            var myDevices = Assert.IsType<MyDevicesViewModel>(_host.Presenter.Top);
            await Until(() => myDevices.OnlineDevices.Devices.Count == 1 && _controller.Received.Skip(from).Contains("RS1") && !Bluetooth.Adapter.ConnectedDevices.Any());
            var navigation = Mvx.IoCProvider.Resolve<IMvxNavigationService>();
            diagnostics = (DiagnosticsViewModel)Mvx.IoCProvider.IoCConstruct(typeof(DiagnosticsViewModel));
            diagnostics.ReloadState(saved[0]);
            await navigation.Navigate(diagnostics);
            for (var i = 0; i < 2; i++)
            {
                diagnostics.Tabs[i].ReloadState(saved[i + 1]);
                await navigation.Navigate(diagnostics.Tabs[i]);
            }

            await diagnostics.UpdateCommand.ExecuteAsync();
            diagnostics.ItemIndex = 1;
            await diagnostics.UpdateCommand.ExecuteAsync();

            Assert.Equal(22, Db.GetMetricCounters(Address).Count);
            // 22 counters and 13 histogram rows.
            Assert.Equal(35, ((MetricsViewModel)diagnostics.Tabs[0]).MetricCounts.OfType<MetricCounterViewModel>().Count());
            Assert.Single(((EventLogsViewModel)diagnostics.Tabs[1]).Events);
            Assert.Empty(_host.Dialogs.Alerts);
        }

        [Theory]
        [InlineData(9, "", "0-9")]
        [InlineData(9, "2-4", "0-1,5-9")]
        [InlineData(11, "7-11,0-3,4-6", "")]
        [InlineData(20, "8-10,0-3,9-12", "4-7,13-20")]
        [InlineData(13, "0-11", "12-13")]
        public void Stored_index_ranges_join_and_leave_the_missing_ones_to_read(int highestIndex, string stored, string missing)
        {
            static List<Model.Diagnostics.Range> Ranges(string text) => text.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Split('-')).Select(x => new Model.Diagnostics.Range(int.Parse(x[0]), int.Parse(x[1]))).ToList();

            var result = IndexRangeHelper.Invert(highestIndex, IndexRangeHelper.Join(Ranges(stored)));

            Assert.Equal(Ranges(missing).Select(x => (x.StartIndex, x.EndIndex)), result.Select(x => (x.StartIndex, x.EndIndex)));
        }

        [Theory]
        [InlineData("6;1;05-03-2024 13:45:00;15", 6, "15")]
        [InlineData("9;1;05-03-2024 13:45:00;a;b", 9, "a;b")]
        [InlineData("1;1;05-03-2024 13:45:00", 1, "")]
        [InlineData("1;1;31-02-2024 13:45:00;", null, null)]
        public void An_event_log_frame_gives_its_index_and_event(string text, int? eventId, string value)
        {
            // OK+, length, checksum (not checked), index 300 LE, the text, NUL.
            var frame = Encoding.ASCII.GetBytes("OK+").Concat(new byte[] { 0, 0, 0, 0x2C, 0x01, 0, 0 })
                .Concat(Encoding.ASCII.GetBytes(text + "\0")).ToArray();

            var data = CommandParser.ParseEvents(CommandParser.ParseResponse(frame).Response, out var index);
            var item = DiagnosticsConstants.GetEventByResponse(index, data);

            Assert.Equal(eventId, item?.EventId);
            if (item != null)
            {
                Assert.Equal((300u, value), (item.AbsoluteIndex, item.LogValue));
            }
        }
    }
}
