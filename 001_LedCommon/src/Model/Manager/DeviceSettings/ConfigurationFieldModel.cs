/*
 * Describes one configurable device setting and the options it may take, and keeps its raw
 * CommandValue and readable DisplayValue in step. SetDefaultIfNotExists merges template defaults
 * into a stored field. WriteValue sets a new command value and derives the display text from the
 * field's Type, its options and its Units.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Led.Common.Model.Ble;
using Led.Common.Enums;
using Led.Common.Helper;

namespace Led.Common.Model.Manager.DeviceSettings
{
    /// <summary>
    /// One selectable option of a field, matched by its CommandValue; it can carry its own Fields
    /// list and a Firmware value.
    /// </summary>
    public class ConfigurationTemplateModel
    {
        public List<ConfigurationFieldModel> Fields { get; set; }
        public string DisplayValue { get; set; }
        public string Title { get; set; }
        public string CommandValue { get; set; }
        public bool Disabled { get; set; }
        public FirmwareVersion Firmware { get; set; }
    }

    public class ConfigurationFieldModel
    {
        public string Id { get; set; }
        public string MessageId { get; set; }
        public string Name { get; set; }
        public string Header { get; set; }
        public TemplateFieldType Type { get; set; }
        public int Min { get; set; } 
        public int Max { get; set; }        
        public string ImageUrl { get; set; }
        public bool? Hidden { get; set; }
        public string GroupName { get; set; }       
        public string Format { get; set; }
        public TimeUnits Units { get; set; }
        public bool ReadOnly { get; set; }
        public bool WriteOnly { get; set; }
        public string DisplayValue { get; set; }
        public string CommandValue { get; set; }
        public byte? Prefix { get; set; }
        public int Len { get; set; }
        public DependencyType DependencyType { get; set; }
        public string Dependency { get; set; }
        public List<ConfigurationTemplateModel> PossibleValues { get; set; }
        public FirmwareVersion Firmware { get; set; }

        /// <summary>
        /// Name, Type, Hidden, Dependency and DependencyType keep their own value when it is set
        /// (non-empty, non-zero or non-null). Min, Max, Format, Units, ReadOnly, WriteOnly and
        /// Firmware always take the default's value.
        /// </summary>
        public void SetDefaultIfNotExists(ConfigurationFieldModel defaultField, bool updateValue)
        {
            Name = string.IsNullOrEmpty(Name) ? defaultField.Name : Name;
            Type = Type == 0 ? defaultField.Type : Type;
            Min = defaultField.Min;
            Max = defaultField.Max;
            Hidden = Hidden ?? defaultField.Hidden;
            Format = defaultField.Format;
            Units = defaultField.Units;
            ReadOnly = defaultField.ReadOnly;
            WriteOnly = defaultField.WriteOnly;
            // With updateValue, both values are replaced by the default's; otherwise each is
            // filled only when empty.
            if (updateValue)
            {
                DisplayValue = defaultField.DisplayValue;
                CommandValue = defaultField.CommandValue;
            }
            else
            {
                DisplayValue = string.IsNullOrEmpty(DisplayValue) ? defaultField.DisplayValue : DisplayValue;
                CommandValue = string.IsNullOrEmpty(CommandValue) ? defaultField.CommandValue : CommandValue;
            }


            Dependency = string.IsNullOrEmpty(Dependency) ? defaultField.Dependency : Dependency;
            DependencyType = DependencyType == 0 ? defaultField.DependencyType : DependencyType;
            Firmware = defaultField.Firmware;
            // A default without options changes nothing here. When both sides have options, only
            // own options whose CommandValue matches a default option get an empty DisplayValue or
            // null Firmware filled in. No default option is added, and extra own options stay.
            if (defaultField.PossibleValues != null && defaultField.PossibleValues.Any())
            {
                if (PossibleValues != null && PossibleValues.Any())
                {
                    foreach (var configurationPossibleValue in defaultField.PossibleValues)
                    {
                        var possibleValue = PossibleValues.FirstOrDefault(x => x.CommandValue == configurationPossibleValue.CommandValue);
                        if (possibleValue != null)
                        {
                            possibleValue.DisplayValue =
                                string.IsNullOrEmpty(possibleValue.DisplayValue) ? configurationPossibleValue.DisplayValue : possibleValue.DisplayValue;
                            possibleValue.Firmware = possibleValue.Firmware ?? configurationPossibleValue.Firmware;
                        }
                    }
                }
                else
                {
                    // ToList makes a new list but shares the option objects with defaultField, so
                    // editing an option changes it in both.
                    PossibleValues = defaultField.PossibleValues.ToList();
                }
            }
        }

        /// <summary>
        /// Copies both values as given, whereas WriteValue derives DisplayValue.
        /// </summary>
        public void UpdateValue(ConfigurationFieldModel model)
        {
            CommandValue = model.CommandValue;
            DisplayValue = model.DisplayValue;
        }

        public void WriteValue(string commandValue)
        {
            CommandValue = commandValue;
            // Types not handled below leave DisplayValue as it was, even though CommandValue has
            // already changed.
            switch (Type)
            {
                // Needs an option whose CommandValue equals the new value, otherwise First throws;
                // with no options, the raw value is shown.
                case TemplateFieldType.List:
                    if (PossibleValues!= null && PossibleValues.Any())
                    {
                        DisplayValue = PossibleValues.First(x => x.CommandValue == CommandValue).DisplayValue;
                    }
                    else
                    {
                        DisplayValue = CommandValue;
                    }
                    break;
                case TemplateFieldType.Number:
                case TemplateFieldType.StringNumber:
                case TemplateFieldType.StringIntNumber:
                case TemplateFieldType.Text:
                    DisplayValue = commandValue;
                    break;
                case TemplateFieldType.Switch:
                    if (PossibleValues!= null && PossibleValues.Any())
                    {
                        DisplayValue = PossibleValues.First(x => x.CommandValue == CommandValue).DisplayValue;
                    }
                    else
                    {
                        // The text goes through Int32 and then Boolean: "1" or any non-zero number
                        // gives "True" and "0" gives "False". A null string converts to 0, and
                        // non-numeric text throws.
                        DisplayValue = Convert.ToBoolean(Convert.ToInt32(commandValue)).ToString();
                    }
                    break;
                case TemplateFieldType.Time:
                    // Units scale the value to seconds before formatting. For example, "5" with
                    // Min makes 300 seconds, a TimeSpan of five minutes; an unlisted unit keeps a
                    // factor of 1.
                    var modifier = 1;
                    switch (Units)
                    {
                        case TimeUnits.Hours:
                            modifier = 3600;
                            break;
                        case TimeUnits.Min:
                            modifier = 60;
                            break;
                        case TimeUnits.Sec:
                            modifier = 1;
                            break;
                    }
                    var timeSpan = TimeSpan.FromSeconds(Convert.ToInt32(commandValue) * modifier);
                    DisplayValue = timeSpan.ToTimeSpanString();
                    break;
            }
        }
    }
}
