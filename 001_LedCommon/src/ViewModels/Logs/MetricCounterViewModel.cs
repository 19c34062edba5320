/*
 * Defines the row view models of a metrics table. There is a header row with localized column
 * titles, a counter row holding preformatted user and factory strings, and a latest-event row that
 * formats a date. All three derive from one abstract property-change base.
 */
using Led.Common.Converters;
using Led.Common.Resources;
using MvvmCross.ViewModels;
using System;

namespace Led.Common.ViewModels.Logs
{
    public abstract class BaseMetricCounterViewModel : MvxNotifyPropertyChanged
    {
        protected BaseMetricCounterViewModel()
        {
        }
    }

    public class MetricCounterViewModel : BaseMetricCounterViewModel
    {
        public string Title { get; set; }
        public string UserValue { get; set; }
        public string FactoryValue { get; set; }
    }

    public class MetricLatestEventViewModel : BaseMetricCounterViewModel
    {
        public string Title { get; set; }
        public DateTime UserValue { get; set; }

        /// <summary>
        /// A year of 1, as in a default DateTime, is shown as Unknown; any other date is converted
        /// to a local string.
        /// </summary>
        public string UserValueString { get => UserValue.Year > 1 ? DateTimeToLocalStringHelper.ConvertToLocalString(UserValue) : StringRes.Unknown; }
    }
    public class MetricHeaderViewModel : BaseMetricCounterViewModel
    {
        public string Title1 => StringRes.Metric;
        public string Title2 => StringRes.User;
        public string Title3 => StringRes.Factory;
    }
}
