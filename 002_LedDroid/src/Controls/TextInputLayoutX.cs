using System;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Google.Android.Material.TextField;

namespace Led.Droid.Controls
{
    /// <summary>
    /// TextInputLayout that takes its error text from a StringRes key through the "ResourceErrorText"
    /// binding.
    /// </summary>
    [Register("led.droid.controls.TextInputLayoutX")]
    public class TextInputLayoutX : TextInputLayout
    {
        public TextInputLayoutX(Context context)
            : base(context)
        {
        }

        public TextInputLayoutX(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {
        }

        protected TextInputLayoutX(IntPtr javaReference, JniHandleOwnership transfer)
            : base(javaReference, transfer)
        {
        }
    }
}
