/*
 * Handles specific configuration field Ids that bypass the generic template flow.
 * AssignConfiguration pushes values from a DeviceConfigurationModel into matching template fields.
 * GetSkippingFields lists the fields to leave out for a given low level type. SetField copies an
 * incoming field value into a field list while keeping LLS tied to 0302. Every lookup goes by Id
 * string.
 */
using Led.Common.Model;
using Led.Common.Model.Manager.DeviceSettings;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Led.Common.Helper
{
    internal static class HardCodedFieldProcessing
    {
        public static void AssignConfiguration(ConfigurationFieldModel templateField, DeviceConfigurationModel
            deviceConfiguration)
        {
            // Ids not listed here are left as they are; boolean settings are written as "1" or "0"
            // through Convert.ToInt32.
            switch (templateField.Id)
            {
                case "PressureInputType":
                    templateField.WriteValue(deviceConfiguration.PressureInputType);
                    break;
                case "LowLevel":
                    templateField.WriteValue(deviceConfiguration.LowLevelType);
                    break;
                case "MachineCountUseTimeout":
                    templateField.WriteValue(Convert.ToInt32(deviceConfiguration.UseMachineCountTimer).ToString());
                    break;
                case "UseAlarmLevel":
                    templateField.WriteValue(Convert.ToInt32(deviceConfiguration.UseAlarmLevel).ToString());
                    break;
                case "UseWarningLevel":
                    templateField.WriteValue(Convert.ToInt32(deviceConfiguration.UseWarningLevel).ToString());
                    break;
                case "UseAlarmCountThreshold":
                    templateField.WriteValue(Convert.ToInt32(deviceConfiguration.UseAlarmCountThreshold).ToString());
                    break;
                case "UseWarningCountThreshold":
                    templateField.WriteValue(Convert.ToInt32(deviceConfiguration.UseWarningCountThreshold).ToString());
                    break;
            }
        }
        public static List<ConfigurationFieldModel> GetSkippingFields(List<ConfigurationFieldModel> fields, string lowLevelType)
        {
            List<ConfigurationFieldModel> result = new List<ConfigurationFieldModel>();
            // Each lookup uses First, so any listed Id missing from fields throws
            // InvalidOperationException; an unrecognised lowLevelType adds nothing here and only
            // the common entries below are returned.
            switch (lowLevelType)
            {
                case "Paddle":
                    result.Add(fields.First(x => x.Id == "0302"));
                    result.Add(fields.First(x => x.Id == "LLW"));
                    result.Add(fields.First(x => x.Id == "LLS"));
                    break;
                case "Sensor":
                    // Field 0304 is skipped only when field 14 holds something other than "0".
                    if (fields.First(x => x.Id == "14").CommandValue != "0")
                    {
                        result.Add(fields.First(x => x.Id == "0304"));
                    }
                    result.Add(fields.First(x => x.Id == "LLW"));
                    result.Add(fields.First(x => x.Id == "LLP"));
                    break;
                case "Switch":
                    if (fields.First(x => x.Id == "14").CommandValue != "0")
                    {
                        result.Add(fields.First(x => x.Id == "0304"));
                    }
                    result.Add(fields.First(x => x.Id == "LLP"));
                    result.Add(fields.First(x => x.Id == "LLS"));
                    break;

            }
            // 0303 and every ReadOnly field are skipped for all types; a ReadOnly field already
            // added above appears twice.
            result.Add(fields.First(x => x.Id == "0303"));

            result.AddRange(fields.Where(x => x.ReadOnly));
            return result;
        }

        public static bool SetField(this List<ConfigurationFieldModel> fields, ConfigurationFieldModel field)
        {
            var currentField = fields.FirstOrDefault(x => x.Id == field.Id);
            if (currentField != null)
            {
                // LLS is never written directly: the call returns true and leaves it alone, so its
                // value only changes through the 0302 mirror below.
                if (currentField.Id == "LLS")
                {
                    return true;
                }

                //This is weird, but no choice. According to doc, when we change LLT parameter we need to mirror changes to LLS parameter
                if (currentField.Id == "0302")
                {
                    fields.First(x => x.Id == "LLS").WriteValue(field.CommandValue);
                }

                // Returns false both after a normal update and when no field has a matching Id.
                currentField.UpdateValue(field);

            }

            return false;
        }
    }
}
