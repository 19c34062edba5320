using Android.Widget;
using Led.Common.Resources;
using MvvmCross.Platforms.Android.Binding.Target;

namespace Led.Droid.Bindings
{
    /// <summary>
    /// "ResourceText" on a CheckBox: its label from a StringRes key.
    /// </summary>
    public class CheckBoxFromResourceBinding : MvxAndroidTargetBinding<CheckBox, string>
    {
        public CheckBoxFromResourceBinding(CheckBox target)
            : base(target)
        {
        }

        protected override void SetValueImpl(CheckBox target, string value)
        {
            target.Text = string.IsNullOrEmpty(value) ? string.Empty : StringRes.ResourceManager.GetString(value, StringRes.Culture);
        }
    }
}
