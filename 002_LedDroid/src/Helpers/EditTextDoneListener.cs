using Android.Content;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;

namespace Led.Droid.Helpers
{
    /// <summary>
    /// For a text field: Done hides the keyboard and takes the focus away; a tap on the field brings
    /// the keyboard back.
    /// </summary>
    public class EditTextDoneListener : Java.Lang.Object, Android.Views.View.IOnClickListener, TextView.IOnEditorActionListener
    {
        public void OnClick(Android.Views.View v)
        {
            Keyboard(v).ShowSoftInput(v, ShowFlags.Implicit);
        }

        public bool OnEditorAction(TextView v, ImeAction actionId, KeyEvent e)
        {
            if (actionId != ImeAction.Done)
                return false;

            Keyboard(v).HideSoftInputFromWindow(v.WindowToken, HideSoftInputFlags.None);
            v.ClearFocus();
            return true;
        }

        private static InputMethodManager Keyboard(Android.Views.View v)
        {
            return (InputMethodManager)v.Context.GetSystemService(Context.InputMethodService);
        }
    }
}
