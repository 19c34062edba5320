using Android.Widget;
using MvvmCross.Platforms.Android.Binding.Target;

namespace Led.Droid.Bindings
{
    /// <summary>
    /// "MinValueInt": the smallest value the picker offers, from an int view-model value.
    /// </summary>
    public class NumberPickerMinValueIntBinding : MvxAndroidTargetBinding<NumberPicker, int>
    {
        public NumberPickerMinValueIntBinding(NumberPicker target)
            : base(target)
        {
        }

        protected override void SetValueImpl(NumberPicker target, int value)
        {
            target.MinValue = value;
        }
    }
}
