using Led.Common.ViewModels;
using Led.Common.ViewModels.ConfigurationTemplateList;
using MvvmCross.Platforms.Android.Presenters.Attributes;

namespace Led.Droid.View.ConfigurationList
{
    /// <summary>
    /// Picks a stored configuration for a device's configuration screen; a tap closes it with the
    /// picked row.
    /// </summary>
    [MvxFragmentPresentation(typeof(MenuViewModel), Resource.Id.nav_config, addToBackStack: true)]
    public class SelectableConfigurationListView : BaseView<SelectableConfigurationListViewModel>
    {
        protected override int LayoutResource => Resource.Layout.SelectableConfigurationListView;
    }
}
