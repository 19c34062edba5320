/*
 * Gives every page fragment of the menu host a common setup: the subclass names a layout, which is
 * inflated with MvvmCross binding, and the page tells the host MenuActivity which toolbar titles
 * to show. After the view exists, Bind links the view model's PageTitle to this fragment's
 * PageTitle, whose setter writes both host title views. Back presses are handed to the view model.
 * RootActivity is used without a null check here, so the host must be a MenuActivity.
 */
using System;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Android.Views;
using AndroidX.AppCompat.Widget;
using AndroidX.Core.Content;
using AndroidX.Core.View;
using Led.Common;
using Led.Common.ViewModels;
using Led.Droid.Activity;
using MvvmCross.Base;
using MvvmCross.Binding.BindingContext;
using MvvmCross.Platforms.Android.Binding.BindingContext;
using MvvmCross.Platforms.Android.Views.Fragments;
using Android.Widget;
using Led.Common.Resources;

namespace Led.Droid.View
{
    public abstract class BaseView<TViewModel> : MvxFragment<TViewModel>, IFragmentBackNavigation
        where TViewModel : BaseViewModel
    {
        protected abstract int LayoutResource { get; }

        public BaseView()
        {
            // The instance is kept across configuration changes, and HasOptionsMenu makes the
            // framework call OnCreateOptionsMenu.
            RetainInstance = true;
            HasOptionsMenu = true;
        }

        protected virtual int? MenuResource => null;
        protected virtual bool ToolbarTitleVisible => true;
        protected virtual bool SecondaryToolbarTitleVisible => false;

        protected MenuActivity RootActivity => Activity as MenuActivity;

        public string PageTitle
        {
            get
            {
                // Only the main title is read; the secondary title is written by the setter but
                // never read back.
                if (RootActivity.ToolbarTitle != null)
                    return RootActivity.ToolbarTitle.Text;
                
                return string.Empty;
            }
            set
            {
                if (RootActivity.ToolbarTitle != null)
                    RootActivity.ToolbarTitle.Text = value;
                if (RootActivity.SecondaryTitle != null)
                    RootActivity.SecondaryTitle.Text = value;
            }
        }

        public override Android.Views.View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);
            var view = this.BindingInflate(LayoutResource, null);
            // The host's containers lie on top of each other, so a page covers the pages under it and
            // takes the touches meant for them.
            view.Clickable = true;
            // A background set by the layout is kept; only a missing one gets the app background
            // color.
            view.Background ??= ContextCompat.GetDrawable(Context, Resource.Color.background);

            RootActivity.ToolbarTitleVisible = ToolbarTitleVisible;
            RootActivity.SecondaryToolbarTitleVisible = SecondaryToolbarTitleVisible;
            // Each new page view returns the back button to its non-text form, so a text button
            // set by an earlier page does not carry over.
            SetBackButtonAsText(false);

            return view;
        }

        public override void OnViewCreated(Android.Views.View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);
            Bind();
        }

        protected virtual void SetBackButtonAsText(bool value)
        {
            RootActivity.SetBackButtonAsText(value, StringRes.Cancel.ToUpper());
        }

        public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
        {
            // Null means the page adds no menu items.
            if(MenuResource != null)
                inflater.Inflate(MenuResource.Value, menu);
            base.OnCreateOptionsMenu(menu, inflater);
        }

        protected virtual void Bind()
        {
            var set = this.CreateBinding<BaseView<TViewModel>>(this);
            set
                .For(v => v.PageTitle)
                .To((BaseViewModel data) => data.PageTitle)
                .Apply();
        }

        public virtual Task<bool> OnBackPressed()
        {
            return ViewModel.OnBackPressed();
        }
    }
}
