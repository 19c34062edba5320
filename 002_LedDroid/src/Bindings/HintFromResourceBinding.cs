using Android.Widget;
using Led.Common.Resources;
using MvvmCross.Platforms.Android.Binding.Target;

namespace Led.Droid.Bindings
{
    /// <summary>
    /// "ResourceHint": the hint from a StringRes key.
    /// </summary>
    public class HintFromResourceBinding : MvxAndroidTargetBinding<EditText, string>
    {
        public HintFromResourceBinding(EditText target)
            : base(target)
        {
        }

        protected override void SetValueImpl(EditText target, string value)
        {
            target.Hint = string.IsNullOrEmpty(value) ? string.Empty : StringRes.ResourceManager.GetString(value, StringRes.Culture);
        }
    }
}
