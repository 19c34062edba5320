using System;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views;
using AndroidX.AppCompat.Widget;

namespace Led.Droid.Controls
{
    /// <summary>
    /// Text field that gives up its focus when back closes the keyboard; EditTextDoneListener does the
    /// same for Done. It is the target of the "IsError" binding.
    /// </summary>
    [Register("led.droid.controls.KeyboardHideableEditText")]
    public class KeyboardHideableEditText : AppCompatEditText
    {
        public KeyboardHideableEditText(Context context)
            : base(context)
        {
        }

        public KeyboardHideableEditText(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {
        }

        protected KeyboardHideableEditText(IntPtr javaReference, JniHandleOwnership transfer)
            : base(javaReference, transfer)
        {
        }

        public override bool OnKeyPreIme(Keycode keyCode, KeyEvent e)
        {
            if (keyCode == Keycode.Back && e.Action == KeyEventActions.Up)
            {
                ClearFocus();
            }
            return base.OnKeyPreIme(keyCode, e);
        }
    }
}
