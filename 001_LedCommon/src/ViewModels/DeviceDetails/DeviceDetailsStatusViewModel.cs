/*
 * Turns a device's extended status and configuration into the label, value text and percentage of
 * the device details status panel. Update takes a target from the configuration according to the
 * device mode, or a fixed target in test state. It then derives the current value and Progress,
 * stamps LastConnected and broadcasts every property change. Title and DisplayedProgress are
 * computed on read, so an offline device shows its last-connected time instead of progress. While
 * online with no status yet, both are empty.
 */
using Led.Common.Converters;
using Led.Common.Enums;
using Led.Common.Model;
using Led.Common.Model.Ble;
using Led.Common.Resources;
using MvvmCross.ViewModels;
using System;

namespace Led.Common.ViewModels.DeviceDetails
{
    public class DeviceDetailsStatusViewModel : MvxNotifyPropertyChanged
    {
        private bool _isOnline;
        private bool _isAlarm;
        private string _alarmText;

        public DeviceExtendedStatusModel Status { get; set; }
        public string Title
        {
            get
            {
                // Offline is checked first, so the last-connected label shows even when a status
                // exists; test state then overrides every mode label.
                if (!IsOnline) return StringRes.LastConnected;
                if (Status == null) return string.Empty;
                if (Status.DeviceState == DeviceStateEnum.Test) return StringRes.Test;
                switch (Status.DeviceMode)
                {
                    case DeviceModeEnum.IdleTimer:
                    case DeviceModeEnum.PressureSwitch:
                    case DeviceModeEnum.RunTimer: return StringRes.TimeRemaining;
                    case DeviceModeEnum.PressureSensor: return StringRes.CurrentTargetPressure;
                    case DeviceModeEnum.Cycle: return StringRes.CyclesRemaining;
                    case DeviceModeEnum.MachineCount: return StringRes.CountRemaining;
                    default: throw new NotImplementedException();
                }
            }
        }
        public uint CurrentValue { get; set; }
        public uint TargetValue { get; set; }
        public string DisplayedProgress
        {
            get
            {
                if (!IsOnline)
                {
                    // A year of 1 or less means LastConnected still holds DateTime's default
                    // value, so Never is shown instead of a date.
                    return LastConnected.Year <= 1 ? StringRes.Never : DateTimeToLocalStringHelper.ConvertToDateString(LastConnected);
                }
                if (Status == null) return string.Empty;
                if (Status.DeviceState == DeviceStateEnum.Test) return $"{CurrentValue}/ {TargetValue}";
                switch (Status.DeviceMode)
                {
                    case DeviceModeEnum.IdleTimer:
                    case DeviceModeEnum.PressureSwitch:
                    // Timer modes hold seconds and show whole minutes by integer division, so a
                    // remaining 125 shows as 2 followed by the lowercased Min text.
                    case DeviceModeEnum.RunTimer: return $"{CurrentValue / 60} {StringRes.Min.ToLower()}";
                    case DeviceModeEnum.PressureSensor:
                    case DeviceModeEnum.Cycle: return $"{CurrentValue}/ {TargetValue}";
                    case DeviceModeEnum.MachineCount: return CurrentValue.ToString();
                    default: throw new NotImplementedException();
                }
            }
        }
        public int Progress { get; set; }
        public bool IsOnline
        {
            get => _isOnline;
            // Raises every property, since Title and DisplayedProgress both branch on IsOnline.
            set { SetProperty(ref _isOnline, value); RaiseAllPropertiesChanged(); }
        }
        public DateTime LastConnected { get; set; }

        public void Update(DeviceExtendedStatusModel status, DeviceConfigurationModel configuration)
        {
            Status = status;
            // Test state ignores both the mode and the configuration. The target is fixed at 10
            // and FirstValue is the count reached, so 3 gives Progress 30 and the text 3/ 10.
            if (status.DeviceState == DeviceStateEnum.Test)
            {
                TargetValue = 10;
                CurrentValue = status.FirstValue;
                Progress = (int)((float)(100 * CurrentValue) / TargetValue);
            }
            else
            {
                // In sensor and cycle modes, CurrentValue is FirstValue itself. The timer, switch
                // and count modes treat FirstValue as elapsed: they show the remaining amount from
                // GetCurrentValue but base Progress on the elapsed FirstValue.
                switch (status.DeviceMode)
                {
                    case DeviceModeEnum.PressureSensor:
                        {
                            TargetValue = (uint)configuration.PressureSensorThreshold;
                            CurrentValue = status.FirstValue;
                            Progress = (int)((float)(100 * CurrentValue) / TargetValue);
                        }
                        break;
                    case DeviceModeEnum.PressureSwitch:
                        {
                            TargetValue = (uint)configuration.PressureTimeout;
                            CurrentValue = GetCurrentValue(TargetValue, status.FirstValue);
                            // With a timeout of 300 and a FirstValue of 120, CurrentValue is 180
                            // remaining and Progress is 40.
                            Progress = (int)((float)(100 * status.FirstValue) / TargetValue);
                        }
                        break;
                    case DeviceModeEnum.Cycle:
                        {
                            TargetValue = (uint)configuration.CycleThreshold;
                            CurrentValue = status.FirstValue;
                            Progress = (int)((float)(100 * CurrentValue) / TargetValue);
                        }
                        break;
                    case DeviceModeEnum.RunTimer:
                        {
                            TargetValue = (uint)configuration.LubricationEndTimeout;
                            CurrentValue = GetCurrentValue(TargetValue, status.FirstValue);
                            Progress = (int)((float)(100 * status.FirstValue) / TargetValue);
                        }
                        break;
                    case DeviceModeEnum.MachineCount:
                        {
                            TargetValue = (uint)configuration.MachineCountThreshold;
                            CurrentValue = GetCurrentValue(TargetValue, status.FirstValue);
                            Progress = (int)((float)(100 * status.FirstValue) / TargetValue);
                        }
                        break;
                    case DeviceModeEnum.IdleTimer:
                        {
                            TargetValue = (uint)configuration.LubricationStartTimeoutInSeconds;
                            CurrentValue = GetCurrentValue(TargetValue, status.FirstValue);
                            Progress = (int)((float)(100 * status.FirstValue) / TargetValue);
                        }
                        break;
                }
            }
            // Each update counts as a contact, and the time is kept in UTC for the offline
            // display.
            LastConnected = DateTime.UtcNow;
            // CurrentValue, TargetValue, Progress and LastConnected do not notify on their own, so
            // one broadcast refreshes every binding after all of them are set.
            RaiseAllPropertiesChanged();
        }
        /// <summary>
        /// Returns how much of the target is left, clamped at zero so the unsigned subtraction
        /// cannot wrap; a target of 300 and a value of 400 give 0.
        /// </summary>
        private uint GetCurrentValue(uint targetValue, uint value)
        {
            return targetValue < value ? 0 : targetValue - value;
        }
    }
}
