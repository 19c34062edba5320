using Android.Widget;
using MvvmCross.Binding;
using MvvmCross.Platforms.Android.Binding.Target;

namespace Led.Droid.Bindings
{
    /// <summary>
    /// "CurrentValue": the picked value, both ways, for a double view-model value as a whole number.
    /// Bind it after the minimum and maximum, because the picker keeps its value within them.
    /// </summary>
    public class NumberPickerValueBinding : MvxAndroidTargetBinding<NumberPicker, double>
    {
        public NumberPickerValueBinding(NumberPicker target)
            : base(target)
        {
        }

        public override MvxBindingMode DefaultMode => MvxBindingMode.TwoWay;

        protected override void SetValueImpl(NumberPicker target, double value)
        {
            target.Value = (int)value;
        }

        public override void SubscribeToEvents()
        {
            var target = Target;
            if (target != null)
                target.ValueChanged += OnValueChanged;
        }

        private void OnValueChanged(object sender, NumberPicker.ValueChangeEventArgs args)
        {
            FireValueChanged((double)args.NewVal);
        }

        protected override void Dispose(bool isDisposing)
        {
            if (isDisposing)
            {
                var target = Target;
                if (target != null)
                    target.ValueChanged -= OnValueChanged;
            }
            base.Dispose(isDisposing);
        }
    }
}
