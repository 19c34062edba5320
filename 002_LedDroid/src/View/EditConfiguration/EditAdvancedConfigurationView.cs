/*
 * Shows an expandable list of advanced settings with a save item in the toolbar menu. The screen
 * is presented in the nav_config frame of the MenuViewModel screen and added to the back stack.
 * The recycler view is looked up once in OnCreateView, and its child-bound event is subscribed
 * only between OnStart and OnStop. The view model's SaveEnabled reaches the SaveEnabled property
 * through a binding, which enables or disables the save item. Tapping the save item runs
 * SaveCommand.
 */
using Android.OS;
using Android.Views;
using AndroidX.Core.Content;
using AndroidX.RecyclerView.Widget;
using Led.Common.ViewModels.EditConfiguration;
using Led.Droid.Controls;
using MvvmCross.Binding.BindingContext;
using MvvmCross.AdvancedRecyclerView;
using MvvmCross.Platforms.Android.Presenters.Attributes;
using Led.Common.ViewModels;
using Led.Common.Resources;

namespace Led.Droid.View.EditConfiguration
{
    using View = Android.Views.View;

    [MvxFragmentPresentation(typeof(MenuViewModel), Resource.Id.nav_config, addToBackStack: true)]
    public class EditAdvancedConfigurationView : BaseView<EditAdvancedConfigurationViewModel>
    {
        /// <summary>
        /// Kept from OnCreateOptionsMenu so SaveEnabled can reach the save item later; it stays
        /// null until the menu has been created.
        /// </summary>
        IMenu _menu;
        bool _saveEnabled;

        MvxAdvancedExpandableRecyclerView _recyclerView;

        protected override int LayoutResource => Resource.Layout.view_edit_advanced_configuration;
        protected override int? MenuResource => Resource.Menu.menu_save_settings;

        protected override bool ToolbarTitleVisible => false;
        protected override bool SecondaryToolbarTitleVisible => true;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = base.OnCreateView(inflater, container, savedInstanceState);

            _recyclerView = view.FindViewById<MvxAdvancedExpandableRecyclerView>(Resource.Id.recyclerView);
            // Draws the separator drawable as a divider between rows.
            _recyclerView.AddItemDecoration(new CustomDividerItemDecoration(ContextCompat.GetDrawable(Context, Resource.Drawable.separator), false, true, 1));

            return view;
        }

        public override void OnStart()
        {
            base.OnStart();
            // Subscribing here and unsubscribing in OnStop leaves one handler attached across stop
            // and start cycles; subscribing twice would run the handler twice for each bind.
            _recyclerView.ExpandableItemAdapter.ChildItemBound += ExpandableItemAdapterOnChildItemBound;
        }

        public override void OnStop()
        {
            base.OnStop();
            _recyclerView.ExpandableItemAdapter.ChildItemBound -= ExpandableItemAdapterOnChildItemBound;
        }
        /// <summary>
        /// Calls the view holder's attach hook each time a child row is bound, so that hook runs on
        /// every bind and not only when the row view is attached.
        /// </summary>
        void ExpandableItemAdapterOnChildItemBound(MvvmCross.AdvancedRecyclerView.Data.EventArguments.MvxExpandableItemAdapterBoundedArgs obj)
        {
            obj.ViewHolder.OnAttachedToWindow();
        }


        public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
        {
            base.OnCreateOptionsMenu(menu, inflater);
            _menu = menu;
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Resource.Id.save_settings_action)
            {
                ViewModel.SaveCommand.Execute();
                return true;
            }
            return base.OnOptionsItemSelected(item);
        }

        public override void OnPrepareOptionsMenu(IMenu menu)
        {
            base.OnPrepareOptionsMenu(menu);
            // The binding may have set SaveEnabled before the menu existed, and then only the
            // value was stored. Reading the view model again here applies the current state to the
            // new menu item.
            SaveEnabled = ViewModel.SaveEnabled;
            menu.FindItem(Resource.Id.save_settings_action).SetTitle(StringRes.Save);
        }

        /// <summary>
        /// The stored value always updates. The menu item changes only when both the menu and the
        /// item exist, so earlier updates wait until OnPrepareOptionsMenu applies them.
        /// </summary>
        public bool SaveEnabled
        {
            get { return _saveEnabled; }
            set
            {
                _saveEnabled = value;
                _menu?.FindItem(Resource.Id.save_settings_action)?.SetEnabled(value);
            }
        }

        protected override void Bind()
        {
            base.Bind();

            // Pushes the view model's SaveEnabled into this view, so each change to it toggles the
            // save item.
            var set = this.CreateBindingSet<EditAdvancedConfigurationView, EditAdvancedConfigurationViewModel>();
            set.Bind(this)
                .For(v => v.SaveEnabled)
                .To(vm => vm.SaveEnabled);
            set.Apply();
        }
    }
}
