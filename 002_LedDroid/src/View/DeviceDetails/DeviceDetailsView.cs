using Led.Common.ViewModels;
using Led.Common.ViewModels.DeviceDetails;
using MvvmCross.Platforms.Android.Presenters.Attributes;

namespace Led.Droid.View.DeviceDetails
{
    /// <summary>
    /// Added to the menu body back stack over the device lists; back closes it through the view
    /// model, which hands the result to the list that opened it.
    /// </summary>
    [MvxFragmentPresentation(typeof(MenuViewModel), Resource.Id.menuBody, true)]
    public class DeviceDetailsView : BaseView<DeviceDetailsViewModel>
    {
        protected override int LayoutResource => Resource.Layout.DeviceDetailsView;
    }
}
