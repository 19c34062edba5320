using Android.Widget;
using MvvmCross.Binding;
using MvvmCross.Platforms.Android.Binding.Target;

namespace Led.Droid.Bindings
{
    /// <summary>
    /// "CurrentValueInt": the picked value, both ways, for an int view-model value. Bind it after the
    /// minimum and maximum, because the picker keeps its value within them.
    /// </summary>
    public class NumberPickerValueIntBinding : MvxAndroidTargetBinding<NumberPicker, int>
    {
        public NumberPickerValueIntBinding(NumberPicker target)
            : base(target)
        {
        }

        public override MvxBindingMode DefaultMode => MvxBindingMode.TwoWay;

        protected override void SetValueImpl(NumberPicker target, int value)
        {
            target.Value = value;
        }

        public override void SubscribeToEvents()
        {
            var target = Target;
            if (target != null)
                target.ValueChanged += OnValueChanged;
        }

        private void OnValueChanged(object sender, NumberPicker.ValueChangeEventArgs args)
        {
            FireValueChanged(args.NewVal);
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
