using Android.Widget;
using MvvmCross.Platforms.Android.Binding.Target;

namespace Led.Droid.Bindings
{
    /// <summary>
    /// "Progress": the bar's progress, out of its android:max.
    /// </summary>
    public class ProgressBarValueBinding : MvxAndroidTargetBinding<ProgressBar, int>
    {
        public ProgressBarValueBinding(ProgressBar target)
            : base(target)
        {
        }

        protected override void SetValueImpl(ProgressBar target, int value)
        {
            target.Progress = value;
        }
    }
}
