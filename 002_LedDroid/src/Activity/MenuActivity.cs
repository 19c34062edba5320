using System.Linq;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Core.View;
using AndroidX.DrawerLayout.Widget;
using Led.Common.ViewModels;
using MvvmCross.Commands;
using MvvmCross.DroidX.RecyclerView;
using MvvmCross.Platforms.Android.Views;
using FragmentManager = AndroidX.Fragment.App.FragmentManager;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace Led.Droid.Activity
{
    /// <summary>
    /// The one activity that hosts every screen: the toolbar with its main and secondary title, the side
    /// menu of MenuViewModel, and the fragment containers that the presentation attributes name. The
    /// containers lie on top of each other in the order content_frame (the menu roots), menuBody,
    /// nav_config, fragment_container, so a screen pushed into a later one covers the screens below it.
    /// </summary>
    [Activity(ScreenOrientation = ScreenOrientation.Portrait
        , Theme = "@style/AppTheme")]
    public class MenuActivity : MvxActivity<MenuViewModel>
    {
        private DrawerLayout _drawerLayout;
        private TextView _backText;
        private Android.Views.View _toolbarDivider;

        public TextView ToolbarTitle { get; private set; }

        public TextView SecondaryTitle { get; private set; }

        public bool ToolbarTitleVisible
        {
            set => ToolbarTitle.Visibility = value ? ViewStates.Visible : ViewStates.Gone;
        }

        public bool SecondaryToolbarTitleVisible
        {
            set => SecondaryTitle.Visibility = value ? ViewStates.Visible : ViewStates.Gone;
        }

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            // The core shares files through Xamarin.Essentials, which needs the activity.
            Xamarin.Essentials.Platform.Init(this, bundle);
            SetContentView(Resource.Layout.MenuActivity);

            var toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
            SetSupportActionBar(toolbar);
            // The titles are the toolbar's own text views, which the pages set through BaseView.
            SupportActionBar.SetDisplayShowTitleEnabled(false);
            ToolbarTitle = FindViewById<TextView>(Resource.Id.toolbar_title);
            SecondaryTitle = FindViewById<TextView>(Resource.Id.toolbar_secondary_title);
            _backText = FindViewById<TextView>(Resource.Id.toolbar_back_text);
            _backText.Click += (sender, args) => OnBackPressed();
            _toolbarDivider = FindViewById(Resource.Id.toolbar_divider);

            _drawerLayout = FindViewById<DrawerLayout>(Resource.Id.drawer_layout);
            toolbar.SetNavigationIcon(Resource.Drawable.ic_menu);
            toolbar.NavigationClick += (sender, args) => _drawerLayout.OpenDrawer(GravityCompat.Start);

            // The drawer closes before the chosen menu root is shown.
            FindViewById<MvxRecyclerView>(Resource.Id.menu_list).ItemClick = new MvxCommand<MenuItemViewModel>(item =>
            {
                _drawerLayout.CloseDrawer(GravityCompat.Start);
                ViewModel.ShowCommand.Execute(item);
            });
        }

        /// <summary>
        /// Pages with a Cancel action show the back button as that text instead of the menu icon.
        /// </summary>
        public void SetBackButtonAsText(bool asText, string text)
        {
            _backText.Text = text;
            _backText.Visibility = asText ? ViewStates.Visible : ViewStates.Gone;
        }

        public void SetToolbarDividerVisibility(bool visible)
        {
            _toolbarDivider.Visibility = visible ? ViewStates.Visible : ViewStates.Gone;
        }

        /// <summary>
        /// Back goes to the top page, the one shown last, nested pages before their host; its view model
        /// decides whether it closes. On a menu root, with nothing on the back stack, back leaves the app.
        /// </summary>
        public override async void OnBackPressed()
        {
            if (_drawerLayout.IsDrawerOpen(GravityCompat.Start))
            {
                _drawerLayout.CloseDrawer(GravityCompat.Start);
                return;
            }

            var page = TopPage(SupportFragmentManager);
            if (page == null || SupportFragmentManager.BackStackEntryCount == 0)
            {
                base.OnBackPressed();
                return;
            }

            await page.OnBackPressed();
        }

        /// <summary>
        /// The answer to a run-time permission request goes to the libraries that wait for it: the
        /// location permission My devices asks for through Plugin.Permissions, and Xamarin.Essentials.
        /// </summary>
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            Plugin.Permissions.PermissionsImplementation.Current.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        private static IFragmentBackNavigation TopPage(FragmentManager fragmentManager)
        {
            var fragment = fragmentManager.Fragments.LastOrDefault(x => x.IsVisible && x is IFragmentBackNavigation);
            if (fragment == null)
                return null;

            return TopPage(fragment.ChildFragmentManager) ?? (IFragmentBackNavigation)fragment;
        }
    }
}
