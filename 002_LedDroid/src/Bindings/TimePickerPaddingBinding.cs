using MvvmCross.Platforms.Android.Binding.Target;

namespace Led.Droid.Bindings
{
    /// <summary>
    /// "TimePaddingLeft": the left padding of a time picker column, in dp.
    /// </summary>
    public class TimePickerPaddingBinding : MvxAndroidTargetBinding<Android.Views.View, int>
    {
        public TimePickerPaddingBinding(Android.Views.View target)
            : base(target)
        {
        }

        protected override void SetValueImpl(Android.Views.View target, int value)
        {
            var left = (int)(value * target.Resources.DisplayMetrics.Density);
            target.SetPadding(left, target.PaddingTop, target.PaddingRight, target.PaddingBottom);
        }
    }
}
