/*
 * Edits a single numeric configuration row and has a save item in the toolbar menu. Two
 * presentation attributes let it appear either in the nav_config frame under MenuViewModel or in
 * the nav_guide_detail frame when ConfigurationGuideView hosts it, and both add it to the back
 * stack. The save item is relabeled each time the menu is prepared, and selecting it runs
 * SaveCommand.
 */
using Android.OS;
using Android.Views;
using Led.Common.ViewModels.EditConfiguration;
using MvvmCross.Platforms.Android.Presenters.Attributes;
using Led.Common.Resources;
using Led.Common.ViewModels;

namespace Led.Droid.View.EditConfiguration
{
    [MvxFragmentPresentation(typeof(MenuViewModel), Resource.Id.nav_config, addToBackStack: true)]
    [MvxFragmentPresentation(null, Resource.Id.nav_guide_detail, true, fragmentHostViewType: typeof(ConfigurationGuideView))]
    public class EditNumberConfigurationRowView : BaseView<EditNumberConfigurationRowViewModel>
    {
        protected override int LayoutResource => Resource.Layout.view_edit_number_configuration_row;
        protected override int? MenuResource => Resource.Menu.menu_save_settings;
        protected override bool ToolbarTitleVisible => false;
        protected override bool SecondaryToolbarTitleVisible => true;

        public override void OnPrepareOptionsMenu(IMenu menu)
        {
            base.OnPrepareOptionsMenu(menu);
            menu.FindItem(Resource.Id.save_settings_action).SetTitle(StringRes.Save);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Resource.Id.save_settings_action)
            {
                ViewModel.SaveCommand.Execute();
                // Returning true marks the selection as handled, so it is not passed to the base
                // class.
                return true;
            }
            return base.OnOptionsItemSelected(item);
        }
    }
}
