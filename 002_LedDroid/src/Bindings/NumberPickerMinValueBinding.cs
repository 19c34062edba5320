using Android.Widget;
using MvvmCross.Platforms.Android.Binding.Target;

namespace Led.Droid.Bindings
{
    /// <summary>
    /// "MinValue": the smallest value the picker offers, from a double view-model value, as a whole
    /// number.
    /// </summary>
    public class NumberPickerMinValueBinding : MvxAndroidTargetBinding<NumberPicker, double>
    {
        public NumberPickerMinValueBinding(NumberPicker target)
            : base(target)
        {
        }

        protected override void SetValueImpl(NumberPicker target, double value)
        {
            target.MinValue = (int)value;
        }
    }
}
