using MvvmCross.DroidX.RecyclerView.ItemTemplates;
using Led.Common.ViewModels.Logs;

namespace Led.Droid.TemplateSelector
{
    /// <summary>
    /// The rows of MetricsViewModel.MetricCounts: the column titles, the counters and the latest events.
    /// The view type is itself the layout id.
    /// </summary>
    class MetricCounterTemplateSelector : IMvxTemplateSelector
    {
        public int GetItemViewType(object forItemObject)
        {
            switch (forItemObject)
            {
                case MetricHeaderViewModel _:
                    return Resource.Layout.list_item_metric_header;
                case MetricLatestEventViewModel _:
                    return Resource.Layout.list_item_metric_latest_event;
                default:
                    return Resource.Layout.list_item_metric_counter;
            }
        }

        public int GetItemLayoutId(int fromViewType)
        {
            return fromViewType;
        }

        public int ItemTemplateId { get; set; }
    }
}
