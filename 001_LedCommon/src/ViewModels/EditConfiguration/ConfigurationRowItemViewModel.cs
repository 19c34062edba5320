/*
 * One bindable setting row, holding the field's id, type, limits, possible values and displayed
 * value. CanEdit is true only when the row is in edit mode, is not read-only and is allowed by
 * firmware. Setting either IsInEditMode or FirmwareEnabled also raises a change for CanEdit.
 * Comparison screens store the remote value through SetMismatchValue.
 */
using System.Collections.Generic;
using Led.Common.Enums;
using Led.Common.Model.Ble;
using Led.Common.Model.Manager.DeviceSettings;
using MvvmCross.ViewModels;

namespace Led.Common.ViewModels.EditConfiguration
{
    public class ConfigurationRowItemViewModel : MvxNotifyPropertyChanged
    {

        public string Id { get; set; }

        public string Name { get; set; }

        public TemplateFieldType Type { get; set; }

        public List<PossibleValueModel> PossibleValues { get; set; }

        public int Max { get; set; }

        public int Min { get; set; }

        private string _displayValue;

        public string DisplayValue
        {
            get { return _displayValue; }
            set
            {
                SetProperty(ref _displayValue, value);
            }
        }

        public virtual void WriteValue(object value)
        {
            // Throws on a null value. Subclasses can override this to format the value
            // differently.
            DisplayValue = value.ToString();
        }

        public bool ReadOnly { get; set; }

        private bool _isInEditMode;

        public bool IsInEditMode
        {
            get { return _isInEditMode; }
            set
            {
                SetProperty(ref _isInEditMode, value);
                // CanEdit is computed from other properties, so it has to be raised by hand
                // whenever one of its inputs changes.
                RaisePropertyChanged(()=> CanEdit);
            }
        }

        /// <summary>
        /// Starts as true, so a row can be edited until firmware support is explicitly turned off.
        /// </summary>
        private bool _firmwareEnabled = true;

        public FirmwareVersion Firmware { get; set; }

        public bool FirmwareEnabled
        {
            get { return _firmwareEnabled; }
            set
            {
                SetProperty(ref _firmwareEnabled, value);
                RaisePropertyChanged(() => CanEdit);
            }
        }

        public bool CanEdit => IsInEditMode && !ReadOnly && FirmwareEnabled;

        public ConfigurationFieldModel Field { get; set; }


        /// <summary>
        /// Stays null for rows that match the remote configuration.
        /// </summary>
        public string ConfigurationMismatchValue { get; private set; }


        public virtual void SetMismatchValue(string displayValue)
        {
            ConfigurationMismatchValue = displayValue;
        }
    }
}
