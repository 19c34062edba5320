/*
 * Works out the effective limits, allowed options and switch availability of device configuration
 * rows from the current values of other fields. GetMinValue and GetMaxValue start from a row's own
 * Min and Max. For number rows, the DependencyType picks a direction, and the value of the field
 * named in Dependency replaces one bound. UpdateCurrentValueAccordingToMinMax uses both bounds to
 * pull the row's value back into range and write it. ResolvePossibleValues and
 * CheckIfSwitchCanOpened apply fixed rules keyed on field Ids and configuration properties. The
 * class keeps no state and reads only the configuration passed in.
 */
using System.Collections.Generic;
using System.Linq;
using Led.Common.Model;
using Led.Common.Model.Manager.DeviceSettings;
using Led.Common.ViewModels.EditConfiguration;
using Led.Common.ViewModels.EditConfiguration.ConfigurationRow;

namespace Led.Common.Helper
{
    public static class FieldDependencyResolver
    {
        /// <summary>
        /// Finds the field whose Id equals the row's Dependency and parses its CommandValue with
        /// the invariant culture; when no such field exists the result is 0, which callers treat as
        /// no bound.
        /// </summary>
        private static float GetBorderValue(DeviceConfigurationModel configuration,
            ConfigurationRowNumberItemViewModel numberItem)
        {
            var currentField = configuration.Fields.FirstOrDefault(x => x.Id == numberItem.Dependency);
            if (currentField != null)
            {
                currentField.CommandValue.TryParseInvariant(out float borderValue);
                return borderValue;
            }

            return 0;
        }

        public static float GetMaxValue(DeviceConfigurationModel configuration, ConfigurationRowItemViewModel item)
        {
            // Only Less and LessOrEqual cap the maximum: a Max of 100 with a dependency field
            // holding "30" gives 30. A border of 0 counts as absent, so a dependency value of
            // exactly 0 leaves item.Max in place.
            float maxValue = item.Max;
            if (item is ConfigurationRowNumberItemViewModel numberItem)
            {
                float borderValue;
                switch (numberItem.DependencyType)
                {
                    case DependencyType.LessOrEqual:
                    case DependencyType.Less:
                        borderValue = GetBorderValue(configuration, numberItem);
                        if (borderValue != 0)
                        {
                            maxValue = borderValue;
                        }

                        break;
                }
            }

            return maxValue;
        }

        public static float GetMinValue(DeviceConfigurationModel configuration, ConfigurationRowItemViewModel item)
        {
            // Only More and MoreOrEqual raise the minimum, and a border of 0 again leaves item.Min
            // unchanged.
            float minValue = item.Min;
            if (item is ConfigurationRowNumberItemViewModel numberItem)
            {
                float borderValue;
                switch (numberItem.DependencyType)
                {
                    case DependencyType.MoreOrEqual:
                    case DependencyType.More:
                        borderValue = GetBorderValue(configuration, numberItem);
                        if (borderValue != 0)
                        {
                            minValue = borderValue;
                        }

                        break;
                }
            }

            return minValue;
        }

        public static bool UpdateCurrentValueAccordingToMinMax(DeviceConfigurationModel configuration,
            ConfigurationRowItemViewModel item)
        {
            if (item is ConfigurationRowNumberItemViewModel numberItem && numberItem.DependencyType !=
                DependencyType.None)
            {
                var min = GetMinValue(configuration, item);
                var max = GetMaxValue(configuration, item);
                // An unparsable current value leaves the field untouched and returns false.
                if (numberItem.Field.CommandValue.TryParseInvariant(out float currentValue))
                {
                    switch (numberItem.DependencyType)
                    {
                        case DependencyType.Less:
                            // Less requires min <= value < max; anything else is reset to one
                            // below the border, e.g. min 0, max 30 and a current 45 become 29.
                            if (currentValue < min || currentValue >= max)
                            {
                                currentValue = max - 1;
                            }

                            break;
                        case DependencyType.LessOrEqual:
                            if (currentValue < min || currentValue > max)
                            {
                                currentValue = max - 1;
                            }

                            break;
                        case DependencyType.More:
                            // More requires min < value <= max; values outside that become one
                            // above the border, e.g. min 10 and a current 5 become 11.
                            if (currentValue <= min || currentValue > max)
                            {
                                currentValue = min + 1;
                            }

                            break;
                        case DependencyType.MoreOrEqual:
                            if (currentValue < min || currentValue > max)
                            {
                                currentValue = min + 1;
                            }

                            break;
                        default:
                            return false;
                    }

                    // Writes and returns true even when the value was already in range, so true
                    // means the row was checked, not that it changed.
                    item.WriteValue(currentValue);
                    return true;
                }
            }

            return false;
        }

        public static List<PossibleValueModel> ResolvePossibleValues(DeviceConfigurationModel configuration,
            ConfigurationFieldModel item)
        {
            // With LubricationStartType "0" the Paddle low-level option stays listed but is
            // disabled and carries an explanatory message.
            if (item.Id == "LowLevel" &&
                configuration.LubricationStartType == "0")
            {
                return item.PossibleValues.Where(x => !x.Disabled).Select(x =>
                    new PossibleValueModel
                    {
                        CommandValue = x.CommandValue,
                        DisplayValue = x.DisplayValue,
                        Enabled = x.CommandValue != "Paddle",
                        ErrorDescription = x.CommandValue == "Paddle" ? Resources.StringRes.Input4MachineCount : string.Empty,
                        Firmware = x.Firmware
                    }).ToList();
            }

            // The reverse pairing: when the low level type is Paddle, option "0" of field "14" is
            // disabled, so neither side can select that combination.
            if (item.Id == "14" &&
                configuration.LowLevelType == "Paddle")
            {
                return item.PossibleValues.Where(x => !x.Disabled).Select(x =>
                    new PossibleValueModel
                    {
                        CommandValue = x.CommandValue,
                        DisplayValue = x.DisplayValue,
                        Enabled = x.CommandValue != "0",
                        ErrorDescription = x.CommandValue == "0" ? Resources.StringRes.Input4PaddleLowLevel : string.Empty,
                        Firmware = x.Firmware
                    }).ToList();
            }

            // Every branch drops Disabled entries and builds new PossibleValueModel objects, so
            // the template's own list is not modified; here Enabled and ErrorDescription keep
            // their defaults.
            return item.PossibleValues.Where(x => !x.Disabled).Select(x => new PossibleValueModel
            {
                CommandValue = x.CommandValue,
                DisplayValue = x.DisplayValue,
                Firmware = x.Firmware
            }).ToList();
        }

        /// <summary>
        /// Returns false when the switch's counterpart setting sits at the boundary value checked
        /// below, and true for any other Id or value.
        /// </summary>
        public static bool CheckIfSwitchCanOpened(DeviceConfigurationModel configuration,
            ConfigurationRowSwitchItemViewModel item)
        {
            if (item.Id == "UseAlarmLevel")
            {
                if (configuration.WarningLevel == 1)
                {
                    return false;
                }
            }

            if (item.Id == "UseWarningCountThreshold")
            {
                if (configuration.AlarmCount == 1)
                {
                    return false;
                }
            }

            if (item.Id == "UseWarningLevel")
            {
                if (configuration.AlarmLevel == 100)
                {
                    return false;
                }
            }

            if (item.Id == "UseAlarmCountThreshold")
            {
                if (configuration.WarningCount == 99)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
