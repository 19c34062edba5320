using Android.OS;
using Led.Common.ViewModels;
using Led.Common.ViewModels.Devices;
using MvvmCross.Platforms.Android.Presenters.Attributes;

namespace Led.Droid.View.Devices
{
    /// <summary>
    /// Start screen: the Online and Offline tabs and the list of new devices. Shown in the content
    /// frame like the other menu roots, clearing the back stack first.
    /// </summary>
    [MvxFragmentPresentation(
        typeof(MenuViewModel),
        Resource.Id.content_frame,
        popBackStackImmediateName: "",
        popBackStackImmediateFlag: MvxPopBackStack.Inclusive)]
    public class MyDevicesView : BaseView<MyDevicesViewModel>
    {
        protected override int LayoutResource => Resource.Layout.MyDevicesView;

        public override void OnViewCreated(Android.Views.View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            // The tab pages are shown only on first creation, as DiagnosticsView does with its
            // tabs.
            if (savedInstanceState == null)
            {
                ShowInitialViewModels();
            }
        }

        private async void ShowInitialViewModels()
        {
            await ViewModel.ShowInitialViewModels();
        }
    }
}
