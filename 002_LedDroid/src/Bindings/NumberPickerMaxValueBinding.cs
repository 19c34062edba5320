using Android.Widget;
using MvvmCross.Platforms.Android.Binding.Target;

namespace Led.Droid.Bindings
{
    /// <summary>
    /// "MaxValue": the largest value the picker offers, from a double view-model value, as a whole
    /// number.
    /// </summary>
    public class NumberPickerMaxValueBinding : MvxAndroidTargetBinding<NumberPicker, double>
    {
        public NumberPickerMaxValueBinding(NumberPicker target)
            : base(target)
        {
        }

        protected override void SetValueImpl(NumberPicker target, double value)
        {
            target.MaxValue = (int)value;
        }
    }
}
