using Android.Graphics;
using Android.Widget;
using AndroidX.Core.Content;
using Led.Common.Model.Diagnostics;
using MvvmCross.Platforms.Android.Binding.Target;

namespace Led.Droid.Bindings
{
    /// <summary>
    /// "DiagnosticsTextColor": an error in red and an event in orange, as the event log rows show them.
    /// </summary>
    public class TextDiagnosticsTypeColorBinding : MvxAndroidTargetBinding<TextView, DiagnosticsEventType>
    {
        public TextDiagnosticsTypeColorBinding(TextView target)
            : base(target)
        {
        }

        protected override void SetValueImpl(TextView target, DiagnosticsEventType value)
        {
            target.SetTextColor(new Color(ContextCompat.GetColor(target.Context,
                value == DiagnosticsEventType.Error ? Resource.Color.red : Resource.Color.orange)));
        }
    }
}
