/*
 * Fragment for the configuration guide's choice page, presented under ConfigurationGuideView as
 * its attribute specifies. It inflates configuration_guide_page_choice and adds configuration_menu
 * with the toolbar title hidden. Its one piece of logic turns the menu's skip entry into the view
 * model's SkipCommand.
 */
using Android.Views;
using Led.Common.Resources;
using Led.Common.ViewModels.Guide;
using Led.Droid.PresentationAttributes;

namespace Led.Droid.View.ConfigurationGuide
{
    [LedFragmentPresentation(typeof(ConfigurationGuideView), Resource.Id.navigation_configuration_guide, LedFragmentTransactionOption.TagParent, clearTop:true, customPopStyle: MvxPopBackStack.ClearUpTo)]
    public class ConfigurationGuidePageChoiceView : BaseView<ConfigurationGuidePageChoiceViewModel>
    {
        protected override int LayoutResource => Resource.Layout.configuration_guide_page_choice;

        protected override int? MenuResource => Resource.Menu.configuration_menu;

        protected override bool ToolbarTitleVisible => false;

        public override void OnPrepareOptionsMenu(IMenu menu)
        {
            base.OnPrepareOptionsMenu(menu);
            // The skip item's title is set from StringRes.Skip each time the menu is prepared,
            // replacing whatever the menu resource holds.
            menu.FindItem(Resource.Id.menu_skip).SetTitle(StringRes.Skip);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Resource.Id.menu_skip)
            {
                ViewModel.SkipCommand.Execute();
                // Returning true marks the tap as handled so the base view does not process it;
                // every other item goes to the base implementation.
                return true;
            }

            return base.OnOptionsItemSelected(item);
        }
    }
}
