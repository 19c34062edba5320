using Android.Widget;
using Led.Common.Resources;
using MvvmCross.Platforms.Android.Binding.Target;

namespace Led.Droid.Bindings
{
    /// <summary>
    /// "ResourceText": the bound value is a StringRes key, and the view shows its text in the current
    /// language.
    /// </summary>
    public class TextFromResourceBinding : MvxAndroidTargetBinding<TextView, string>
    {
        public TextFromResourceBinding(TextView target)
            : base(target)
        {
        }

        protected override void SetValueImpl(TextView target, string value)
        {
            target.Text = string.IsNullOrEmpty(value) ? string.Empty : StringRes.ResourceManager.GetString(value, StringRes.Culture);
        }
    }
}
