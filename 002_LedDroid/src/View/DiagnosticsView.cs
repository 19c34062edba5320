/*
 * Hosts the tabbed diagnostics page and keeps its filter menu item in step with the selected tab.
 * A tab tap writes the tab position to the view model's ItemIndex, and the binding brings
 * ItemIndex back into this view, whose setter shows the filter item only on an event logs tab.
 * FilterEnabled follows the IsFiltered flag of the view model's second tab and swaps the filter
 * icon. Menu items run the view model's filter, clear and refresh commands.
 */
using System.Linq.Expressions;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using Google.Android.Material.TextField;
using Led.Common.Resources;
using Led.Common.ViewModels;
using Led.Droid.Activity;
using Led.Common.ViewModels.Logs;
using Led.Droid.View.Diagnostics;
using MvvmCross.Binding.BindingContext;
using MvvmCross.Commands;
using Plugin.BLE.Abstractions;
using Led.Droid.PresentationAttributes;
using Google.Android.Material.Chip;
using Google.Android.Material.Tabs;
using AndroidX.RecyclerView.Widget;
using MvvmCross.Base;
using MvvmCross.DroidX.RecyclerView;
using MvvmCross.Platforms.Android.Binding.BindingContext;
using MvvmCross.Platforms.Android.Presenters.Attributes;

namespace Led.Droid.View
{
    [MvxFragmentPresentation(typeof(MenuViewModel), Resource.Id.menuBody, true)]
    public class DiagnosticsView : BaseView<DiagnosticsViewModel>
    {
        private IMenuItem _filterButton;
        private int _itemIndex;
        private TabLayout _tabLayout;
        private bool _filterEnabled;

        protected override int LayoutResource => Resource.Layout.DiagnosticsView;
        protected override int? MenuResource => Resource.Menu.logMenuItems;

        public override Android.Views.View OnCreateView(LayoutInflater inflater, ViewGroup container, Android.OS.Bundle savedInstanceState)
        {
            var view = base.OnCreateView(inflater, container, savedInstanceState);
            _tabLayout = view.FindViewById<TabLayout>(Resource.Id.tabs);
            RootActivity?.SetToolbarDividerVisibility(false);
            return view;
        }

        public override void OnStart()
        {
            base.OnStart();
            // The handler is added in OnStart and removed in OnStop, so it is attached once per
            // visible period and not stacked on restarts.
            _tabLayout.TabSelected += TabLayoutOnTabSelected;
        }

        public override void OnStop()
        {
            base.OnStop();
            _tabLayout.TabSelected -= TabLayoutOnTabSelected;
        }

        private void TabLayoutOnTabSelected(object sender, TabLayout.TabSelectedEventArgs e)
        {
            ViewModel.ItemIndex = e.Tab.Position;
        }

        public override void OnViewCreated(Android.Views.View view, Android.OS.Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            // Child view models are requested only when there is no saved state, that is, on the
            // fragment's first creation.
            if (savedInstanceState == null)
            {
                ShowInitialViewModels();
            }
        }
        
        /// <summary>
        /// Being async void, this returns to OnViewCreated at the first await instead of holding it
        /// until the tabs are shown.
        /// </summary>
        private async void ShowInitialViewModels()
        {
            await ViewModel.ShowInitialViewModels();
        }

        public override void OnPrepareOptionsMenu(IMenu menu)
        {
            base.OnPrepareOptionsMenu(menu);

            // The item is kept so the ItemIndex and FilterEnabled setters can update it later;
            // before the menu is first prepared it is null and those setters skip it.
            _filterButton = menu.FindItem(Resource.Id.action_filter);
            _filterButton.SetVisible(ViewModel.Tabs[ItemIndex] is EventLogsViewModel);
            _filterButton.SetIcon(ViewModel.Tabs[1].IsFiltered? Resource.Drawable.ic_filter_active : Resource.Drawable.ic_filter);
        }

        public int ItemIndex
        {
            get => _itemIndex;
            set
            {
                _itemIndex = value;
                _filterButton?.SetVisible(ViewModel.Tabs[value] is EventLogsViewModel);
            }
        }

        public bool FilterEnabled
        {
            get => _filterEnabled;
            set
            {
                _filterEnabled = value;
                _filterButton?.SetIcon(value ? Resource.Drawable.ic_filter_active : Resource.Drawable.ic_filter);
            }
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId) 
            {
                case Resource.Id.action_filter:
                {
                    // The command is started but not awaited, so the item reports handled at once.
                    ViewModel.FilterCommand.ExecuteAsync();
                    return true;
                }
                case Resource.Id.action_clear:
                {
                    ViewModel.ClearCommand.Execute();
                    return true;
                }
                case Resource.Id.action_refresh:
                {
                    ViewModel.UpdateCommand.Execute();
                    return true;
                }
            }
            return base.OnOptionsItemSelected(item);
        }

        protected override void Bind()
        {
            base.Bind();

            var set = this.CreateBindingSet<DiagnosticsView, DiagnosticsViewModel>();
            set.Bind(this)
                .For(v => v.ItemIndex)
                .To(vm => vm.ItemIndex);
            // The path uses index 1, so the icon follows the second tab's IsFiltered flag
            // whichever tab is selected.
            set.Bind(this)
                .For(v => v.FilterEnabled)
                .To(vm => vm.Tabs[1].IsFiltered);
            set.Apply(); 
        }
    }
}
