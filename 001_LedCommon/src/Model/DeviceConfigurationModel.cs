/*
 * Wraps a device's list of configuration fields and reads typed settings from it by looking up
 * fixed field ids. Each lookup either parses the field's CommandValue as a float or returns its
 * text. Threshold properties pair with Use* flags, which are true only when the parsed value is
 * above zero. ReadableFields and WriteableFields filter the same list against a device firmware
 * version, and MergeTemplateWithValues folds incoming fields into it through
 * HardCodedFieldProcessing. Fields must be set and must hold the looked-up ids before any derived
 * property is read, because each lookup uses First and throws when no field matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Led.Common.Enums;
using Led.Common.Helper;
using Led.Common.Model.Ble;
using Led.Common.Model.Manager.DeviceSettings;
using Newtonsoft.Json;

namespace Led.Common.Model
{
    public class DeviceConfigurationModel
    {
        /// <summary>
        /// Keeps the caller's list itself rather than a copy, so later changes to that list show
        /// through every property.
        /// </summary>
        public DeviceConfigurationModel(List<ConfigurationFieldModel> fields)
        {
            Fields = fields;
        }

        /// <summary>
        /// Leaves Fields null; the JSON deserializer in Clone builds through this constructor and
        /// then sets Fields from the data.
        /// </summary>
        public DeviceConfigurationModel() { }

        public Guid ConfigurationId { get; set; }
        public string ConfigurationName { get; set; }
        public List<ConfigurationFieldModel> Fields { get; set; }

        /// <summary>
        /// Field 08 is checked first: a CommandValue of "4" gives Paddle whatever field 0302 holds,
        /// and 0302 is looked up only otherwise. There "5" gives Switch and anything else gives
        /// Sensor; for example, 08="2" with 0302="5" gives Switch.
        /// </summary>
        public string LowLevelType
        {
            get
            {
                if (Fields.First(x => x.Id == "08").CommandValue == "4")
                {
                    return "Paddle";
                }
                else if (Fields.First(x => x.Id == "0302").CommandValue == "5")
                {
                    return "Switch";
                }
                else
                {
                    return "Sensor";
                }
            }
        }

        public string PressureInputType
        {
            get
            {
                if (Fields.First(x => x.Id == "0301").CommandValue == "5")
                {
                    return "Switch";
                }
                else
                {
                    return "Sensor";
                }
            }
        }
        public bool UseMachineCountTimer
        {
            get
            {
                // The success flag of TryParseInvariant is ignored here and in the float
                // properties below, so the value used is whatever that call leaves in its out
                // variable.
                StringExtensions.TryParseInvariant(Fields.First(x => x.Id == "31").CommandValue, out float machineCountTimerThreshold);
                return machineCountTimerThreshold > 0;
            }
        }

        public bool UseAlarmCountThreshold
        {
            get
            {
                return AlarmCount > 0;
            }
        }
        public float AlarmCount
        {
            get
            {
                StringExtensions.TryParseInvariant(Fields.First(x => x.Id == "30").CommandValue, out float alarmCountThreshold);
                return alarmCountThreshold;
            }
        }

        public bool UseWarningCountThreshold
        {
            get
            {
                return WarningCount > 0;
            }
        }
        public float WarningCount
        {
            get
            {
                StringExtensions.TryParseInvariant(Fields.First(x => x.Id == "06").CommandValue, out float WarningCountThreshold);
                return WarningCountThreshold;
            }
        }
        public bool UseWarningLevel
        {
            get
            {
                return WarningLevel > 0;
            }
        }
        public float WarningLevel
        {
            get
            {
                StringExtensions.TryParseInvariant(Fields.First(x => x.Id == "05").CommandValue, out float WarningLevel);
                return WarningLevel;
            }
        }
        public bool UseAlarmLevel
        {
            get
            {
                return AlarmLevel > 0;
            }
        }
        public float AlarmLevel
        {
            get
            {
                StringExtensions.TryParseInvariant(Fields.First(x => x.Id == "09").CommandValue, out float value);
                return value;
            }           
        }
        public string LubricationDisplayedEndType
        {
            get
            {
                return Fields.First(x => x.Id == "21").DisplayValue;
            }
        }

        public string LubricationDisplayedStartType
        {
            get
            {
                return Fields.First(x => x.Id == "14").DisplayValue;
            }
        }

        public string LubricationStartType
        {
            get
            {
               return Fields.First(x => x.Id == "14").CommandValue;
            }
        }

        public float PressureSensorThreshold
        {
            get
            {
                StringExtensions.TryParseInvariant(Fields.First(x => x.Id == "17").CommandValue, out float pressureSensorThreshold);
                return pressureSensorThreshold;
            }
        }

        public float PressureTimeout
        {
            get
            {
                StringExtensions.TryParseInvariant(Fields.First(x => x.Id == "19").CommandValue, out float pressureTimeout);
                return pressureTimeout;
            }
        }

        public float CycleThreshold
        {
            get
            {
                StringExtensions.TryParseInvariant(Fields.First(x => x.Id == "16").CommandValue, out float cycleThreshold);
                return cycleThreshold;
            }
        }

        public float LubricationEndTimeout
        {
            get
            {
                StringExtensions.TryParseInvariant(Fields.First(x => x.Id == "20").CommandValue, out float lubricationEndTimeout);
                return lubricationEndTimeout;
            }
        }

        public float MachineCountThreshold
        {
            get
            {
                StringExtensions.TryParseInvariant(Fields.First(x => x.Id == "11").CommandValue, out float machineCountThreshold);
                return machineCountThreshold;
            }
        }

        /// <summary>
        /// Field 13's value is scaled by its Units: 2 with Min gives 120, and 1.5 with Hours gives
        /// 5400. Sec and any other unit return the value unchanged.
        /// </summary>
        public float LubricationStartTimeoutInSeconds
        {
            get
            {
                var timeSetting = Fields.First(x => x.Id == "13");
                StringExtensions.TryParseInvariant(timeSetting.CommandValue, out float machineLubricationStartValue);
                switch (timeSetting.Units)
                {
                    case TimeUnits.Hours:
                        return machineLubricationStartValue * 3600; // convert to seconds;
                    case TimeUnits.Min:
                        return machineLubricationStartValue * 60; // convert to seconds;
                    case TimeUnits.Sec:
                        return machineLubricationStartValue;
                    default:
                        return machineLubricationStartValue;
                }
            }
        }


        /// <summary>
        /// A field is kept when Hidden is not true (null counts as visible), it is not WriteOnly,
        /// and its Firmware is not newer than deviceVersion.
        /// </summary>
        public List<ConfigurationFieldModel> ReadableFields(FirmwareVersion deviceVersion)
        {
            return Fields.Where(x =>
            {
                var hidden = x.Hidden.HasValue && x.Hidden.Value;
                return !hidden && !x.WriteOnly && x.Firmware <= deviceVersion;
            })
                .ToList();
        }

        /// <summary>
        /// Starts from the list that HardCodedFieldProcessing picks for the current LowLevelType,
        /// so field 08, and possibly 0302, must exist. It then also skips fields newer than
        /// deviceVersion. Unlike ReadableFields, it does not check Hidden or WriteOnly.
        /// </summary>
        public List<ConfigurationFieldModel> WriteableFields(FirmwareVersion deviceVersion)
        {
            var selectedFieldsForSkipping = HardCodedFieldProcessing.GetSkippingFields(Fields, LowLevelType);

            foreach (var configuration in Fields)
            {
                if (configuration.Firmware > deviceVersion)
                {
                    selectedFieldsForSkipping.Add(configuration);
                }
            }

            // Removes from a copy so that Fields keeps every entry. Remove matches by reference
            // and drops only the first occurrence, so a field listed twice for skipping is simply
            // not found the second time.
            var readFields = new List<ConfigurationFieldModel>(Fields);
            foreach (var skipField in selectedFieldsForSkipping)
            {
                readFields.Remove(skipField);
            }

            return readFields;
        }


        /// <summary>
        /// Expands each incoming field with FlattenConfiguration and hands every resulting field,
        /// together with this model's Fields, to HardCodedFieldProcessing.SetField; the incoming
        /// list itself is not stored.
        /// </summary>
        public void MergeTemplateWithValues(List<ConfigurationFieldModel> fields)
        {
            foreach (var field in fields)
            {
                var listFields = field.FlattenConfiguration();
                foreach (var configurationFieldModel in listFields)
                {
                    HardCodedFieldProcessing.SetField(Fields, configurationFieldModel);
                }
            }
        }

        /// <summary>
        /// Makes a deep copy through a Json.NET round trip. Serializing also reads every get-only
        /// property, so all the field ids those properties look up must be present. Their computed
        /// values are dropped on the way back because they have no setter.
        /// </summary>
        public DeviceConfigurationModel Clone()
        {
            return JsonConvert.DeserializeObject<DeviceConfigurationModel>(JsonConvert.SerializeObject(this));
        }
    }

    /// <summary>
    /// Outcome of a CustomPromptConfig validation: whether the input is rejected and the text to
    /// show.
    /// </summary>
    public class PromptValidateResult
    {
        public bool IsError { get; set; }

        public string ErrorText { get; set; }
    }
}
