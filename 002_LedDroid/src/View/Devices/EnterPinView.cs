using Led.Common.ViewModels;
using Led.Common.ViewModels.Devices;
using MvvmCross.Platforms.Android.Presenters.Attributes;

namespace Led.Droid.View.Devices
{
    /// <summary>
    /// Asked while a device is added; back closes it with no PIN through the view model.
    /// </summary>
    [MvxFragmentPresentation(typeof(MenuViewModel), Resource.Id.menuBody, true)]
    public class EnterPinView : BaseView<EnterPinViewModel>
    {
        protected override int LayoutResource => Resource.Layout.EnterPinView;
    }
}
