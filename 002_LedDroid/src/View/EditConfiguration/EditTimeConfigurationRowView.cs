/*
 * A fragment screen for editing a single time-configuration row, with a save item in its toolbar
 * menu. The item's title is set from localised strings when the menu is prepared, and tapping it
 * runs the view model's save command.
 */
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Led.Common.ViewModels;
using Led.Common.ViewModels.EditConfiguration;
using MvvmCross.Platforms.Android.Presenters.Attributes;
using Led.Common.Resources;

namespace Led.Droid.View.EditConfiguration
{
    using View = Android.Views.View;

    /// <summary>
    /// Two presentation attributes register both hosts for this view: the main menu's fragment
    /// container and the configuration guide's container, each adding the fragment to the back
    /// stack.
    /// </summary>
    [MvxFragmentPresentation(typeof(MenuViewModel), Resource.Id.fragment_container, true)]
    [MvxFragmentPresentation(fragmentHostViewType: typeof(ConfigurationGuideView), fragmentContentId: Resource.Id.guide_fragment_container, addToBackStack: true)]
    public class EditTimeConfigurationRowView : BaseView<EditTimeConfigurationRowViewModel>
    {
        protected override int LayoutResource => Resource.Layout.layout_edit_time_config_row;
        protected override int? MenuResource => Resource.Menu.menu_save;
        protected override bool ToolbarTitleVisible => false;
        protected override bool SecondaryToolbarTitleVisible => true;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return base.OnCreateView(inflater, container, savedInstanceState);
        }

        public override void OnPrepareOptionsMenu(IMenu menu)
        {
            base.OnPrepareOptionsMenu(menu);

            // The title comes from StringRes at runtime and replaces whatever the menu resource
            // defines.
            menu.FindItem(Resource.Id.save).SetTitle(StringRes.Save);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Resource.Id.save)
            {
                // Returning true marks the tap as handled, so the base class is only asked about
                // other menu items.
                ViewModel.SaveCommand.Execute();
                return true;
            }

            return base.OnOptionsItemSelected(item);
        }
    }
}
