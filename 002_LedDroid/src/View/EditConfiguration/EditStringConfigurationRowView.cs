/*
 * Edits a single text configuration row and can be presented under MenuViewModel or inside
 * ConfigurationGuideView, like the numeric row. When the view model gives a nonzero Min or Max,
 * OnCreateView installs a MinMaxFilter on the value field. The save item's enabled state follows
 * the view model's SaveEnabled through a binding. OnPrepareOptionsMenu applies that state again
 * once the menu exists, and selecting the item runs SaveCommand.
 */
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;
using Led.Common.ViewModels.EditConfiguration;
using Led.Droid.Helpers;
using MvvmCross.Binding.BindingContext;
using MvvmCross.Platforms.Android.Presenters.Attributes;
using Led.Common.Resources;
using Led.Common.ViewModels;

namespace Led.Droid.View.EditConfiguration
{
    using View = Android.Views.View;

    [MvxFragmentPresentation(typeof(MenuViewModel), Resource.Id.nav_config, addToBackStack: true)]
    [MvxFragmentPresentation(null, Resource.Id.nav_guide_detail, true, fragmentHostViewType: typeof(ConfigurationGuideView))]
    public class EditStringConfigurationRowView : BaseView<EditStringConfigurationRowViewModel>
    {
        bool _saveEnabled;
        IMenu _menu;

        protected override int LayoutResource => Resource.Layout.view_edit_string_configuration_row;
        protected override int? MenuResource => Resource.Menu.menu_save_settings;
        protected override bool ToolbarTitleVisible => false;
        protected override bool SecondaryToolbarTitleVisible => true;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = base.OnCreateView(inflater, container, savedInstanceState);

            var editText = view.FindViewById<EditText>(Resource.Id.valueEditText);
            // When both bounds are zero the field gets no input filter. For example, Min 0 and Max
            // 100 installs the filter with a maximum of 100.
            if (ViewModel.Min != 0 || ViewModel.Max != 0)
            {
                editText.SetFilters(new IInputFilter[] { new MinMaxFilter(0, ViewModel.Max, ViewModel.NumbersAfterComma, true, ViewModel.InclusiveMax) });
            }

            return view;
        }

        public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
        {
            base.OnCreateOptionsMenu(menu, inflater);
            // Kept so SaveEnabled can toggle the save item after the menu is created.
            _menu = menu;
        }

        public override void OnPrepareOptionsMenu(IMenu menu)
        {
            base.OnPrepareOptionsMenu(menu);
            // Applies any value the binding set before the menu existed.
            SaveEnabled = ViewModel.SaveEnabled;
            menu.FindItem(Resource.Id.save_settings_action).SetTitle(StringRes.Save);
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

        public bool SaveEnabled
        {
            get { return _saveEnabled; }
            set
            {
                _saveEnabled = value;
                // Without a menu or item, only the stored field changes.
                _menu?.FindItem(Resource.Id.save_settings_action)?.SetEnabled(value);
            }
        }

        protected override void Bind()
        {
            base.Bind();

            var set = this.CreateBindingSet<EditStringConfigurationRowView, EditStringConfigurationRowViewModel>();
            set.Bind(this)
                .For(v => v.SaveEnabled)
                .To(vm => vm.SaveEnabled);
            set.Apply();
        }
    }
}
