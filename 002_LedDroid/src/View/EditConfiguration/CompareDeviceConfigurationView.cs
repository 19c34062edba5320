using Led.Common.ViewModels;
using Led.Common.ViewModels.EditConfiguration;
using MvvmCross.Platforms.Android.Presenters.Attributes;

namespace Led.Droid.View.EditConfiguration
{
    /// <summary>
    /// The stored configuration of a device beside the device's own values, where they differ;
    /// adjusting offers the same choices as saving.
    /// </summary>
    [MvxFragmentPresentation(typeof(MenuViewModel), Resource.Id.nav_config, addToBackStack: true)]
    public class CompareDeviceConfigurationView : BaseEditConfigurationView<CompareDeviceConfigurationViewModel, CompareEditConfigurationParameter>
    {
        protected override int LayoutResource => Resource.Layout.view_compare_device_configuration;
    }
}
