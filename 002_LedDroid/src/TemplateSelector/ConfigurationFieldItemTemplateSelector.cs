/*
 * Picks a RecyclerView row layout for each configuration field. A Dropdown row gets the dropdown
 * layout and any other row gets the textbox layout. The layout resource id doubles as the view
 * type, so GetItemLayoutId can return it unchanged.
 */
using MvvmCross.DroidX.RecyclerView.ItemTemplates;
using Led.Common.Enums;
using Led.Common.ViewModels.EditConfiguration;

namespace Led.Droid.TemplateSelector
{
    class ConfigurationFieldItemTemplateSelector : IMvxTemplateSelector
    {
        public int GetItemViewType(object forItemObject)
        {
            if (forItemObject is ConfigurationRowItemViewModel vm)
            {
                if(vm.Type == TemplateFieldType.Dropdown)
                {
                    return Resource.Layout.list_item_configuration_dropdown;
                }

                return Resource.Layout.list_item_configuration_textbox;
            }

            // Any other object gets view type 0, which GetItemLayoutId maps to ItemTemplateId.
            return 0;
        }

        public int GetItemLayoutId(int fromViewType)
        {
            return fromViewType == 0 ? ItemTemplateId : fromViewType;
        }

        public int ItemTemplateId { get; set; }
    }
}
