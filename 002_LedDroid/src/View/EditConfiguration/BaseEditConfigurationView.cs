using Android.Views;
using Led.Common.Resources;
using Led.Common.ViewModels.EditConfiguration;
using MvvmCross.Binding.BindingContext;

namespace Led.Droid.View.EditConfiguration
{
    /// <summary>
    /// Shared edit-configuration screen: the secondary title, and one menu item that is Edit in view mode
    /// and Save in edit mode (SaveOrEditCommand), enabled while editing only when SaveEnabled holds.
    /// </summary>
    public abstract class BaseEditConfigurationView<TViewModel, TParam> : BaseView<TViewModel>
        where TViewModel : BaseEditConfigurationViewModel<TParam>
        where TParam : EditConfigurationParameter
    {
        IMenu _menu;
        bool _isEditMode;
        bool _saveEnabled;

        protected override int? MenuResource => Resource.Menu.menu_save_settings;
        protected override bool ToolbarTitleVisible => false;
        protected override bool SecondaryToolbarTitleVisible => true;

        public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
        {
            base.OnCreateOptionsMenu(menu, inflater);
            _menu = menu;
        }

        public override void OnPrepareOptionsMenu(IMenu menu)
        {
            base.OnPrepareOptionsMenu(menu);
            // The bindings may have run before the menu existed, so the state is applied again here.
            _isEditMode = ViewModel.IsEditMode;
            _saveEnabled = ViewModel.SaveEnabled;
            UpdateMenuItem();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Resource.Id.save_settings_action)
            {
                ViewModel.SaveOrEditCommand.Execute(null);
                return true;
            }
            return base.OnOptionsItemSelected(item);
        }

        public bool IsEditMode
        {
            get => _isEditMode;
            set
            {
                _isEditMode = value;
                UpdateMenuItem();
            }
        }

        public bool SaveEnabled
        {
            get => _saveEnabled;
            set
            {
                _saveEnabled = value;
                UpdateMenuItem();
            }
        }

        private void UpdateMenuItem()
        {
            var item = _menu?.FindItem(Resource.Id.save_settings_action);
            if (item == null)
                return;

            item.SetTitle(_isEditMode ? StringRes.Save : StringRes.EditConfiguration);
            item.SetEnabled(!_isEditMode || _saveEnabled);
        }

        protected override void Bind()
        {
            base.Bind();

            var set = this.CreateBindingSet<BaseEditConfigurationView<TViewModel, TParam>, TViewModel>();
            set.Bind(this)
                .For(v => v.IsEditMode)
                .To(vm => vm.IsEditMode);
            set.Bind(this)
                .For(v => v.SaveEnabled)
                .To(vm => vm.SaveEnabled);
            set.Apply();
        }
    }
}
