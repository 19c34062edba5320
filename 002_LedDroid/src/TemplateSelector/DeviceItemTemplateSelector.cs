/*
 * Lays out the device list as an expandable list. Groups use list_item_expandable_device_list, and
 * every child, whatever its object, uses list_item_device_list, whose resource id is both view
 * type and layout id.
 */
using MvvmCross.AdvancedRecyclerView.TemplateSelectors;

namespace Led.Droid.TemplateSelector
{
    public class DeviceItemTemplateSelector : MvxExpandableTemplateSelector
    {
        public DeviceItemTemplateSelector()
            : base(Resource.Layout.list_item_expandable_device_list)
        {
        }
        
        protected override int GetChildItemViewType(object forItemObject)
        {
            return Resource.Layout.list_item_device_list;
        }

        protected override int GetChildItemLayoutId(int fromViewType)
        {
            return fromViewType;
        }
    }
}
