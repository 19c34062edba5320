using System;
using Led.Common.Enums;
using Led.Common.Helper;
using Led.Common.Model.Ble;
using Led.Common.Resources;
using MvvmCross.ViewModels;

namespace Led.Common.ViewModels.Devices
{
    /// <summary>
    /// Bindable state for one listed device. Each setter that feeds a computed property also raises
    /// change notifications for those computed properties. A new dependency needs its own
    /// RaisePropertyChanged call, or bound views will show stale values.
    /// </summary>
    public class DeviceItemViewModel : MvxNotifyPropertyChanged, IEquatable<DeviceItemViewModel>
    {
        private int _rssi;
        private string _name;
        private bool _isLowLevelEnabled;
        private int _lowLevel;
        private bool _isOnline;
        private DeviceStateEnum _deviceState;
        private string _firmwareVersion;
        private DateTimeOffset _lastConnectedTime;
        private bool _isLevelWarning;
        private bool _isConfigurationMismatch;
        private bool _isAlarm;

        /// <summary>
        /// Equals uses this as the first identity key. Guid.Empty counts as no id.
        /// </summary>
        public Guid BleId { get; set; }
        /// <summary>
        /// Equals falls back to this key when either side has no Bluetooth id. Null and empty count
        /// as no address.
        /// </summary>
        public string DeviceAddress { get; set; }
        public int Rssi
        {
            get => _rssi;
            set
            {
                SetProperty(ref _rssi, value);
                // RssiPercent has no setter, so its change notice is raised here whenever the raw
                // signal value is assigned.
                RaisePropertyChanged(() => RssiPercent);
            }
        }

        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        public string FirmwareVersion { get => _firmwareVersion; set => SetProperty(ref _firmwareVersion, value); }

        public string ModelName => "GLC X";

        public DateTimeOffset LastConnectedTime
        {
            get => _lastConnectedTime;
            set => SetProperty(ref _lastConnectedTime, value);
        }
        /// <summary>
        /// The last-connected time shows only for an offline device with no alarm, warning or
        /// mismatch text. For example, with IsOnline false and IsLevelWarning true, the warning
        /// text shows instead.
        /// </summary>
        public bool IsLastConnectedVisible => !IsOnline && string.IsNullOrEmpty(IncorrectStateString);

        public bool IsOnline
        {
            get => _isOnline;
            set
            {
                SetProperty(ref _isOnline, value);
                RaisePropertyChanged(() => IsLastConnectedVisible);
            }
        }

        public bool IsInSetupMode => DeviceState == DeviceStateEnum.Setup;

        public bool IsLowLevelEnabled
        {
            get => _isLowLevelEnabled;
            set
            {
                SetProperty(ref _isLowLevelEnabled, value);
                RaisePropertyChanged(() => ShowTankLevel);
            }
        }

        public int LowLevel
        {
            get => _lowLevel;
            set => SetProperty(ref _lowLevel, value);
        }

        /// <summary>
        /// The alarm state hides the tank level even when low-level monitoring is on. That is why
        /// both IsLowLevelEnabled and IsAlarm raise this property.
        /// </summary>
        public bool ShowTankLevel => IsLowLevelEnabled && !IsAlarm;

        public DeviceStateEnum DeviceState
        {
            get => _deviceState;
            set
            {
                // SetProperty skips its own notice when the value is unchanged, but the dependent
                // notices below are raised on every assignment.
                SetProperty(ref _deviceState, value);
                RaisePropertyChanged(() => IsInSetupMode);
                RaisePropertyChanged(() => IncorrectStateString);
                RaisePropertyChanged(() => IsLastConnectedVisible);
            }
        }

        public bool IsAlarm
        {
            get => _isAlarm;
            set
            {
                SetProperty(ref _isAlarm, value);
                RaisePropertyChanged(() => ShowTankLevel);
                RaisePropertyChanged(() => IncorrectStateString);
                RaisePropertyChanged(() => IsLastConnectedVisible);
            }
        }

        public bool IsLevelWarning
        {
            get => _isLevelWarning;
            set
            {
                SetProperty(ref _isLevelWarning, value);
                RaisePropertyChanged(() => IncorrectStateString);
                RaisePropertyChanged(() => IsLastConnectedVisible);
            }
        }

        /// <summary>
        /// Only one message is returned, by priority: alarm, then level warning, then configuration
        /// mismatch. With IsAlarm and IsLevelWarning both true, the alarm text wins. An empty
        /// string means no problem to show.
        /// </summary>
        public string IncorrectStateString
        {
            get
            {
                if (IsAlarm)
                {
                    return StringRes.Alarm;
                }

                if (IsLevelWarning)
                {
                    return StringRes.Warning;
                }
                if (IsConfigurationMismatch)
                {
                    return StringRes.ConfigurationMismatch;
                }
                return string.Empty;
            }
        }

        public bool IsConfigurationMismatch
        {
            get => _isConfigurationMismatch;
            set
            {
                SetProperty(ref _isConfigurationMismatch, value);
                RaisePropertyChanged(() => IncorrectStateString);
                RaisePropertyChanged(() => IsLastConnectedVisible);
            }
        }

        public string ConfigurationUpdateTime { get; set; }

        public int RssiPercent => RssiConverter.GetInPercent(Rssi);

        public string PinCode { get; set; }

        /// <summary>
        /// Any status report, even a null one, marks the device online and stamps the current UTC
        /// time. Only a non-null status updates the state flags. Name, FirmwareVersion, Rssi and
        /// IsConfigurationMismatch are left as they are.
        /// </summary>
        public void Update(DeviceStatusModel status)
        {
            IsOnline = true;
            // DateTime.UtcNow converts implicitly to a DateTimeOffset with a zero offset.
            LastConnectedTime = DateTime.UtcNow;
            if (status != null)
            {
                DeviceState = status.DeviceState;
                // The alarm flag is derived from the reported state rather than sent separately,
                // so it stays in step with DeviceState.
                IsAlarm = status.DeviceState == DeviceStateEnum.Alarm;
                IsLowLevelEnabled = status.IsLowLevelEnabled;
                IsLevelWarning = status.IsLevelWarning;
                LowLevel = status.LowLevel;
            }
        }

        /// <summary>
        /// Identity is compared by key, not by contents. If both items have Bluetooth ids, only the
        /// ids decide, and the addresses are ignored. Otherwise, if both have addresses, the
        /// addresses decide. Two distinct items lacking a shared kind of key are never equal, even
        /// if every other field matches.
        /// </summary>
        public bool Equals(DeviceItemViewModel other)
        {
            if (ReferenceEquals(null, other))
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            if (this.BleId != Guid.Empty && other.BleId != Guid.Empty)
            {
                return this.BleId == other.BleId;
            }

            if (!string.IsNullOrEmpty(DeviceAddress) && !string.IsNullOrEmpty(other.DeviceAddress))
            {
                return DeviceAddress == other.DeviceAddress;
            }


            return false;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // An exact type check keeps a derived instance from comparing equal to a base instance
            // through this overload.
            if (obj.GetType() != this.GetType())
            {
                return false;
            }

            return Equals((DeviceItemViewModel)obj);
        }

        /// <summary>
        /// The same for every item: Equals matches on the Bluetooth id or on the address alone,
        /// so two equal items need not share either one.
        /// </summary>
        public override int GetHashCode()
        {
            return 0;
        }
    }
}
