using Led.Common.ViewModels;
using Led.Common.ViewModels.EditConfiguration;
using MvvmCross.Platforms.Android.Presenters.Attributes;

namespace Led.Droid.View.EditConfiguration
{
    /// <summary>
    /// Read-only sub-page of the comparison, like EditAdvancedConfigurationView without saving.
    /// </summary>
    [MvxFragmentPresentation(typeof(MenuViewModel), Resource.Id.nav_config, addToBackStack: true)]
    public class CompareAdvancedConfigurationView : BaseView<CompareAdvancedConfigurationViewModel>
    {
        protected override int LayoutResource => Resource.Layout.view_compare_advanced_configuration;

        protected override bool ToolbarTitleVisible => false;
        protected override bool SecondaryToolbarTitleVisible => true;
    }
}
