using Google.Android.Material.TextField;
using Led.Common.Resources;
using MvvmCross.Platforms.Android.Binding.Target;

namespace Led.Droid.Bindings
{
    /// <summary>
    /// "ResourceHint" on a TextInputLayout, whose floating label is its hint.
    /// </summary>
    public class TextInputHintFromResourceBinding : MvxAndroidTargetBinding<TextInputLayout, string>
    {
        public TextInputHintFromResourceBinding(TextInputLayout target)
            : base(target)
        {
        }

        protected override void SetValueImpl(TextInputLayout target, string value)
        {
            target.Hint = string.IsNullOrEmpty(value) ? string.Empty : StringRes.ResourceManager.GetString(value, StringRes.Culture);
        }
    }
}
