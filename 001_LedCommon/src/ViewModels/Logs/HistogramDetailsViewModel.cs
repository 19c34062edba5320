/*
 * Shows a device's stored histogram as a bar chart that can be switched between temperature and
 * pump-current views. Prepare stores the navigation parameter. Initialize loads the device,
 * records the requested type, builds the temperature labels and then draws the first chart through
 * ChangeHistogram. Each switch from ChangeHistogramCommand re-reads the histogram, updates the
 * selector flags and replaces Bar through SetViewModel. The parameter is written to the state
 * bundle as JSON so it can be restored when the view model is recreated.
 */
using Led.Common.Enums;
using Led.Common.Helper;
using Led.Common.Interfaces;
using Led.Common.Model.Diagnostics;
using Led.Common.Model.Manager;
using Led.Common.Resources;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Led.Common.ViewModels.Logs
{
    public class HistogramDetailsViewModel : BaseViewModel<HistogramDetailsParameter>
    {
        private readonly IDiagnosticsDbService _diagnosticsDbService;
        private readonly IDeviceDbService _deviceDbService;
        private readonly ICommonDbService _settingDbService;

        private HistogramDetailsParameter _parameter;
        private DeviceModel _device;

        private BarViewModel _bar;
        /// <summary>
        /// There is one selector per HistogramType value, in enum order; ChangeHistogram sets
        /// Selected so that only the shown type is marked.
        /// </summary>
        public List<HistogramSelector> HistogramItems { get; set; } = Enum.GetValues(typeof(HistogramType)).Cast<HistogramType>().Select(x => new HistogramSelector { HistogramType = x }).ToList();


        /// <summary>
        /// InitLabels fills this once, with CelsiusTemperatures.Count + 1 entries: a "&lt;" band,
        /// Count - 1 ranges, then a "&gt;" band.
        /// </summary>
        private List<HistogramLabel> _temperatureLabels = new List<HistogramLabel>() { };
        /// <summary>
        /// These are six fixed bands, and each ShortName is the band's lower bound; only the
        /// ShortName values reach the chart as X labels.
        /// </summary>
        private HistogramLabel[] _pumpCurrentLabels = new HistogramLabel[]
        {
            new HistogramLabel($"{StringRes.PumpCurrent} <1.0A", "<1"),
            new HistogramLabel($"{StringRes.PumpCurrent} 1.0A {StringRes.To} 3.0A", "1"),
            new HistogramLabel($"{StringRes.PumpCurrent} 3.0A {StringRes.To} 5.0A","3"),
            new HistogramLabel($"{StringRes.PumpCurrent} 5.0A {StringRes.To} 7.0A","5"),
            new HistogramLabel($"{StringRes.PumpCurrent} 7.0A {StringRes.To} 9.0A","7"),
            new HistogramLabel($"{StringRes.PumpCurrent} >9.0A",">9")
        };
        /// <summary>
        /// InitLabels sets this, and it is used both in the temperature label text and as the
        /// temperature chart's axis title.
        /// </summary>
        private string _temperatureUnit;
        /// <summary>
        /// This holds the type currently on screen, so the command can ignore a tap on the already
        /// shown histogram.
        /// </summary>
        private HistogramType _currentHistogramType;

        public HistogramDetailsViewModel(IMvxNavigationService navigationService, IDiagnosticsDbService diagnosticsDbService, IDeviceDbService deviceDbService, ICommonDbService _settingDbService) : base(navigationService)
        {
            _diagnosticsDbService = diagnosticsDbService;
            _deviceDbService = deviceDbService;
            this._settingDbService = _settingDbService;
        }

        /// <summary>
        /// Initialize reads _parameter, so it relies on Prepare having stored it first.
        /// </summary>
        public override void Prepare(HistogramDetailsParameter parameter)
        {
            _parameter = parameter;
        }

        public BarViewModel Bar
        {
            get => _bar;
            set => SetProperty(ref _bar, value);
        }
        private IMvxCommand<HistogramSelector> _changeHistogramCommand;
        /// <summary>
        /// The command is created lazily. The current type is updated before redrawing, so a
        /// repeated tap on the same selector returns early and does not query the database again.
        /// </summary>
        public IMvxCommand<HistogramSelector> ChangeHistogramCommand => _changeHistogramCommand ??= new MvvmCross.Commands.MvxCommand<HistogramSelector>((type) =>
                                                                                                    {
                                                                                                        if (type.HistogramType == _currentHistogramType)
                                                                                                            return;

                                                                                                        _currentHistogramType = type.HistogramType;
                                                                                                        ChangeHistogram(type.HistogramType);
                                                                                                    });

        /// <summary>
        /// InitLabels must run before ChangeHistogram, because SetViewModel reads
        /// _temperatureLabels and _temperatureUnit.
        /// </summary>
        public override async Task Initialize()
        {
            _device = _deviceDbService.GetDevice(_parameter.DeviceAddress);
            _currentHistogramType = _parameter.HistogramType;
            InitLabels();
            ChangeHistogram(_parameter.HistogramType);
        }
        protected override void SaveStateToBundle(IMvxBundle bundle)
        {
            base.SaveStateToBundle(bundle);
            // The key must match the one ReloadFromBundle reads back.
            bundle.Data[nameof(_parameter)] = JsonConvert.SerializeObject(_parameter);
        }

        protected override void ReloadFromBundle(IMvxBundle state)
        {
            base.ReloadFromBundle(state);
            // This replaces whatever Prepare stored with the copy saved by SaveStateToBundle.
            _parameter = JsonConvert.DeserializeObject<HistogramDetailsParameter>(state.Data[nameof(_parameter)]);

        }
        private void ChangeHistogram(HistogramType histogramType)
        {
            // Only these two types set a title; any other type leaves the previous PageTitle in
            // place.
            switch (histogramType)
            {
                case HistogramType.Temperature:
                    PageTitle = $"{StringRes.Temperature}, {StringRes.HoursShort}";
                    break;

                case HistogramType.PumpOnAmperage:
                    PageTitle = $"{StringRes.PumpCurrent}, {StringRes.HoursShort}";
                    break;
            }

            // The histogram is re-read on every switch, so the chart reflects the current database
            // contents and not a cached copy.
            var metricHistogram = _diagnosticsDbService.GetMetricHistogram(_parameter.DeviceAddress);

            foreach (var item in HistogramItems)
            {
                item.Selected = item.HistogramType == histogramType;
            }

            SetViewModel(metricHistogram, histogramType);
        }


        private void InitLabels()
        {
            // The measurement-system setting chooses both the boundary values and the unit string.
            var settings = _settingDbService.GetSettings();
            var convertedValues = new List<int>();

            switch (settings.MeasurementSystem)
            {
                case MeasurementSystem.US:
                    // In US mode each Celsius boundary is converted, and the list keeps the same
                    // length; Metric uses the constant list as is.
                    convertedValues = Constants.CelsiusTemperatures.Select(x => TemperatureConverter.CelciusToFarenheit(x)).ToList();
                    _temperatureUnit = StringRes.Farenheit;

                    break;

                case MeasurementSystem.Metric:
                    convertedValues = Constants.CelsiusTemperatures;
                    _temperatureUnit = StringRes.Celsius;
                    break;
            }


            // For example, with Metric boundaries 0, 20 and 40, the short names become "<0", "20",
            // "40" and ">40". Each middle band is keyed by its upper bound, while its title spells
            // out the full range.
            _temperatureLabels.Add(new HistogramLabel($"{StringRes.Temperature} <{convertedValues.First()}{_temperatureUnit}", $"<{convertedValues.First()}"));

            // The loop bound comes from the Celsius list, which has the same count as
            // convertedValues in both branches.
            for (int i = 1; i < Constants.CelsiusTemperatures.Count; i++)
            {
                _temperatureLabels.Add(new HistogramLabel($"{StringRes.Temperature} {convertedValues[i - 1]}{_temperatureUnit} {StringRes.To} {convertedValues[i]}{_temperatureUnit}", $"{convertedValues[i]}"));
            }
            _temperatureLabels.Add(new HistogramLabel($"{StringRes.Temperature} >{convertedValues.Last()}{_temperatureUnit}", $">{convertedValues.Last()}"));
        }


        /// <summary>
        /// Items of the requested type are filtered and ordered by HistogramId, so that values line
        /// up by position with the X labels. Each raw value is divided by 3600 and rounded to one
        /// decimal; for example, 5400 becomes 1.5 and 100 becomes 0.0.
        /// </summary>
        private void SetViewModel(List<DeviceHistogramItemModel> metricHistogram, HistogramType histogramType)
        {
            switch (histogramType)
            {
                case HistogramType.Temperature:
                    {
                        // Setting Bar through SetProperty raises the change notification that
                        // makes the view replace the whole chart.
                        Bar = new BarViewModel
                        {
                            BarName = string.Empty,
                            XLabels = _temperatureLabels.Select(x => x.ShortName).ToArray(),
                            SeriesList = new List<SeriaViewModel>
                            {
                                new SeriaViewModel
                                {
                                    // The number of bars comes from the stored rows, while the
                                    // number of X labels is fixed by _temperatureLabels.
                                    SeriesName = StringRes.User,
                                    Values = metricHistogram.Where(x=>x.HistogramType == HistogramType.Temperature).OrderBy(x=>x.HistogramId).Select(x=>(float)System.Math.Round((decimal)(x.UserValue/(float)3600),1)).ToArray(),
                                },
                                 new SeriaViewModel
                                {
                                    SeriesName = StringRes.Factory,
                                    Values = metricHistogram.Where(x=>x.HistogramType == HistogramType.Temperature).OrderBy(x=>x.HistogramId).Select(x=>(float)System.Math.Round((decimal)(x.FactoryValue/(float)3600),1)).ToArray(),
                                },

                            },
                            AxesTitle = _temperatureUnit
                        };
                    }
                    break;

                // The pump-current chart uses the fixed _pumpCurrentLabels and "A" as its axis
                // title.
                case HistogramType.PumpOnAmperage:
                    {
                        Bar = new BarViewModel
                        {
                            BarName = string.Empty,
                            XLabels = _pumpCurrentLabels.Select(x => x.ShortName).ToArray(),
                            SeriesList = new List<SeriaViewModel>
                            {
                                new SeriaViewModel
                                {
                                    // This uses the same division by 3600 and one-decimal rounding
                                    // as the temperature series, applied here to PumpOnAmperage
                                    // rows.
                                    SeriesName = StringRes.User,
                                    Values = metricHistogram.Where(x=>x.HistogramType == HistogramType.PumpOnAmperage).OrderBy(x=>x.HistogramId).Select(x=>(float)System.Math.Round((decimal)(x.UserValue/(float)3600),1)).ToArray(),
                                },
                                 new SeriaViewModel
                                {
                                    SeriesName = StringRes.Factory,
                                    Values = metricHistogram.Where(x=>x.HistogramType == HistogramType.PumpOnAmperage).OrderBy(x=>x.HistogramId).Select(x=>(float)System.Math.Round((decimal)(x.FactoryValue/(float)3600),1)).ToArray(),
                                },

                            },
                            AxesTitle = "A"
                        };
                    }
                    break;
            }
        }
    }
}
