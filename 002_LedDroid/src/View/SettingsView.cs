/*
 * Shows the settings list as a fragment in the menu screen's content frame, with a divider between
 * rows and an adapter that shares the fragment's binding context.
 */
using Android.OS;
using Android.Views;
using AndroidX.Core.Content;
using AndroidX.RecyclerView.Widget;
using Led.Common.Resources;
using MvvmCross;
using MvvmCross.DroidX.RecyclerView;
using MvvmCross.Platforms.Android.Presenters.Attributes;
using Led.Common.ViewModels;
using Led.Common.ViewModels.Info;
using Led.Droid.Adapters;
using Led.Droid.Controls;
using AlertDialog = Android.App.AlertDialog;

namespace Led.Droid.View
{
    /// <summary>
    /// The fragment is placed in content_frame of the MenuViewModel host, and back-stack entries
    /// are popped inclusively when it is shown.
    /// </summary>
    [MvxFragmentPresentation(
        typeof(MenuViewModel), 
        Resource.Id.content_frame, 
        popBackStackImmediateName: "",
        popBackStackImmediateFlag: MvxPopBackStack.Inclusive)]
    public class SettingsView : BaseView<SettingsViewModel>
    {
        protected override int LayoutResource => Resource.Layout.SettingsView;
        
        public override Android.Views.View OnCreateView(LayoutInflater inflater, ViewGroup container,
            Bundle savedInstanceState)
        {
            var view = base.OnCreateView(inflater, container, savedInstanceState);

            var recyclerView = view.FindViewById<MvxRecyclerView>(Resource.Id.view_recyclerview);
            // Divider thickness is the screen density rounded to the nearest pixel: 2.625 gives 3
            // and 1.5 gives 2.
            recyclerView.AddItemDecoration(new CustomDividerItemDecoration(ContextCompat.GetDrawable(Context, Resource.Drawable.ic_divider), true, true, (int)(Resources.DisplayMetrics.Density + 0.5f)));
            // Passing BindingContext lets each row bind against the same data context as this
            // fragment.
            recyclerView.Adapter = new SettingListAdapter(BindingContext);

            return view;
        }
    }
}
