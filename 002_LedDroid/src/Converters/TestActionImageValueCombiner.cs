using System.Collections.Generic;
using System.Linq;
using Led.Common.ViewModels.DeviceDetails;
using MvvmCross.Binding;
using MvvmCross.Binding.Bindings.SourceSteps;
using MvvmCross.Binding.Combiners;

namespace Led.Droid.Converters
{
    /// <summary>
    /// "TestActionImage(Type, State)": the drawable of a device details action button. A running test or
    /// manual run shows the stop image; otherwise each action has its image, greyed while disabled.
    /// </summary>
    public class TestActionImageValueCombiner : MvxValueCombiner
    {
        public override bool TryGetValue(IEnumerable<IMvxSourceStep> steps, out object value)
        {
            var values = steps.Select(x => x.GetValue()).ToList();
            // Until both sources have a value the image stays as it is.
            if (values.Count != 2 || !(values[0] is DeviceDetailsActionType type) || !(values[1] is DeviceDetailsActionState state))
            {
                value = MvxBindingConstant.UnsetValue;
                return true;
            }

            value = DrawableFor(type, state);
            return true;
        }

        private static int DrawableFor(DeviceDetailsActionType type, DeviceDetailsActionState state)
        {
            if (state == DeviceDetailsActionState.Running)
                return Resource.Drawable.ic_action_stop;

            var disabled = state == DeviceDetailsActionState.Disabled;
            switch (type)
            {
                case DeviceDetailsActionType.Test:
                    return disabled ? Resource.Drawable.ic_action_test_disabled : Resource.Drawable.ic_action_test;
                case DeviceDetailsActionType.Diagnostics:
                    return disabled ? Resource.Drawable.ic_action_diagnostics_disabled : Resource.Drawable.ic_action_diagnostics;
                default:
                    return disabled ? Resource.Drawable.ic_action_manual_run_disabled : Resource.Drawable.ic_action_manual_run;
            }
        }
    }
}
