using System.Collections.Generic;
using System.Linq;
using Led.Common.Model;
using Led.Common.Model.Manager;
using Led.Common.Model.Manager.DeviceSettings;
using Led.Common.ViewModels.EditConfiguration;
using Led.Common.ViewModels.EditConfiguration.ConfigurationRow;

namespace Led.Common.Helper
{
    /// <summary>
    /// Walks configuration templates. A field's possible value whose CommandValue equals the
    /// field's own is the selected one, and only its nested fields count as part of the
    /// configuration; a NextScreen field and its screen both have no CommandValue, so the screen
    /// is always selected.
    /// </summary>
    internal static class ConfigurationTemplateExtensions
    {
        public static IEnumerable<ConfigurationFieldModel> FlattenConfiguration(this ConfigurationTemplateModel template)
        {
            return template.Fields.SelectMany(x => x.FlattenConfiguration());
        }

        /// <summary>
        /// The field, then the fields its selected value reveals, depth first; hidden fields are
        /// included.
        /// </summary>
        public static IEnumerable<ConfigurationFieldModel> FlattenConfiguration(this ConfigurationFieldModel field)
        {
            return new[] { field }.Concat(SelectedFields(field).SelectMany(x => x.FlattenConfiguration()));
        }

        private static IEnumerable<ConfigurationFieldModel> SelectedFields(ConfigurationFieldModel field)
        {
            return field.PossibleValues?.FirstOrDefault(x => x.CommandValue == field.CommandValue)?.Fields
                   ?? Enumerable.Empty<ConfigurationFieldModel>();
        }

        /// <summary>
        /// Every field of the template, under every possible value, takes what it lacks from the
        /// default field with its Id; values set in the template stay. Fields computed from others
        /// (no default with their Id) are worked out from the defaults.
        /// </summary>
        public static void MergeTemplateAndDefaultConfiguration(this ConfigurationTemplateModel template, DeviceConfigurationModel defaultConfiguration)
        {
            foreach (var field in template.Fields)
            {
                Merge(field, defaultConfiguration);
            }
        }

        private static void Merge(ConfigurationFieldModel field, DeviceConfigurationModel defaultConfiguration)
        {
            var defaultField = defaultConfiguration.Fields.FirstOrDefault(x => x.Id == field.Id);
            if (defaultField != null)
            {
                field.SetDefaultIfNotExists(defaultField, false);
            }
            else
            {
                HardCodedFieldProcessing.AssignConfiguration(field, defaultConfiguration);
            }

            foreach (var nestedField in field.PossibleValues?.Where(x => x.Fields != null).SelectMany(x => x.Fields)
                                        ?? Enumerable.Empty<ConfigurationFieldModel>())
            {
                Merge(nestedField, defaultConfiguration);
            }
        }

        /// <summary>
        /// Takes the configuration's values into the template along the selected values. Fields
        /// under values that are not selected keep what they hold, such as the fixed hidden values
        /// a choice stands for.
        /// </summary>
        public static void AssingConfiguration(this ConfigurationTemplateModel template, DeviceConfigurationModel configuration)
        {
            foreach (var field in template.Fields)
            {
                Assign(field, configuration);
            }
        }

        private static void Assign(ConfigurationFieldModel field, DeviceConfigurationModel configuration)
        {
            var configurationField = configuration.Fields.FirstOrDefault(x => x.Id == field.Id);
            if (configurationField != null)
            {
                field.UpdateValue(configurationField);
            }
            else
            {
                HardCodedFieldProcessing.AssignConfiguration(field, configuration);
            }

            foreach (var nestedField in SelectedFields(field))
            {
                Assign(nestedField, configuration);
            }
        }

        public static bool AreTheSame(this ConfigurationTemplateModel template, ConfigurationTemplateModel other)
        {
            return !template.GetConfigurationDifferences(other).Any();
        }

        /// <summary>
        /// Stored fields are matched by Id; template fields with no stored match (the computed
        /// ones) are not compared.
        /// </summary>
        public static bool AreTheSame(this ConfigurationTemplateModel template, ShortcutConfigurationModel configuration)
        {
            return template.FlattenConfiguration().All(x =>
            {
                var storedField = configuration.Fields.FirstOrDefault(f => f.Id == x.Id);
                return storedField == null || storedField.CommandValue == x.CommandValue;
            });
        }

        /// <summary>
        /// The other template's fields whose value differs from, or is missing in, this one.
        /// </summary>
        public static List<ConfigurationFieldModel> GetConfigurationDifferences(this ConfigurationTemplateModel template, ConfigurationTemplateModel other)
        {
            var fields = template.FlattenConfiguration().ToList();
            return other.FlattenConfiguration()
                .Where(x => fields.FirstOrDefault(f => f.Id == x.Id)?.CommandValue != x.CommandValue)
                .ToList();
        }

        /// <summary>
        /// Rows for the field and the visible fields its selected value reveals, depth first. A
        /// row already in the list for a field is taken over; with createNew a missing row is
        /// built, otherwise the field is left out. Hidden fields and what they reveal get no rows.
        /// </summary>
        public static List<ConfigurationRowItemViewModel> GetChildrenFields(this List<ConfigurationRowItemViewModel> rows,
            ConfigurationFieldModel field, bool isEditMode, bool createNew)
        {
            var result = new List<ConfigurationRowItemViewModel>();
            if (field.Hidden == true)
            {
                return result;
            }

            var row = rows.FirstOrDefault(x => x.Field == field);
            if (row == null && createNew)
            {
                row = ConfigurationRowItemCreator.Create(field);
                row.Field = field;
                row.IsInEditMode = isEditMode;
            }

            if (row != null)
            {
                result.Add(row);
            }

            foreach (var nestedField in SelectedFields(field))
            {
                result.AddRange(rows.GetChildrenFields(nestedField, isEditMode, createNew));
            }

            return result;
        }
    }
}
