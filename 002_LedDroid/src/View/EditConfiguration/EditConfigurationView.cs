/*
 * Shows an editable configuration as an expandable list with a footer and a text field, on top of
 * BaseEditConfigurationView. The footer view is known only after the recycler view binds its
 * footer holder. Until then FooterVisible, which is bound to the inverse of IsEditMode, does
 * nothing, and FooterViewHolderBound applies the current state once the footer exists. The footer
 * handler and the edit-text listeners are attached in OnStart and removed in OnStop.
 */
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using Led.Common.ViewModels.EditConfiguration;
using Led.Droid.Controls;
using Led.Droid.Helpers;
using MvvmCross.Binding.BindingContext;
using MvvmCross.AdvancedRecyclerView;
using MvvmCross.Platforms.Android.Presenters.Attributes;
using Led.Common.Converters;
using Led.Common.ViewModels;

namespace Led.Droid.View.EditConfiguration
{
    using View = Android.Views.View;

    [MvxFragmentPresentation(typeof(MenuViewModel), Resource.Id.nav_config, addToBackStack: true)]
    public class EditConfigurationView : BaseEditConfigurationView<EditConfigurationViewModel, EditConfigurationParameter>
    {
        MvxAdvancedExpandableRecyclerView _recyclerView;
        /// <summary>
        /// Set on the first footer bind and replaced on each later one; null before that.
        /// </summary>
        View _footer;
        KeyboardHideableEditText _editText;

        protected override int LayoutResource => Resource.Layout.view_edit_configuration;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = base.OnCreateView(inflater, container, savedInstanceState);

            _recyclerView = view.FindViewById<MvxAdvancedExpandableRecyclerView>(Resource.Id.recyclerView);
            _editText = view.FindViewById<KeyboardHideableEditText>(Resource.Id.editText);

            // Gives the field a text keyboard and a Done action key.
            _editText.SetRawInputType(InputTypes.ClassText);
            _editText.ImeOptions = Android.Views.InputMethods.ImeAction.Done;

            return view;
        }
        
        public override void OnStart()
        {
            base.OnStart();
            _recyclerView.MvxFooterViewHolderBound += FooterViewHolderBound;
            // A new listener is created on each start, and OnStop clears both listener slots so
            // the old one is no longer referenced.
            var editorDoneListener = new EditTextDoneListener();
            _editText.SetOnClickListener(editorDoneListener);
            _editText.SetOnEditorActionListener(editorDoneListener);
        }

        public override void OnStop()
        {
            base.OnStop();
            _recyclerView.MvxFooterViewHolderBound -= FooterViewHolderBound;
            _editText.SetOnClickListener(null);
            _editText.SetOnEditorActionListener(null);
        }

        void FooterViewHolderBound(MvvmCross.DroidX.RecyclerView.Model.MvxViewHolderBoundEventArgs obj)
        {
            _footer = obj.Holder.ItemView;
            // Catches up with IsEditMode, because binding updates made before the footer existed
            // had no effect. For example, IsEditMode true hides the footer (Gone).
            FooterVisible = !ViewModel.IsEditMode;
        }
        
        protected override void Bind()
        {
            base.Bind();

            var set = this.CreateBindingSet<EditConfigurationView, EditConfigurationViewModel>();
            set.Bind(this)
                .For(v => v.FooterVisible)
                .To(vm => vm.IsEditMode).WithConversion<InverseBoolConverter>();
            set.Apply();
        }

        public bool FooterVisible
        {
            // Reads false while no footer has been bound.
            get => _footer != null && _footer.Visibility == ViewStates.Visible;
            set
            {
                if (_footer != null)
                {
                    // Gone removes the footer from the layout instead of leaving empty space.
                    _footer.Visibility = value ? ViewStates.Visible : ViewStates.Gone;
                }
            }
        }
    }
}
