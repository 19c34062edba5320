using Led.Common.ViewModels;
using Led.Common.ViewModels.DevicesForConfiguration;
using MvvmCross.Platforms.Android.Presenters.Attributes;

namespace Led.Droid.View.DevicesForConfiguration
{
    /// <summary>
    /// The devices that use one configuration, opened from the configuration list.
    /// </summary>
    [MvxFragmentPresentation(typeof(MenuViewModel), Resource.Id.menuBody, true)]
    public class DevicesForConfigurationView : BaseView<DevicesForConfigurationViewModel>
    {
        protected override int LayoutResource => Resource.Layout.DevicesForConfigurationView;
    }
}
