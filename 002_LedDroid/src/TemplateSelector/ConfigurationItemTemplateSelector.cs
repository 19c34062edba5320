/*
 * Chooses layouts for an expandable configuration form. Group rows use list_item_expandable_form,
 * which is passed to the base selector, and child rows are matched on their field type. The layout
 * resource id doubles as the view type, so GetChildItemLayoutId returns it as is.
 */
using MvvmCross.AdvancedRecyclerView.TemplateSelectors;
using Led.Common.Enums;
using Led.Common.ViewModels.EditConfiguration;

namespace Led.Droid.TemplateSelector
{
    class ConfigurationItemTemplateSelector : MvxExpandableTemplateSelector, IMvxHeaderTemplate, IMvxFooterTemplate
    {
        public ConfigurationItemTemplateSelector()
            : base(Resource.Layout.list_item_expandable_form)
        {
        }

        protected override int GetChildItemViewType(object forItemObject)
        {
            if (forItemObject is ConfigurationRowItemViewModel vm)
            {
                switch (vm.Type)
                {
                    case TemplateFieldType.Dropdown:
                        return Resource.Layout.list_item_configuration_dropdown;

                    case TemplateFieldType.Schedule:
                        return Resource.Layout.list_item_configuration_schedule_selector;

                    // Every field type other than Dropdown and Schedule is shown as a textbox.
                    default:
                        return Resource.Layout.list_item_configuration_textbox;
                }
            }

            // A child that is not a configuration row gets 0, and 0 is also returned as its layout
            // id.
            return 0;
        }

        protected override int GetChildItemLayoutId(int fromViewType)
        {
            return fromViewType;
        }

        public int HeaderLayoutId { get; set; }

        public int FooterLayoutId { get; set; }
    }
}
