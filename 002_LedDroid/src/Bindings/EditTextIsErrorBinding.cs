using Android.Content.Res;
using AndroidX.Core.Content;
using AndroidX.Core.View;
using Led.Droid.Controls;
using MvvmCross.Platforms.Android.Binding.Target;

namespace Led.Droid.Bindings
{
    /// <summary>
    /// "IsError": a refused value tints the field's underline red; a valid one gives it back its theme
    /// colour.
    /// </summary>
    public class EditTextIsErrorBinding : MvxAndroidTargetBinding<KeyboardHideableEditText, bool>
    {
        public EditTextIsErrorBinding(KeyboardHideableEditText target)
            : base(target)
        {
        }

        protected override void SetValueImpl(KeyboardHideableEditText target, bool value)
        {
            ViewCompat.SetBackgroundTintList(target, value
                ? ColorStateList.ValueOf(new Android.Graphics.Color(ContextCompat.GetColor(target.Context, Resource.Color.red)))
                : null);
        }
    }
}
