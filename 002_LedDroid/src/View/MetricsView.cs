/*
 * Shows metrics as two column charts on a tab page, one for temperature and one for the pump.
 * OnCreateView finds both plot views and only then calls Bind, which links the view model's Bars
 * list one-way to the Bars property. Each time that list is set, CreatePlot turns its first two
 * entries into OxyPlot models, and both plots are made static.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MvvmCross.Binding.BindingContext;
using MvvmCross.Platforms.Android.Binding.BindingContext;
using MvvmCross.Platforms.Android.Views.Fragments;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Led.Common.Resources;
using Led.Common.ViewModels.Logs;
using Led.Droid.Controls;
using MvvmCross.Platforms.Android.Presenters.Attributes;
using MvvmCross.Presenters;
using MvvmCross.Presenters.Attributes;
using MvvmCross.ViewModels;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Xamarin.Android;

namespace Led.Droid.View
{
    public class MetricsView : MvxFragment<MetricsViewModel>, IMvxOverridePresentationAttribute
    {
        protected int LayoutResource => Resource.Layout.MetricsView;
        private PlotView _temperaturePlotView;
        private PlotView _pumpPlotView;

        public override Android.Views.View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);
            // BindingInflate with no parent gives the layout the fragment's binding context. The
            // base call's return value is not used.
            var view = this.BindingInflate(LayoutResource, null);

            _temperaturePlotView = view.FindViewById<PlotView>(Resource.Id.temperature_bar_plot_view);
            _pumpPlotView = view.FindViewById<PlotView>(Resource.Id.pump_bar_plot_view);
            
            // This must come after both lookups. Applying the binding pushes the current Bars
            // straight away, and the setter writes into both plot views.
            Bind();

            return view;
        }

        public MvxBasePresentationAttribute PresentationAttribute(MvxViewModelRequest request)
        {
            // The page is a tab titled from StringRes.Metrics inside main_view_pager and tabs,
            // hosted by the DiagnosticsView fragment. It adds no back-stack entry and is not
            // cached.
            return new MvxTabLayoutPresentationAttribute(StringRes.Metrics, Resource.Id.main_view_pager, Resource.Id.tabs, null, false, typeof(DiagnosticsView), false);
        }

        /// <summary>
        /// Builds one chart: a category x axis labelled from XLabels, a linear y axis from zero,
        /// and one column series per entry of SeriesList.
        /// </summary>
        private PlotModel CreatePlot(BarViewModel bar)
        {
            var model = new PlotModel { Title = bar.BarName };
            var xAxis = new CategoryAxis
            {
                IsZoomEnabled = false,
                IsPanEnabled = false,
                Title = bar.AxesTitle,
                AxislineColor = OxyColor.FromArgb(153, 255, 255, 255),
                TitleColor = OxyColor.FromRgb(255, 255, 255),
                TitlePosition = 0.0,
                TitleFontSize = 18f,
                AxisTitleDistance = 7f,
                TitleFont = "sfuitext_bold"
            };
            // Labels match columns by position, so the n-th label sits under the n-th value of
            // every series.
            xAxis.ActualLabels.AddRange(bar.XLabels);
            model.Axes.Add(xAxis);
            
            model.LegendPlacement = LegendPlacement.Outside;
            model.LegendPosition = LegendPosition.TopRight;

            // Max over every value of every series; an empty series list makes Max throw. Rounded
            // up so the axis ends on a whole number at or above the tallest column.
            var max = Math.Ceiling(bar.SeriesList.SelectMany(x => x.Values).Max());
            
            // If the tallest value is 7.2, max is 8, so the axis runs from 0 to 8 with MajorStep
            // Math.Round(8 / 3) = 3. If it is 0.4, max is 1 and the step rounds to 0, so both
            // floors of 1 apply. A max of 0 also gives a 0 to 1 axis.
            var yAxis = new LinearAxis
            {
                Minimum = 0,
                Maximum = max < 1 ? 1 : max,
                IsZoomEnabled = false,
                IsPanEnabled = false,
                MajorStep = (int)Math.Round(max / 3) < 1 ? 1 : (int)Math.Round(max / 3)
            };
            model.Axes.Add(yAxis);
                
            model.TextColor = OxyColor.FromRgb(255, 255, 255);
                
            // Each series takes the colour at its own index, so a bar can carry at most two
            // series.
            var barsColors = new List<OxyColor>
            {
                OxyColor.FromRgb(0, 165, 244), 
                OxyColor.FromRgb(46, 230, 195)
            };
            for (var i = 0; i < bar.SeriesList.Count; i++)
            {
                var serie = bar.SeriesList[i];
                var series = new ColumnSeries
                {
                    Title = serie.SeriesName,
                    FillColor = barsColors[i],
                    Background = OxyColor.FromRgb(48, 65, 71)
                };
                // A category index of -1 places each column by its position in Items, in step with
                // the x labels.
                series.Items.AddRange(serie.Values.Select(x => new ColumnItem(x, -1)).ToList());
                
                model.Series.Add(series);
            }
            
            return model;
        }
        
        public List<BarViewModel> Bars
        {
            get
            {
                return null;
            }
            set
            {
                // A null list leaves both charts as they are.
                if (value == null)
                {
                    return;
                }
                
                // At least two bars are needed: index 0 feeds the temperature chart and index 1
                // the pump chart. Any further entries are ignored.
                _temperaturePlotView.Model = CreatePlot(value[0]);
                _pumpPlotView.Model = CreatePlot(value[1]);
                    
                // Both plots get the same settings: no scroll bars, disabled, and no nested
                // scrolling.
                _temperaturePlotView.VerticalScrollBarEnabled = false;
                _temperaturePlotView.HorizontalScrollBarEnabled = false;
                _temperaturePlotView.Enabled = false;
                _temperaturePlotView.NestedScrollingEnabled = false;
    
                _pumpPlotView.VerticalScrollBarEnabled = false;
                _pumpPlotView.HorizontalScrollBarEnabled = false;
                _pumpPlotView.Enabled = false;
                _pumpPlotView.NestedScrollingEnabled = false;
            }
        }

        private void Bind()
        {
            var set = this.CreateBindingSet<MetricsView, MetricsViewModel>();

            set.Bind(this).For(v => v.Bars).To(vm => vm.Bars).OneWay();

            set.Apply();
        }
    }
}
