using Android.OS;
using Android.Views;
using Led.Common.ViewModels.Share;
using MvvmCross.Platforms.Android.Binding.BindingContext;
using MvvmCross.Platforms.Android.Presenters.Attributes;
using MvvmCross.Platforms.Android.Views.Fragments;

namespace Led.Droid.View.Share
{
    /// <summary>
    /// Picks the devices of a share file to import, as ShareConfigurationsDialogView does for its
    /// configurations.
    /// </summary>
    [MvxDialogFragmentPresentation]
    public class ShareDevicesDialogView : MvxDialogFragment<ShareDevicesDialogViewModel>
    {
        public override Android.Views.View OnCreateView(LayoutInflater inflater, ViewGroup container,
            Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);

            return this.BindingInflate(Resource.Layout.ShareDevicesDialogView, null);
        }
    }
}
