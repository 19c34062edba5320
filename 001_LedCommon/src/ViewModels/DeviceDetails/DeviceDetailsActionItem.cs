/*
 * Backs one action button on the device details screen: the action type picks the localized label,
 * and the Enabled and IsRunning flags together set both that label and a three-way State. State
 * and Description are computed on each read, so each flag setter stores its own value and then
 * raises change notifications for the computed properties that depend on it.
 */
using System;
using MvvmCross.ViewModels;

namespace Led.Common.ViewModels.DeviceDetails
{
    public class DeviceDetailsActionItem : MvxNotifyPropertyChanged
    {
        private bool _isRunning;
        private bool _enabled = true;

        public DeviceDetailsActionItem(DeviceDetailsActionType type)
        {
            Type = type;
        }
        public string Description
        {
            get
            {
                switch (Type)
                {
                    case DeviceDetailsActionType.Test: return IsRunning ? Resources.StringRes.StopTest : Resources.StringRes.RunTest;
                    case DeviceDetailsActionType.Diagnostics: return Resources.StringRes.Diagnostics;
                    case DeviceDetailsActionType.ManualRun: return IsRunning ? Resources.StringRes.StopLubricating : Resources.StringRes.ManualRun;
                    default: throw new NotImplementedException();
                }
            }
        }
        public DeviceDetailsActionType Type { get; set; }
        /// <summary>
        /// Enabled is checked first, so a disabled item reports Disabled even while running;
        /// otherwise running gives Running and not running gives Idle.
        /// </summary>
        public DeviceDetailsActionState State { get => Enabled ? IsRunning ? DeviceDetailsActionState.Running : DeviceDetailsActionState.Idle : DeviceDetailsActionState.Disabled; }
        public bool Enabled
        {
            get => _enabled;
            set { SetProperty(ref _enabled, value); RaisePropertyChanged(() => State); }
        }
        public bool IsRunning
        {
            get => _isRunning;
            set { SetProperty(ref _isRunning, value); RaisePropertyChanged(() => State); RaisePropertyChanged(() => Description); }
        }
    }
}
