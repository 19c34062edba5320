/*
 * Lays out the event log filter as an expandable list whose groups use list_item_filter. Each
 * child gets the event filter layout or the date range layout according to its view model type,
 * and that layout resource id serves directly as the view type.
 */
using MvvmCross.AdvancedRecyclerView.TemplateSelectors;
using Led.Common.ViewModels.Logs;

namespace Led.Droid.TemplateSelector
{
    class EventFilterItemTemplateSelector : MvxExpandableTemplateSelector
    {
        public EventFilterItemTemplateSelector()
            : base(Resource.Layout.list_item_filter)
        {
        }
        
        protected override int GetChildItemViewType(object forItemObject)
        {
            if (forItemObject is EventFilterItemViewModel)
            {
                return Resource.Layout.list_item_event_filter;
            }
            if(forItemObject is DateRangeItemViewModel)
            {
                return Resource.Layout.list_item_date_range_filter;
            }

            // Any other child object gets 0, which passes through unchanged as its layout id.
            return 0;
        }

        protected override int GetChildItemLayoutId(int fromViewType)
        {
            return fromViewType;
        }
    }
}
