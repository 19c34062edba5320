/*
 * Shows a connected device's usage metrics: counters, a temperature histogram, a pump-current
 * histogram and the latest event of each logged type. Prepare or ReloadFromBundle supply the
 * device id and address. Initialize then builds the label and counter-title tables in InitLabels
 * and fills the screen from the local diagnostics database. Update reads everything again over BLE
 * under one shared 20-second token, saves it through the Process methods, and rebuilds the screen
 * with SetViewModel. Clear resets metrics on the device, and Share exports the stored values as a
 * CSV file. Every path after Initialize relies on `_device`, `_metricCounterTitles`,
 * `_temperatureLabels` and `_temperatureUnit` having been set there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Led.Common.Converters;
using Led.Common.Enums;
using Led.Common.Helper;
using Led.Common.Interfaces;
using Led.Common.Messages;
using Led.Common.Model.Ble;
using Led.Common.Model.Diagnostics;
using Led.Common.Model.Manager;
using Led.Common.Resources;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using Xamarin.Essentials;

namespace Led.Common.ViewModels.Logs
{
    /// <summary>
    /// Pairs values by position in several places: counter values with `_metricCounterTitles`, and
    /// histogram rows with the label arrays. Reordering or resizing one of these lists therefore
    /// changes which title each value is shown under.
    /// </summary>
    public class MetricsViewModel : BaseViewModel<DiagnosticsTabEventLogsParameter>, IDiagnosticsViewModel
    {
        private Led.Common.Interfaces.IDeviceService _deviceService;
        private Led.Common.Interfaces.IBleDeviceInfoService _bleInfoService;
        private Led.Common.Interfaces.IDiagnosticsDbService _diagnosticsDbService;
        private Acr.UserDialogs.IUserDialogs _userDialogs;
        private Led.Common.Interfaces.IDeviceDbService _deviceDbService;
        private Led.Common.Interfaces.ICommonDbService _settingDbService;
        private Led.Common.Helper.IBleHelper _bleHelper;
        private List<Led.Common.ViewModels.Logs.BarViewModel> _bars;

        private Guid _deviceId;
        private string _deviceAddress;
        /// <summary>
        /// Non-null only while Update is reading. OnBackPressed uses it to cancel that read, and
        /// Update's finally block resets it to null.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Set by InitLabels from the measurement-system setting. SetViewModel and Share read it to
        /// decide whether stored Celsius temperatures are converted before they are shown.
        /// </summary>
        private Led.Common.Enums.TemperatureUnit _temperatureUnit;
        /// <summary>
        /// Holds one label per temperature histogram bin, from lowest to highest. Bin n
        /// (HistogramId n) uses entry n-1. InitLabels rebuilds it.
        /// </summary>
        private List<Led.Common.ViewModels.Logs.HistogramLabel> _temperatureLabels = new List<Led.Common.ViewModels.Logs.HistogramLabel>();

        /// <summary>
        /// Six pump-current bins in ascending order. The short names become chart axis labels, and
        /// entry i is matched to HistogramId i+1 in SetViewModel and Share.
        /// </summary>
        private Led.Common.ViewModels.Logs.HistogramLabel[] _pumpCurrentLabels = new Led.Common.ViewModels.Logs.HistogramLabel[]
        {
            new Led.Common.ViewModels.Logs.HistogramLabel(Led.Common.Resources.StringRes.PumpCurrent + " <1.0A", "<1"),
            new Led.Common.ViewModels.Logs.HistogramLabel(Led.Common.Resources.StringRes.PumpCurrent + " 1.0A " + Led.Common.Resources.StringRes.To + " 3.0A", "1"),
            new Led.Common.ViewModels.Logs.HistogramLabel(Led.Common.Resources.StringRes.PumpCurrent + " 3.0A " + Led.Common.Resources.StringRes.To + " 5.0A", "3"),
            new Led.Common.ViewModels.Logs.HistogramLabel(Led.Common.Resources.StringRes.PumpCurrent + " 5.0A " + Led.Common.Resources.StringRes.To + " 7.0A", "5"),
            new Led.Common.ViewModels.Logs.HistogramLabel(Led.Common.Resources.StringRes.PumpCurrent + " 7.0A " + Led.Common.Resources.StringRes.To + " 9.0A", "7"),
            new Led.Common.ViewModels.Logs.HistogramLabel(Led.Common.Resources.StringRes.PumpCurrent + " >9.0A", ">9"),

        };


        /// <summary>
        /// Ids in the order they are requested from the device. Update sends them,
        /// ProcessMetricCounters pairs the returned values with them by index, and SetViewModel
        /// takes titles and formatting from the same index.
        /// </summary>
        private List<MetricModel> _metricCounterTitles;
        /// <summary>
        /// Set as a whole list by SetViewModel, so the chart view is notified once per rebuild
        /// rather than once per bar.
        /// </summary>
        public List<BarViewModel> Bars
        {
            get { return _bars; }
            set { SetProperty(ref _bars, value); }
        }
        /// <summary>
        /// The rows of the metrics list in this order: latest events, a header, counters, then one
        /// row per histogram bin.
        /// </summary>
        private List<BaseMetricCounterViewModel> _metricCounts;
        private DeviceModel _device;
        public List<BaseMetricCounterViewModel> MetricCounts { get => _metricCounts; set => SetProperty(ref _metricCounts, value); }


        /// <summary>
        /// Taken from the stored device record on Initialize and set to the local clock after a
        /// successful Update.
        /// </summary>
        public DateTime LastUpdated { get; private set; }

        public bool IsFiltered => false;

        /// <summary>
        /// Sharing reads from the database, and Share fails when histogram bins are missing there.
        /// Export is therefore tied to MetricsExists.
        /// </summary>
        public bool ShareEnable => MetricsExists;

        private bool _metricsExists;
        public bool MetricsExists { get => _metricsExists; set => SetProperty(ref _metricsExists, value); }
        /// <summary>
        /// Only the device service comes in through the constructor. The other services are
        /// resolved from the MvvmCross container when the view model is created.
        /// </summary>
        public MetricsViewModel(IDeviceService deviceService) : base(Mvx.IoCProvider.Resolve<IMvxNavigationService>())
        {
            _deviceService = deviceService;
            _bleInfoService = Mvx.IoCProvider.Resolve<IBleDeviceInfoService>();
            _diagnosticsDbService = Mvx.IoCProvider.Resolve<IDiagnosticsDbService>();
            _userDialogs = Mvx.IoCProvider.Resolve<IUserDialogs>();
            _deviceDbService = Mvx.IoCProvider.Resolve<IDeviceDbService>();
            _bleHelper = Mvx.IoCProvider.Resolve<IBleHelper>();
            _settingDbService = Mvx.IoCProvider.Resolve<ICommonDbService>();
            _messenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();
        }

        private MvxCommand _updateCommand;
        /// <summary>
        /// Created lazily on first access and reused after that. Running it publishes an
        /// UpdateEventMessage with this view model as the sender.
        /// </summary>
        public IMvxCommand UpdateCommand
        {
            get
            {
                _updateCommand = _updateCommand ?? new MvxCommand(
                    () => _messenger.Publish(new UpdateEventMessage(this)));

                return _updateCommand;
            }
        }

        private IMvxAsyncCommand<string> _showDetailsCommand;
        /// <summary>
        /// The command parameter must be the exact name of a HistogramType member. Enum.Parse is
        /// case-sensitive here and throws ArgumentException for any other string.
        /// </summary>
        public IMvxAsyncCommand<string> ShowDetailsCommand
        {
            get
            {
                _showDetailsCommand = _showDetailsCommand ?? new MvxAsyncCommand<string>(async type =>
                {
                    await NavigationService.Navigate<HistogramDetailsViewModel, HistogramDetailsParameter>(new HistogramDetailsParameter
                    {
                        DeviceId = _deviceId,
                        DeviceAddress = _deviceAddress,
                        HistogramType = (HistogramType)Enum.Parse(typeof(HistogramType), type)
                    });
                });

                return _showDetailsCommand;
            }
        }

        /// <summary>
        /// Stores the id and address that Initialize, Update and the other methods use to find the
        /// device and its stored metrics.
        /// </summary>
        public override void Prepare(DiagnosticsTabEventLogsParameter parameter)
        {
            _deviceId = parameter.DeviceId;
            _deviceAddress = parameter.DeviceAddress;
        }

        private IMvxMessenger _messenger;
        /// <summary>
        /// Shows only what is stored locally and performs no BLE reads. Fresh values come from
        /// Update.
        /// </summary>
        public override async Task Initialize()
        {
            // Must run first, because SetViewModel reads the labels, counter titles and
            // temperature unit that it builds.
            InitLabels();

            // `_device` is kept for later use: Clear takes its PIN, and Update and Share take its
            // name and BLE id.
            _device = _deviceDbService.GetDevice(_deviceAddress);
            LastUpdated = _device.MetricLastUpdate.DateTime.ToLocalTime();
            var metricCounters = _diagnosticsDbService.GetMetricCounters(_deviceAddress);
            var metricHistogram = _diagnosticsDbService.GetMetricHistogram(_deviceAddress);
            var latestLogs = _diagnosticsDbService.GetLatestEvents(_deviceAddress);
            // Metrics count as present only when counters, histogram bins and latest events are
            // all stored. An empty result from any one of them disables sharing.
            MetricsExists = metricHistogram.Any() && metricCounters.Any() && latestLogs.Any();
            SetViewModel(metricCounters, metricHistogram, latestLogs);

        }

        protected override void SaveStateToBundle(IMvxBundle bundle)
        {
            base.SaveStateToBundle(bundle);

            // Prepare is not called again after a restore, so the id and the address are kept.
            bundle.Data[nameof(_deviceId)] = _deviceId.ToString();
            bundle.Data[nameof(_deviceAddress)] = _deviceAddress;
        }

        /// <summary>
        /// Keys are the field names produced by nameof. Renaming either field changes its key, so a
        /// bundle saved under the old name would no longer be found here.
        /// </summary>
        protected override void ReloadFromBundle(IMvxBundle state)
        {
            base.ReloadFromBundle(state);

            // Guid.Parse throws if the stored text is not a valid Guid.
            _deviceId = Guid.Parse(state.Data[nameof(_deviceId)]);
            _deviceAddress = state.Data[nameof(_deviceAddress)];
        }

        /// <summary>
        /// Builds the temperature labels in the unit chosen in settings, plus the counter title
        /// table. Bounds b0..bn-1 give n+1 labels. For example, bounds 0, 40 and 80 give "&lt;0",
        /// "0 to 40" (short "40"), "40 to 80" (short "80") and "&gt;80".
        /// </summary>
        private void InitLabels()
        {
            var settings = _settingDbService.GetSettings();
            var temperatureValues = new List<int>();
            var temperatureShortName = string.Empty;
            // Settings must hold US or Metric. For any other value the list stays empty, the unit
            // name stays empty, and First below throws.
            switch (settings.MeasurementSystem)
            {
                 case Led.Common.Enums.MeasurementSystem.US:
                    // The bucket bounds are kept in Celsius and converted for the US system,
                    // so labels follow the setting while the device data stays unchanged.
                    temperatureValues = Led.Common.Helper.Constants.CelsiusTemperatures.Select(x => Led.Common.Helper.TemperatureConverter.CelciusToFarenheit(x)).ToList();
                   temperatureShortName = Led.Common.Resources.StringRes.Farenheit;
                    _temperatureUnit = Led.Common.Enums.TemperatureUnit.Farenheit;
                    break;
                 case Led.Common.Enums.MeasurementSystem.Metric:
                    temperatureValues = Constants.CelsiusTemperatures;
                    temperatureShortName = Led.Common.Resources.StringRes.Celsius;
                    _temperatureUnit = Led.Common.Enums.TemperatureUnit.Celcius;
                    break;
            }


            // Cleared first so that running this again does not add a second set of labels.
            _temperatureLabels.Clear();
            // The first bucket covers everything below the lowest bound. Its short name carries a
            // "<" prefix.
            _temperatureLabels.Add(new Led.Common.ViewModels.Logs.HistogramLabel($"{Led.Common.Resources.StringRes.Temperature} <{temperatureValues.First()}{temperatureShortName}", $"<{temperatureValues.First()}"));
            // The loop runs over the Celsius list count, which equals the converted list count
            // because the US branch maps it one-to-one.
            for (int i= 1;i < Led.Common.Helper.Constants.CelsiusTemperatures.Count; i++)
            {
            
                // Each middle bucket spans the previous bound to the current one. Its short name
                // is the upper bound alone.
                _temperatureLabels.Add(new Led.Common.ViewModels.Logs.HistogramLabel(
                    $"{Led.Common.Resources.StringRes.Temperature} {temperatureValues[i-1]}{temperatureShortName} {Led.Common.Resources.StringRes.To} {temperatureValues[i]}{temperatureShortName}" ,
                    $"{temperatureValues[i]}"));
            }
            // The last bucket is open above the highest bound.
            _temperatureLabels.Add(new Led.Common.ViewModels.Logs.HistogramLabel($"{Led.Common.Resources.StringRes.Temperature} >{temperatureValues.Last()}{temperatureShortName}", $">{temperatureValues.Last()}"));
            
            // Counters without a Type or with a ConverterType other than int or uint show one
            // decimal place on screen. Time counters are seconds shown as a span. Temperature
            // counters are stored in Celsius, and their unit text follows the setting.
            _metricCounterTitles = new List<MetricModel>()
            {
                new MetricModel(28, Led.Common.Resources.StringRes.MetricCounter28, string.Empty) { ConverterType=typeof(int)},
                new MetricModel(10, Led.Common.Resources.StringRes.MetricCounter10, string.Empty) {  Type = MetricModel.MetricType.Time},
                new MetricModel(1, Led.Common.Resources.StringRes.MetricCounter1, string.Empty) {ConverterType=typeof(int)},
                new MetricModel(4, Led.Common.Resources.StringRes.MetricCounter4, string.Empty),
                new MetricModel(2, Led.Common.Resources.StringRes.MetricCounter2, string.Empty) {ConverterType=typeof(int)},
                new MetricModel(12, Led.Common.Resources.StringRes.MetricCounter12, string.Empty){ConverterType=typeof(int)},
                new MetricModel(3, Led.Common.Resources.StringRes.MetricCounter3, string.Empty){ConverterType=typeof(int)},
                new MetricModel(18, Led.Common.Resources.StringRes.MetricCounter18, string.Empty){ Type = MetricModel.MetricType.Time},
                new MetricModel(13, Led.Common.Resources.StringRes.MetricCounter13, string.Empty){ Type = MetricModel.MetricType.Time},
                new MetricModel(14, Led.Common.Resources.StringRes.MetricCounter14, string.Empty){ConverterType=typeof(int)},
                new MetricModel(7, Led.Common.Resources.StringRes.MetricCounter7, string.Empty){ConverterType=typeof(int)},
                new MetricModel(8, Led.Common.Resources.StringRes.MetricCounter8, string.Empty){ConverterType=typeof(int)},
                new MetricModel(9, Led.Common.Resources.StringRes.MetricCounter9, string.Empty){ConverterType=typeof(int)},
                new MetricModel(23, Led.Common.Resources.StringRes.MetricCounter23, string.Empty){ Type = MetricModel.MetricType.Time},
                new MetricModel(24, Led.Common.Resources.StringRes.MetricCounter24, "%"),
                new MetricModel(25, Led.Common.Resources.StringRes.MetricCounter25, "%"),
                new MetricModel(21, Led.Common.Resources.StringRes.MetricCounter21, string.Empty){ConverterType=typeof(string)},
                new MetricModel(15, Led.Common.Resources.StringRes.MetricCounter15, string.Empty){ConverterType=typeof(string)},
                new MetricModel(6, Led.Common.Resources.StringRes.MetricCounter6, string.Empty){ConverterType=typeof(string)},
            new MetricModel(11, Led.Common.Resources.StringRes.MetricCounter11, temperatureShortName) { Type = MetricModel.MetricType.Temperature ,ConverterType=typeof(int)},
            new MetricModel(16, Led.Common.Resources.StringRes.MetricCounter16, temperatureShortName){ Type = MetricModel.MetricType.Temperature ,ConverterType=typeof(int)},
            new MetricModel(17, Led.Common.Resources.StringRes.MetricCounter17, temperatureShortName){ Type = MetricModel.MetricType.Temperature,ConverterType=typeof(int)}
            };
        }
        /// <summary>
        /// Shows a bottom sheet offering two resets and returns as soon as the sheet is shown. The
        /// chosen action runs later with the PIN stored on `_device`, so Initialize must have run
        /// first.
        /// </summary>
        public async Task Clear()
        {
            ActionSheetConfig actionSheetConfig = new ActionSheetConfig
            {
                Cancel = new ActionSheetOption(Led.Common.Resources.StringRes.Cancel),
                Options = new List<ActionSheetOption>
                {
                    new ActionSheetOption(Led.Common.Resources.StringRes.ResetAllMetrics, async () => await ClearMetrics(_device.PinCode)),
                    new ActionSheetOption(Led.Common.Resources.StringRes.ResetLubricationCountMetric, async () => await ClearMetricLubricationCount(_device.PinCode))
                },
                UseBottomSheet = true
            };

            // Resetting all metrics asks for confirmation inside ClearMetrics. The lubrication
            // count reset runs without a confirmation step.
            _userDialogs.ActionSheet(actionSheetConfig);
        }
        /// <summary>
        /// Cancels a running Update and returns false instead of passing the back press on. When
        /// nothing is loading, or the 20-second timeout has already cancelled the source, it
        /// returns true.
        /// </summary>
        public override Task<bool> OnBackPressed()
        {
            if (this._cancellationTokenSource!= null && !this._cancellationTokenSource.IsCancellationRequested)
            {
                this._cancellationTokenSource.Cancel();
                // Update's using block still disposes the source it created, because that
                // reference was captured when the block began.
                this._cancellationTokenSource = null;
                return Task.FromResult(false);
            }
            else
            {
                return Task.FromResult(true);
            }
         
        }

        /// <summary>
        /// Returns true only when all four histogram reads and both counter reads report OK. In
        /// that case the data is saved, the screen is rebuilt and usage data is sent. Otherwise it
        /// returns false, and exceptions still pass through the finally block.
        /// </summary>
        public async Task<bool> Update()
        {
            try
            {
                Mvx.IoCProvider.Resolve<IDataUsageDbService>().MetricsRefreshCount(1);
                IsLoading = true;
                // One token covers every read below, so the 20 seconds limit the whole sequence
                // rather than each call.
                using (_cancellationTokenSource = new CancellationTokenSource(20000))
                {

                    // Taken before the reads, in the same order as the titles passed to
                    // ReadMetricCounters, so result index i belongs to metricIds[i].
                    var metricIds = _metricCounterTitles.Select(x => x.Id).ToList();
                    var token = _cancellationTokenSource.Token;
                    // The boolean selects the set: false reads the factory values and true reads
                    // the user values, for counters and histograms alike.
                    var factoryMetricCounter = await _bleInfoService.ReadMetricCounters(_deviceService, false, _metricCounterTitles, token);
                    var userMetricCounter = await _bleInfoService.ReadMetricCounters(_deviceService, true, _metricCounterTitles, token);
                    var factoryTemperatureHistogram = await _bleInfoService.ReadMetricHistogram(_deviceService, false, Led.Common.Enums.HistogramType.Temperature, token);
                    var userTemperatureHistogram = await _bleInfoService.ReadMetricHistogram(_deviceService, true, Led.Common.Enums.HistogramType.Temperature, token);
                    var factoryPumpOnAmperageHistogram = await _bleInfoService.ReadMetricHistogram(_deviceService, false, Led.Common.Enums.HistogramType.PumpOnAmperage, token);
                    var userPumpOnAmperageHistogram = await _bleInfoService.ReadMetricHistogram(_deviceService, true, Led.Common.Enums.HistogramType.PumpOnAmperage, token);
                    // Latest-event reads are not checked for status. A response without a Result
                    // is stored as DateTime.MinValue by ProcessLatestLogs.
                    var latestEvents = new List<DeviceResponse<DeviceEventModel>>();

                    // Events are read in the order Enum.GetValues returns. The same list is passed
                    // to ProcessLatestLogs so each response is paired with its type by index.
                    var eventTypes = Enum.GetValues(typeof(Led.Common.Enums.LatestLogEntryEvent)).Cast<Led.Common.Enums.LatestLogEntryEvent>().ToList();
                    foreach (var type in eventTypes)
                    {
                        var latestLog = await _bleInfoService.ReadLatestLogEntry(_deviceService, type, token);
                        latestEvents.Add(latestLog);
                    }

                    if (factoryMetricCounter.Status == Led.Common.Enums.CommandResponseStatus.OK &&
                        userMetricCounter.Status == Led.Common.Enums.CommandResponseStatus.OK &&
                        factoryTemperatureHistogram.Status == Led.Common.Enums.CommandResponseStatus.OK &&
                        userTemperatureHistogram.Status == Led.Common.Enums.CommandResponseStatus.OK &&
                        factoryPumpOnAmperageHistogram.Status == Led.Common.Enums.CommandResponseStatus.OK &&
                        userPumpOnAmperageHistogram.Status == Led.Common.Enums.CommandResponseStatus.OK)
                    {
                        MetricsExists = true;
                        var metricCounter = ProcessMetricCounters(userMetricCounter, factoryMetricCounter, metricIds);
                        var metricHistogram = ProcessMetricHistogram(factoryTemperatureHistogram, userTemperatureHistogram, factoryPumpOnAmperageHistogram, userPumpOnAmperageHistogram);
                        var metricLatestLogs = ProcessLatestLogs(latestEvents, eventTypes);
                        // Must run before the usage-data model is built, because the model
                        // converts the MetricCounts that SetViewModel has just replaced.
                        SetViewModel(metricCounter, metricHistogram, metricLatestLogs);
                        LastUpdated = DateTime.Now;
                        var usageData = Mvx.IoCProvider.Resolve<IUsageDataRemoteService>();
                        // The usage id is the last hyphen-separated group of the BLE id's text.
                        // For example, "a-b-c" gives "c".
                        var model = new UsageDataHistoryModel
                        {
                            Id = _device.BleId.ToString().Split(new string[] { "-" }, StringSplitOptions.None).Last(),
                            DeviceName = _device.Name,
                            Firmware = _device.FirmwareVersion,
                            MobileDeviceId = Mvx.IoCProvider.Resolve<IUserDeviceInfoService>().DeviceId,
                            Metrics = UsageDataHistoryHelper.Convert(MetricCounts)
                        };
                        usageData.SendOrSave(model);
                        return true;
                    }
                    else
                    {
                        // Only the last histogram read's error type decides the alert. An
                        // OperationCancelled there, as after a back press or a timeout, shows
                        // nothing.
                        if (userPumpOnAmperageHistogram.ErrorType != CommandErrorType.OperationCancelled)
                        {
                            switch (userPumpOnAmperageHistogram.ErrorType)
                            {
                                case CommandErrorType.OperationCancelled:
                                    break;
                                case CommandErrorType.ConnectionLost:
                                    _userDialogs.Alert(Led.Common.Resources.StringRes.DeviceConnectionLost, null, Led.Common.Resources.StringRes.OK);
                                    break;
                                default:
                                    _userDialogs.Alert(Led.Common.Resources.StringRes.ReadMetricsFailed, null, Led.Common.Resources.StringRes.OK);
                                    break;
                            }
                        }

                    }
                }
            }
            finally
            {
                IsLoading = false;
                // Clearing the field tells OnBackPressed that no read is running any more.
                _cancellationTokenSource = null;
            }

            return false;

        }

        /// <summary>
        /// Loops over the factory list and indexes the user list and the id list with the same i.
        /// The user list and the id list must each have at least as many entries as the factory
        /// list, or indexing throws. The pairs are saved to the database before being returned.
        /// </summary>
        private List<DeviceMetricCounterModel> ProcessMetricCounters(DeviceResponse<List<float>> userMetricCounter, DeviceResponse<List<float>> factoryMetricCounter, List<byte> metricIds)
        {
            var metricCounters = new List<DeviceMetricCounterModel>();

            for (int i = 0; i < factoryMetricCounter.Result.Count; i++)
            {
                var user = userMetricCounter.Result[i];
                var factory = factoryMetricCounter.Result[i];
                metricCounters.Add(new DeviceMetricCounterModel
                {
                    MetricId = metricIds[i],
                    UserValue = user,
                    FactoryValue = factory
                });
            }

            _diagnosticsDbService.SaveMetricCounters(_deviceAddress, metricCounters);
            return metricCounters;

        }

        /// <summary>
        /// HistogramId is the one-based bin position. For example, the third temperature value is
        /// stored with HistogramType.Temperature and HistogramId 3. The user list for each type
        /// must be at least as long as the factory list.
        /// </summary>
        private List<DeviceHistogramItemModel> ProcessMetricHistogram(DeviceResponse<List<uint>> factoryTemperatureHistogram, DeviceResponse<List<uint>> userTemperatureHistogram, DeviceResponse<List<uint>> factoryPumpOnAmperageHistogram, DeviceResponse<List<uint>> userPumpOnAmperageHistogram)
        {
            var metricHistograms = new List<DeviceHistogramItemModel>();

            for (int i = 0; i < factoryTemperatureHistogram.Result.Count; i++)
            {
                metricHistograms.Add(new DeviceHistogramItemModel
                {
                    HistogramType = Led.Common.Enums.HistogramType.Temperature,
                    UserValue = userTemperatureHistogram.Result[i],
                    FactoryValue = factoryTemperatureHistogram.Result[i],
                    HistogramId = i + 1
                });
            }
            // Pump bins restart at id 1, so a bin is identified only by type and id together.
            for (int i = 0; i < factoryPumpOnAmperageHistogram.Result.Count; i++)
            {
                metricHistograms.Add(new DeviceHistogramItemModel
                {
                    HistogramType = Led.Common.Enums.HistogramType.PumpOnAmperage,
                    UserValue = userPumpOnAmperageHistogram.Result[i],
                    FactoryValue = factoryPumpOnAmperageHistogram.Result[i],
                    HistogramId = i + 1
                });
            }
            _diagnosticsDbService.SaveMetricHistogram(_deviceAddress, metricHistograms);
            return metricHistograms;

        }

        /// <summary>
        /// Pairs response i with types[i]. Both lists therefore have to be built in the same order,
        /// as Update does.
        /// </summary>
        private List<LatestLogEntryModel> ProcessLatestLogs(List<DeviceResponse<DeviceEventModel>> deviceEvents, List<Led.Common.Enums.LatestLogEntryEvent> types)
        {
            var latestLogs = new List<LatestLogEntryModel>();
            for (int i = 0; i < deviceEvents.Count; i++)
            {
                latestLogs.Add(new LatestLogEntryModel
                {
                    LogDate = deviceEvents[i].Result?.DateTime ?? DateTime.MinValue,
                    Type = types[i]
                });
            }

            _diagnosticsDbService.SaveLatestEvents(_deviceAddress, latestLogs);
            return latestLogs;
        }

        /// <summary>
        /// Rebuilds both charts and the list rows from one consistent set of values. Initialize
        /// uses stored values and Update uses freshly read ones.
        /// </summary>
        private void SetViewModel(List<DeviceMetricCounterModel> metricCounters, List<DeviceHistogramItemModel> metricHistogram, List<LatestLogEntryModel> latestLogs)
        {

            // Histogram values are seconds and are shown in hours. For example, 5400 s gives 1.5
            // h. Decimal rounding uses Math.Round's default midpoint-to-even rule, so 900 s (0.25
            // h) becomes 0.2.
            Bars = new List<BarViewModel>
            {
                new BarViewModel
                {
                    BarName= $"{Led.Common.Resources.StringRes.Temperature}, {Led.Common.Resources.StringRes.HoursShort}",
                    XLabels = _temperatureLabels.Select(x=>x.ShortName).ToArray(),
                    SeriesList = new List<SeriaViewModel>()
                    {
                       new SeriaViewModel
                       {
                           // Bins are ordered by HistogramId so that value i lines up with axis
                           // label i.
                           SeriesName = Led.Common.Resources.StringRes.User,
                           Values = metricHistogram.Where(x=>x.HistogramType == HistogramType.Temperature).OrderBy(x=>x.HistogramId).Select(x=>(float)System.Math.Round((decimal)((float)x.UserValue/3600),1)).ToArray()

                       },
                       new SeriaViewModel
                       {
                           SeriesName = Led.Common.Resources.StringRes.Factory,
                           Values = metricHistogram.Where(x=>x.HistogramType == HistogramType.Temperature).OrderBy(x=>x.HistogramId).Select(x=>(float)System.Math.Round((decimal)((float)x.FactoryValue/3600),1)).ToArray()

                       }
                    },
                    AxesTitle = _temperatureUnit.Display()
                },
                new BarViewModel
                {
                    BarName= $"{Led.Common.Resources.StringRes.PumpCurrent}, {Led.Common.Resources.StringRes.HoursShort}",
                    XLabels = _pumpCurrentLabels.Select(x=>x.ShortName).ToArray(),
                    SeriesList = new List<SeriaViewModel>()
                    {
                       new SeriaViewModel
                       {
                           SeriesName = Led.Common.Resources.StringRes.User,
                           Values = metricHistogram.Where(x=>x.HistogramType == HistogramType.PumpOnAmperage).OrderBy(x=>x.HistogramId).Select(x=>(float)System.Math.Round((decimal)((float)x.UserValue/3600),1)).ToArray()

                       },
                       new SeriaViewModel
                       {
                           SeriesName = Led.Common.Resources.StringRes.Factory,
                           Values = metricHistogram.Where(x=>x.HistogramType == HistogramType.PumpOnAmperage).OrderBy(x=>x.HistogramId).Select(x=>(float)System.Math.Round((decimal)((float)x.FactoryValue/3600),1)).ToArray()

                       }
                    },
                    AxesTitle = "A"
                }
            };

            // Latest events come first in the list. Each shows the event type's display name and
            // the logged date.
            var viewModelItems = new List<BaseMetricCounterViewModel>();
            foreach (var latestLog in latestLogs)
            {
                viewModelItems.Add(new MetricLatestEventViewModel
                {
                    Title = latestLog.Type.Display(),
                    UserValue = latestLog.LogDate
                });
            }
            viewModelItems.Add(new MetricHeaderViewModel());
            // Counters are matched to titles only by position. If the counts differ, as with
            // values stored under a different title list, the counter rows are left out entirely.
            if (metricCounters.Count == _metricCounterTitles.Count)
            {
                for (int i = 0; i < metricCounters.Count; i++)
                {
                    string userValue = string.Empty, factoryValue = string.Empty;
                    // The title's Type decides the formatting. Each case must set both userValue
                    // and factoryValue.
                    switch (_metricCounterTitles[i].Type)
                    {
                        case MetricModel.MetricType.Time:
                            userValue = TimeDisplayHelper.ToTimeSpanString(TimeSpan.FromSeconds(metricCounters[i].UserValue));
                            factoryValue = TimeDisplayHelper.ToTimeSpanString(TimeSpan.FromSeconds(metricCounters[i].FactoryValue));
                            break;
                        case MetricModel.MetricType.Temperature:

                            // Converts stored Celsius to Fahrenheit only when the setting asks for
                            // it, and rounds to whole degrees. For example, 21.6 shows as "22".
                            switch (_temperatureUnit)
                            {
                                case Led.Common.Enums.TemperatureUnit.Celcius:
                                    userValue = metricCounters[i].UserValue.ToString("F0");
                                    factoryValue = metricCounters[i].FactoryValue.ToString("F0");
                                    break;
                                case Led.Common.Enums.TemperatureUnit.Farenheit:
                                    userValue = Led.Common.Helper.TemperatureConverter.CelciusToFarenheit(metricCounters[i].UserValue).ToString("F0");
                                    factoryValue = Led.Common.Helper.TemperatureConverter.CelciusToFarenheit(metricCounters[i].FactoryValue).ToString("F0");
                                    break;
                            }
                          break;
                        default:
                            // ConverterType int or uint gives a whole number, such as 12.0 shown
                            // as "12". Anything else, including string or no converter, gives one
                            // decimal, such as "12.0".
                            if (_metricCounterTitles[i].ConverterType==typeof(int) ||
                                _metricCounterTitles[i].ConverterType == typeof(uint))
                            { 
                            userValue = metricCounters[i].UserValue.ToString("F0");
                            factoryValue = metricCounters[i].FactoryValue.ToString("F0");
                            }
                            else
                            {
                                userValue = metricCounters[i].UserValue.ToString("F1");
                                factoryValue = metricCounters[i].FactoryValue.ToString("F1");
                            }
                            break;
                    }



                    // The unit is appended after a comma only when it is non-empty. For example, a
                    // title with unit "%" reads "Title, %".
                    viewModelItems.Add(new MetricCounterViewModel
                    {
                        Title = _metricCounterTitles[i].Title + (string.IsNullOrEmpty(_metricCounterTitles[i].Unit) ? string.Empty : ", ") + _metricCounterTitles[i].Unit,
                        UserValue = userValue ?? "",
                        FactoryValue = factoryValue ?? ""
                    });
                }

            }
            else
            {
                // An empty list means no counters are stored yet, so only a non-empty mismatch is
                // reported.
                if (metricCounters.Count != 0)
                    _userDialogs.Toast(Led.Common.Resources.StringRes.MetricsParametersWereChanged, null);
            }
            // The labels run in temperature-then-pump order, and the bins below are sorted by type
            // and then by id. This only lines up when Temperature sorts before PumpOnAmperage and
            // every temperature bin has exactly one label. Otherwise pump rows take shifted
            // labels, or the index runs past the list end.
            var hLabelPos = 0;
            var hLabels = new List<HistogramLabel>();
            hLabels.AddRange(_temperatureLabels);
            hLabels.AddRange(_pumpCurrentLabels);
            foreach (var histogram in metricHistogram.OrderBy(x => x.HistogramType).ThenBy(x => x.HistogramId))
            {
                // Converts seconds to hours shown with one decimal place. For example, 7200 s
                // gives "2.0".
                var userValue = ((float)histogram.UserValue / 3600).ToString("F1");
                var factoryValue = ((float)histogram.FactoryValue / 3600).ToString("F1");

                var hours = Led.Common.Resources.StringRes.HoursShort;
                viewModelItems.Add(new MetricCounterViewModel
                {
                    Title = hLabels[hLabelPos].Title + ", " + hours,
                    UserValue = userValue ?? "",
                    FactoryValue = factoryValue ?? ""
                });
                hLabelPos++;
            }

            // Assigned last, so the list view sees the complete set of rows at once.
            MetricCounts = viewModelItems;
        }


        /// <summary>
        /// Asks for confirmation, then sends the reset with a 7-second limit. On success it reloads
        /// everything through Update. A wrong PIN prompts for a new one, which is saved and then
        /// retried.
        /// </summary>
        private async Task ClearMetrics(string pinCode)
        {
            var result = await _userDialogs.ConfirmAsync(new Acr.UserDialogs.ConfirmConfig { Message = Led.Common.Resources.StringRes.ResetUserMetricsConfirm });
            if (result)
            {
                try
                {
                    IsLoading = true;
                    DeviceResponse<bool> response = null;
                    // The token source is disposed as soon as the call returns, so the later
                    // Update uses its own token.
                    using (var cancellationTokenSource = new CancellationTokenSource(7000))
                    {
                        response = await _bleInfoService.ClearMetrics(_deviceService, pinCode, cancellationTokenSource.Token);
                    }

                    switch (response.Status)
                    {
                        case Led.Common.Enums.CommandResponseStatus.OK:
                            await Update();
                            break;
                        case Led.Common.Enums.CommandResponseStatus.Error:

                            if (response.ErrorType == Led.Common.Enums.CommandErrorType.InvalidPin)
                            {

                                // An empty result from the prompt ends the retry with a failure
                                // alert. A non-empty PIN is stored both in the database and on
                                // `_device` before the retry.
                                var pin = await _bleHelper.PinSecure(_deviceService, Led.Common.Resources.StringRes.EnterCorrectPin);
                                if (!string.IsNullOrEmpty(pin))
                                {
                                    _deviceDbService.UpdatePin(_deviceAddress, pin);
                                    _device.PinCode = pin;
                                    // The retry calls this method again from the start, so the
                                    // confirmation dialog appears once more for each new PIN.
                                    await ClearMetrics(pin);
                                }
                                else
                                {
                                    _userDialogs.Alert(Led.Common.Resources.StringRes.ClearMetricsFailed, null, Led.Common.Resources.StringRes.OK);
                                    return;
                                }

                            }
                            else
                            {
                                _userDialogs.Alert(Led.Common.Resources.StringRes.ClearMetricsFailed, null, Led.Common.Resources.StringRes.OK);
                                break;

                            }
                            break;
                        default:
                            _userDialogs.Alert(Led.Common.Resources.StringRes.ClearMetricsFailed, null, Led.Common.Resources.StringRes.OK);
                            break;
                    }


                }
                finally
                {
                    IsLoading = false;
                }
            }

        }
        /// <summary>
        /// Works like ClearMetrics with the same 7-second limit, PIN retry and reload, but it asks
        /// for no confirmation, so a retry with a new PIN sends the reset again at once.
        /// </summary>
        private async Task ClearMetricLubricationCount(string pinCode)
        {   
                try
                {
                    IsLoading = true;
                    DeviceResponse<bool> response = null;
                    using (var cancellationTokenSource = new CancellationTokenSource(7000))
                    {
                        response = await _bleInfoService.ClearMetricLubricationCount(_deviceService, pinCode, cancellationTokenSource.Token);
                    }

                    switch (response.Status)
                    {
                        case Led.Common.Enums.CommandResponseStatus.OK:
                            await Update();
                            break;
                        case Led.Common.Enums.CommandResponseStatus.Error:

                            if (response.ErrorType == Led.Common.Enums.CommandErrorType.InvalidPin)
                            {

                                var pin = await _bleHelper.PinSecure(_deviceService, StringRes.EnterCorrectPin);
                                if (!string.IsNullOrEmpty(pin))
                                {
                                    _deviceDbService.UpdatePin(_deviceAddress, pin);
                                    _device.PinCode = pin;
                                    // Each wrong PIN leads to another prompt, until the device
                                    // accepts the PIN or the user gives an empty one.
                                    await ClearMetricLubricationCount(pin);
                                }
                                else
                                {
                                    _userDialogs.Alert(StringRes.ClearMetricsFailed, null, StringRes.OK);
                                    return;
                                }

                            }
                            else
                            {
                                _userDialogs.Alert(StringRes.ClearMetricsFailed, null, StringRes.OK);
                                break;

                            }
                            break;
                        default:
                            _userDialogs.Alert(StringRes.ClearMetricsFailed, null, StringRes.OK);
                            break;
                    }


                }
                finally
                {
                    IsLoading = false;
                }
            

        }

        /// <summary>
        /// Builds the CSV from the database rather than from the screen. Rows come in this order:
        /// latest events, then counters, then each histogram under a title row. The file is written
        /// and closed before it is shared.
        /// </summary>
        public async Task Share()
        {
            // Uses the same last hyphen-separated group of the BLE id as the usage data. For
            // example, "a-b-c" gives "c".
            var id = _device.BleId.ToString().Split(new string[] { "-" }, StringSplitOptions.None).Last();
            // The timestamp uses the local clock. For example, 2:05:09 PM on a given day becomes
            // "yyyyMMdd140509".
            var fileName = $"Metrics_{_device.Name}_{id}_{DateTime.Now.ToString("yyyyMMddHHmmss")}.csv";
            var path = System.IO.Path.Combine(FileSystem.CacheDirectory, fileName);
            // Both writers are disposed at the end of this block, which flushes the file before it
            // is handed to the share sheet.
            using (var writer = new System.IO.StreamWriter(path))
            using (var csv = new CsvHelper.CsvWriter(writer, new CsvHelper.Configuration.Configuration { Delimiter = "," }))
            {
                var metricCounters = _diagnosticsDbService.GetMetricCounters(_deviceAddress);
                var metricHistogram = _diagnosticsDbService.GetMetricHistogram(_deviceAddress);
                var latestLogs = _diagnosticsDbService.GetLatestEvents(_deviceAddress);
                // Event rows fill only the title and user columns. WriteRecord does not end the
                // row, so NextRecord is called after each one.
                foreach (var latestLog in latestLogs)
                {
                    csv.WriteRecord(new CsvMetricCount
                    {
                        Title = latestLog.Type.Display() ?? string.Empty,
                        UserValue = DateTimeToLocalStringHelper.ConvertToLocalString(latestLog.LogDate) ?? string.Empty
                    });
                    csv.NextRecord();
                }

                // Counters stored under an older title list whose id the current list no longer
                // has are left out, as the screen leaves out a list that does not fit.
                csv.WriteRecords(metricCounters.Where(x => _metricCounterTitles.Any(mc => mc.Id == x.MetricId)).Select(x =>
                {
                    // Counters are looked up by id here, unlike SetViewModel, which pairs them by
                    // position. A shorter or reordered stored list is therefore still exported.
                    var metricModel = _metricCounterTitles.First(mc => mc.Id == x.MetricId);

                    string userValue = "";
                    string factoryValue = "";
                    switch (metricModel.Type)
                    {
                        case MetricModel.MetricType.Time:
                            userValue = TimeDisplayHelper.ToTimeSpanString(TimeSpan.FromSeconds(x.UserValue));
                            factoryValue = TimeDisplayHelper.ToTimeSpanString(TimeSpan.FromSeconds(x.FactoryValue));
                            break;
                        case MetricModel.MetricType.Temperature:

                            // Temperatures keep one decimal place in the export, while the screen
                            // rounds them to whole degrees.
                            switch (_temperatureUnit)
                            {
                                case Led.Common.Enums.TemperatureUnit.Celcius:
                                    userValue = x.UserValue.ToString("F1");
                                    factoryValue = x.FactoryValue.ToString("F1");
                                    break;
                                case Led.Common.Enums.TemperatureUnit.Farenheit:
                                    userValue = Led.Common.Helper.TemperatureConverter.CelciusToFarenheit(x.UserValue).ToString("F1");
                                    factoryValue = Led.Common.Helper.TemperatureConverter.CelciusToFarenheit(x.FactoryValue).ToString("F1");
                                    break;
                            }
                            break;
                        default:
                            // Counters other than time and temperature are written with the
                            // default float formatting, without the fixed decimal places used on
                            // screen.
                            userValue = x.UserValue.ToString();
                            factoryValue = x.FactoryValue.ToString();
                            break;
                    }

                    // Degree signs are removed from the unit text, so a unit such as "°X" is
                    // written as "X".
                    return new CsvMetricCount
                    {
                        Title=metricModel.Title + (string.IsNullOrEmpty(metricModel.Unit) ? string.Empty : ", ") + metricModel.Unit.Replace("°",""),
                        UserValue = userValue ?? "",
                        FactoryValue = factoryValue?? ""
                    };
                }));
                // Writes a title row with empty value columns before the temperature bins.
                csv.WriteRecord(new CsvMetricCount { Title = StringRes.Temperature });
                csv.NextRecord();
                for (var i = 0; i < _temperatureLabels.Count; i++)
                {
                    var label = _temperatureLabels[i];
                    // First throws when a bin is missing from the database. For example, with four
                    // labels, stored temperature bins with ids 1 to 4 must all be present.
                    var histogram = metricHistogram.First(x => x.HistogramType == HistogramType.Temperature && x.HistogramId == (i + 1));
                    csv.WriteRecord(new CsvMetricCount
                    {
                        Title = label.Title.Replace("°","") +", "+StringRes.HoursShort,
                        UserValue = string.Format("{0:F1}", (float)histogram.UserValue / 3600),
                        FactoryValue = string.Format("{0:F1}", (float)histogram.FactoryValue / 3600)
                    });
                    csv.NextRecord();
                }
                csv.WriteRecord(new CsvMetricCount { Title = StringRes.PumpCurrent });
                csv.NextRecord();
                for (var i = 0; i < _pumpCurrentLabels.Length; i++)
                {
                    var label = _pumpCurrentLabels[i];
                    // Pump bins are matched the same way, to HistogramId i+1 for label i, so all
                    // six must be stored.
                    var histogram = metricHistogram.First(x => x.HistogramType == HistogramType.PumpOnAmperage && x.HistogramId == (i + 1));
                    csv.WriteRecord(new CsvMetricCount
                    {
                        Title = label.Title + ", " + StringRes.HoursShort,
                        UserValue = string.Format("{0:F1}", (float)histogram.UserValue / 3600),
                        FactoryValue = string.Format("{0:F1}", (float)histogram.FactoryValue / 3600)
                    });
                    csv.NextRecord();
                }
            }

            // ShareFileRequest sits behind this Xamarin.Essentials experimental flag, so the flag
            // is enabled before the request is built.
            Xamarin.Essentials.ExperimentalFeatures.Enable("ShareFileRequest_Experimental");
            var shareRequest = new ShareFileRequest
            {
                Title = fileName,
                File = new ShareFile(path)
            };

            // Opens the platform share sheet with the cached CSV file.
            await Xamarin.Essentials.Share.RequestAsync(shareRequest);

        }
    }
}
