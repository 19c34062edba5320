using System;
using System.Linq;
using Android.OS;
using Android.Views;
using Led.Common.ViewModels;
using Led.Common.ViewModels.Logs;
using MvvmCross.Binding.BindingContext;
using MvvmCross.Platforms.Android.Presenters.Attributes;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Xamarin.Android;

namespace Led.Droid.View.Logs
{
    using View = Android.Views.View;

    /// <summary>
    /// One histogram of a device with its user and factory series; the selector row above the plot
    /// switches between the histograms.
    /// </summary>
    [MvxFragmentPresentation(typeof(MenuViewModel), Resource.Id.menuBody, true)]
    public class HistogramDetailsView : BaseView<HistogramDetailsViewModel>
    {
        private PlotView _plotView;

        protected override int LayoutResource => Resource.Layout.HistogramDetailsView;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = base.OnCreateView(inflater, container, savedInstanceState);
            _plotView = view.FindViewById<PlotView>(Resource.Id.histogram_plot_view);
            return view;
        }

        /// <summary>
        /// Bound one way; each new bar rebuilds the plot model, with the series in the order the
        /// view model lists them.
        /// </summary>
        public BarViewModel Bar
        {
            get => null;
            set
            {
                if (value == null)
                {
                    return;
                }

                var model = new PlotModel { Title = value.BarName, TextColor = OxyColors.White };
                var xAxis = new CategoryAxis { Title = value.AxesTitle, IsZoomEnabled = false, IsPanEnabled = false };
                xAxis.ActualLabels.AddRange(value.XLabels);
                model.Axes.Add(xAxis);
                var max = value.SeriesList.SelectMany(x => x.Values).DefaultIfEmpty(0).Max();
                model.Axes.Add(new LinearAxis { Minimum = 0, Maximum = Math.Max(1, Math.Round(max)), IsZoomEnabled = false, IsPanEnabled = false });
                foreach (var serie in value.SeriesList)
                {
                    var series = new ColumnSeries { Title = serie.SeriesName };
                    series.Items.AddRange(serie.Values.Select(x => new ColumnItem(x, -1)));
                    model.Series.Add(series);
                }

                _plotView.Model = model;
            }
        }

        protected override void Bind()
        {
            base.Bind();

            var set = this.CreateBindingSet<HistogramDetailsView, HistogramDetailsViewModel>();
            set.Bind(this).For(v => v.Bar).To(vm => vm.Bar).OneWay();
            set.Apply();
        }
    }
}
