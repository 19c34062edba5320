/*
 * Shows the share-configurations screen as a dialog fragment, with a layout inflated with bindings
 * to its view model.
 */
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using Led.Droid.Controls;
using Led.Common.ViewModels.Share;
using MvvmCross.Binding.BindingContext;
using MvvmCross.Platforms.Android.Binding.BindingContext;
using MvvmCross.Platforms.Android.Presenters.Attributes;
using MvvmCross.Platforms.Android.Views;
using MvvmCross.Platforms.Android.Views.Fragments;

namespace Led.Droid.View.Share
{
    [MvxDialogFragmentPresentation]
    public class ShareConfigurationsDialogView : MvxDialogFragment<ShareConfigurationsDialogViewModel>
    {
        
        public override Android.Views.View OnCreateView(LayoutInflater inflater, ViewGroup container,
            Bundle savedInstanceState)
        {
            // The base return value is discarded. The bound layout below, inflated with no parent,
            // is what the dialog displays.
            base.OnCreateView(inflater, container, savedInstanceState);

            return this.BindingInflate(Resource.Layout.ShareConfigurationsDialogView, null);
        }
    }
}
