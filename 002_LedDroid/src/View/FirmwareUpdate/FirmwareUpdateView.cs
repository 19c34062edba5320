using Led.Common.ViewModels;
using Led.Common.ViewModels.FirmwareUpdate;
using MvvmCross.Platforms.Android.Presenters.Attributes;

namespace Led.Droid.View.FirmwareUpdate
{
    /// <summary>
    /// Opened from the device details; back asks the view model, which may keep the update running.
    /// </summary>
    [MvxFragmentPresentation(typeof(MenuViewModel), Resource.Id.menuBody, true)]
    public class FirmwareUpdateView : BaseView<FirmwareUpdateViewModel>
    {
        protected override int LayoutResource => Resource.Layout.FirmwareUpdateView;
    }
}
