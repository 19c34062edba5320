/*
 * Maps an action type, and the state it was in when a command was tried, to the localized failure
 * message to show.
 */
using Led.Common.Resources;

namespace Led.Common.ViewModels.DeviceDetails
{
    public static class DeviceDetailsActionTypeExtension
    {
        public static string DisplayError(this DeviceDetailsActionType type, DeviceDetailsActionState state)
        {
            switch (type)
            {
                case DeviceDetailsActionType.Test:
                    switch (state)
                    {
                        case DeviceDetailsActionState.Idle: return StringRes.RunningTestFailed;
                        case DeviceDetailsActionState.Running: return StringRes.StopTestFailed;
                        // Disabled gets the same start-failure text as Idle, and any other state
                        // value falls to the generic Error text.
                        case DeviceDetailsActionState.Disabled: return StringRes.RunningTestFailed;
                        default: return StringRes.Error;
                    }
                case DeviceDetailsActionType.ManualRun:
                    switch (state)
                    {
                        case DeviceDetailsActionState.Idle: return StringRes.ManualRunFailed;
                        case DeviceDetailsActionState.Running: return StringRes.ManualStopFailed;
                        case DeviceDetailsActionState.Disabled: return StringRes.ManualRunFailed;
                        default: return StringRes.Error;
                    }
                // Diagnostics and any other type get an empty string here rather than an
                // exception, so callers receive no failure text for them.
                default:
                    return string.Empty;
            }

        }
    }
}
