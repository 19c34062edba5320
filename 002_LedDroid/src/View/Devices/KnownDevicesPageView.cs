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
    /// The Online tab of MyDevicesView.
    /// </summary>
    public class OnlineKnownDevicesPageView : KnownDevicesPageView<OnlineKnownDevicesPageViewModel>
    {
        protected override string Title => StringRes.Online;
    }

    /// <summary>
    /// The Offline tab of MyDevicesView.
    /// </summary>
    public class OfflineKnownDevicesPageView : KnownDevicesPageView<OfflineKnownDevicesPageViewModel>
    {
        protected override string Title => StringRes.Offline;
    }

    /// <summary>
    /// A tab of MyDevicesView: one list of known devices.
    /// </summary>
    public abstract class KnownDevicesPageView<T> : MvxFragment<T>, IMvxOverridePresentationAttribute where T : KnownDevicesPageViewModel
    {
        protected abstract string Title { get; }

        public override Android.Views.View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);
            return this.BindingInflate(Resource.Layout.KnownDevicesPageView, null);
        }

        public MvxBasePresentationAttribute PresentationAttribute(MvxViewModelRequest request)
        {
            return new MvxTabLayoutPresentationAttribute(Title, Resource.Id.main_view_pager, Resource.Id.main_tab_layout, null, false, typeof(MyDevicesView));
        }
    }
}
