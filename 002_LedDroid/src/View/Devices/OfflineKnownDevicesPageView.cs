using Android.OS;
using Android.Views;
using Led.Common.Resources;
using Led.Common.ViewModels.Devices;
using MvvmCross.Platforms.Android.Binding.BindingContext;
using MvvmCross.Platforms.Android.Presenters.Attributes;
using MvvmCross.Platforms.Android.Views.Fragments;
using MvvmCross.Presenters;
using MvvmCross.Presenters.Attributes;
using MvvmCross.ViewModels;

namespace Led.Droid.View.Devices
{
    /// <summary>
    /// The Offline tab of MyDevicesView.
    /// </summary>
    public class OfflineKnownDevicesPageView : MvxFragment<OfflineKnownDevicesPageViewModel>, IMvxOverridePresentationAttribute
    {
        public override Android.Views.View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);
            return this.BindingInflate(Resource.Layout.KnownDevicesPageView, null);
        }

        public MvxBasePresentationAttribute PresentationAttribute(MvxViewModelRequest request)
        {
            return new MvxTabLayoutPresentationAttribute(StringRes.Offline, Resource.Id.main_view_pager, Resource.Id.main_tab_layout, null, false, typeof(MyDevicesView));
        }
    }
}
