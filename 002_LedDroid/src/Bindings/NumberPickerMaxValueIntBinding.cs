using Android.Widget;
using MvvmCross.Platforms.Android.Binding.Target;

namespace Led.Droid.Bindings
{
    /// <summary>
    /// "MaxValueInt": the largest value the picker offers, from an int view-model value.
    /// </summary>
    public class NumberPickerMaxValueIntBinding : MvxAndroidTargetBinding<NumberPicker, int>
    {
        public NumberPickerMaxValueIntBinding(NumberPicker target)
            : base(target)
        {
        }

        protected override void SetValueImpl(NumberPicker target, int value)
        {
            target.MaxValue = value;
        }
    }
}
