using Android.Graphics;
using Android.Widget;
using AndroidX.Core.Content;
using MvvmCross.Platforms.Android.Binding.Target;

namespace Led.Droid.Bindings
{
    /// <summary>
    /// "TextColor": the text of a selected row in the accent colour, otherwise in the text colour.
    /// </summary>
    public class TextViewSelectedBinding : MvxAndroidTargetBinding<TextView, bool>
    {
        public TextViewSelectedBinding(TextView target)
            : base(target)
        {
        }

        protected override void SetValueImpl(TextView target, bool value)
        {
            target.SetTextColor(new Color(ContextCompat.GetColor(target.Context, value ? Resource.Color.accent : Resource.Color.text)));
        }
    }
}
