/*
 * Turns configuration field models into row view models and keeps each row's field in step with
 * edits. Create picks the row subclass from the field type through AutoMapper. The number-like
 * types share one class, and unlisted types get the base row. Each subclass overrides WriteValue
 * to set its own display state and then copy display text, plus a command value derived from it,
 * into the underlying field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using Led.Common.Enums;
using Led.Common.Model.Manager.DeviceSettings;

namespace Led.Common.ViewModels.EditConfiguration.ConfigurationRow
{
    public static class ConfigurationRowItemCreator
    {
        public static ConfigurationRowItemViewModel Create(ConfigurationFieldModel field)
        {
            // Number, StringNumber and StringIntNumber all map to the number row; any type without
            // a case gets the plain base row.
            switch (field.Type)
            {
                case TemplateFieldType.Time:
                    // Uses the static AutoMapper instance, so a mapping from
                    // ConfigurationFieldModel to each row type must already be configured before
                    // Create is called.
                    return Mapper.Map<ConfigurationRowTimerItemViewModel>(field);
                case TemplateFieldType.List:
                    return Mapper.Map<ConfigurationRowListItemViewModel>(field);
                case TemplateFieldType.Switch:
                    return Mapper.Map<ConfigurationRowSwitchItemViewModel>(field);
                case TemplateFieldType.Number:
                case TemplateFieldType.StringNumber:
                case TemplateFieldType.StringIntNumber:
                    return Mapper.Map<ConfigurationRowNumberItemViewModel>(field);
                default:
                    return Mapper.Map<ConfigurationRowItemViewModel>(field);
            }
        }
    }

    public class ConfigurationRowListItemViewModel : ConfigurationRowItemViewModel
    {
        public override void WriteValue(object value)
        {
            base.WriteValue(value);

            if (Field != null)
            {
                Field.DisplayValue = DisplayValue;

                // With possible values, the command value is taken from the entry whose display
                // text equals the new DisplayValue, and First throws if none matches. Without
                // them, the display text itself becomes the command value.
                if (Field.PossibleValues != null && Field.PossibleValues.Any())
                {
                    Field.CommandValue = Field.PossibleValues.First(x => x.DisplayValue == DisplayValue).CommandValue;
                }
                else
                {
                    Field.CommandValue = DisplayValue;
                }
            }
        }
    }

    public class ConfigurationRowNumberItemViewModel : ConfigurationRowItemViewModel
    {
        public DependencyType DependencyType { get; set; }
        public string Dependency { get; set; }

        public override void WriteValue(object value)
        {
            base.WriteValue(value);

            if (Field != null)
            {
                Field.DisplayValue = DisplayValue;
                // Number rows use the displayed text unchanged as the command value.
                Field.CommandValue = DisplayValue;
            }
        }
    }

    public class ConfigurationRowSwitchItemViewModel : ConfigurationRowItemViewModel
    {
        private bool _on;
        public bool On
        {
            get => _on;
            set
            {
                if (_on != value)
                {
                    _on = value;
                    RaisePropertyChanged(() => On);
                    // Each change to On publishes a SwitchChangedMessage through the messenger
                    // resolved from IoC; assigning the value it already has publishes nothing.
                    MvvmCross.Mvx.IoCProvider.Resolve<MvvmCross.Plugin.Messenger.IMvxMessenger>()
                        .Publish(new Messages.SwitchChangedMessage(this));
                }
            }
        }

        /// <summary>
        /// Updates the switch and notifies bindings without publishing SwitchChangedMessage, for
        /// state changes that subscribers must not react to.
        /// </summary>
        public void SetStateWithoutMessage(bool isOn)
        {
            _on = isOn;
            RaisePropertyChanged(() => On);
        }

        public override void WriteValue(object value)
        {
            base.WriteValue(value);
            
            if (Field != null)
            {
                Field.DisplayValue = DisplayValue;

                if (Field.PossibleValues != null && Field.PossibleValues.Any())
                {
                    Field.CommandValue = Field.PossibleValues.First(x => x.DisplayValue == DisplayValue).CommandValue;
                }
                else
                {
                    // Without possible values, the command value is the integer form of value,
                    // e.g. true gives "1" and false gives "0".
                    Field.CommandValue = Convert.ToInt32(value).ToString();
                }
            }

            // This goes through the On setter, so writing a state different from the current one
            // publishes SwitchChangedMessage.
            On = Convert.ToBoolean(value);
        }

        public override void SetMismatchValue(string displayValue)
        {
            // Text other than "true" or "false" (case-insensitive) is ignored and the base is not
            // called; valid text is shown as the localized On or Off label.
            if (bool.TryParse(displayValue, out var state))
            {
                base.SetMismatchValue(state ? Resources.StringRes.On : Resources.StringRes.Off);
            }
        }
    }

    public class ConfigurationRowTimerItemViewModel : ConfigurationRowItemViewModel
    {
        public override void WriteValue(object value)
        {
            // Unlike the other rows, this does not call the base WriteValue; value must be a
            // TimeSpan or the cast throws.
            var time = (TimeSpan)value;
            DisplayValue = Helper.TimeDisplayHelper.ToTimeSpanString(time);
            if (Field != null)
            {
                Field.DisplayValue = DisplayValue;
                // The command value is the total in the field's units, e.g. 1 h 2 min 30 s gives
                // 62.5 for Min and 3750 for Sec. Other units leave CommandValue unchanged.
                switch (Field.Units)
                {
                    case TimeUnits.Min:
                        Field.CommandValue = time.TotalMinutes.ToString();
                        break;
                    case TimeUnits.Sec:
                        Field.CommandValue = time.TotalSeconds.ToString();
                        break;
                }
            }
        }
    }
}
