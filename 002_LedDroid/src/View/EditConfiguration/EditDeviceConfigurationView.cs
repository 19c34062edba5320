/*
 * Edits a basic device configuration on the shared edit-configuration base, shown in the
 * nav_config frame of the MenuViewModel screen and added to the back stack. The only thing it adds
 * is handling for the name field. A new EditTextDoneListener is set as both the click listener and
 * the editor-action listener in OnStart, and both listeners are cleared in OnStop.
 */
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;
using Led.Common.ViewModels.EditConfiguration;
using Led.Droid.Helpers;
using MvvmCross.Platforms.Android.Presenters.Attributes;
using Led.Common.ViewModels;

namespace Led.Droid.View.EditConfiguration
{
    using View = Android.Views.View;

    [MvxFragmentPresentation(typeof(MenuViewModel), Resource.Id.nav_config, addToBackStack: true)]
    public class EditDeviceConfigurationView : BaseEditConfigurationView<EditDeviceConfigurationViewModel, EditDeviceConfigurationParameter>
    {
        EditText _editText;

        protected override int LayoutResource => Resource.Layout.view_edit_basic_configuration;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = base.OnCreateView(inflater, container, savedInstanceState);
            _editText = view.FindViewById<EditText>(Resource.Id.nameEditText);
            return view;
        }

        public override void OnStart()
        {
            base.OnStart();
            var editorDoneListener = new EditTextDoneListener();
            _editText.SetOnClickListener(editorDoneListener);
            // The same listener instance handles both kinds of event.
            _editText.SetOnEditorActionListener(editorDoneListener);
        }

        public override void OnStop()
        {
            base.OnStop();
            _editText.SetOnClickListener(null);
            _editText.SetOnEditorActionListener(null);
        }
    }
}
