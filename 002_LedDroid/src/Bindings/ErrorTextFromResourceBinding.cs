using Led.Common.Resources;
using Led.Droid.Controls;
using MvvmCross.Platforms.Android.Binding.Target;

namespace Led.Droid.Bindings
{
    /// <summary>
    /// "ResourceErrorText": the error under the field from a StringRes key; an empty key clears it.
    /// </summary>
    public class ErrorTextFromResourceBinding : MvxAndroidTargetBinding<TextInputLayoutX, string>
    {
        public ErrorTextFromResourceBinding(TextInputLayoutX target)
            : base(target)
        {
        }

        protected override void SetValueImpl(TextInputLayoutX target, string value)
        {
            target.Error = string.IsNullOrEmpty(value) ? null : StringRes.ResourceManager.GetString(value, StringRes.Culture);
        }
    }
}
