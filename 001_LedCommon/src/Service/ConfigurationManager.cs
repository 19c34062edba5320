/*
 * Builds device configuration models from JSON resources embedded in the assembly and from
 * shortcut records held by the configuration database service, and saves, lists and compares them.
 * Every configuration starts from the default field list read from the embedded fields resource.
 * Template-based and stored configurations then overwrite values on that list, so fields the
 * source does not mention keep their defaults. Saving reduces a full configuration to id, command
 * value and message id per field before handing it to the database service. Two full
 * configurations are compared by turning each into an Advanced template and letting the template
 * do the comparison.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Led.Common.Converters;
using Led.Common.Helper;
using Led.Common.Interfaces;
using Led.Common.Model;
using Led.Common.Model.Manager;
using Led.Common.Model.Manager.DeviceSettings;
using Newtonsoft.Json;
using ConfigurationField = Led.Common.Model.Manager.ShortcutConfigurationField;

namespace Led.Common.Service
{
    internal class ConfigurationManager : IConfigurationManager
    {
        /// <summary>
        /// Resource names of the two templates, selected in GetTemplate for ConfigurationType.Basic
        /// and ConfigurationType.Advanced respectively.
        /// </summary>
        private const string ConfigurationTemplateName = "Led.Common.ConfigurationTemplate.json";
        private const string ConfigurationAdvancedTemplateName = "Led.Common.ConfigurationTemplateAdvanced.json";
        private readonly IConfigurationDbService _configurationDbService;
        public ConfigurationManager(IConfigurationDbService configurationDbService)
        {
            _configurationDbService = configurationDbService;
        }

        public DeviceConfigurationModel GetDefaultDeviceConfiguration()
        {
            // The fields resource is read and deserialized again on every call, so each caller
            // receives newly created field objects and can change them without touching another
            // caller's model.
            using (Stream configurationStream = typeof(App).GetTypeInfo().Assembly.GetManifestResourceStream("Led.Common.ConfigurationFields.json"))
            using (StreamReader reader = new StreamReader(configurationStream))
            {
                // The fields JSON is read with the same template-field and firmware converters
                // that GetTemplate uses, so field entries are interpreted alike in both places.
                List<ConfigurationFieldModel> configurationFields = JsonConvert.DeserializeObject<List<ConfigurationFieldModel>>(
                    reader.ReadToEnd(),
                    new TemplateFieldJsonConverter(),
                    new FirmwareJsonConverter());
                return new DeviceConfigurationModel(configurationFields);
            }
        }

        public DeviceConfigurationModel GetConfigurationByTemplate(ConfigurationTemplateModel template)
        {
            // Starting from the defaults means any field the template does not carry keeps its
            // default value in the result.
            var configuration = GetDefaultDeviceConfiguration();

            var fieldsInTemplate = template.FlattenConfiguration();

            foreach (var field in fieldsInTemplate)
            {
                configuration.Fields.SetField(field);
            }

            return configuration;
        }

        private ConfigurationTemplateModel GetTemplate(ConfigurationType configurationType)
        {
            string configurationName = string.Empty;
            // Any ConfigurationType other than Basic or Advanced throws NotImplementedException
            // before any resource stream is opened.
            switch (configurationType)
            {
                case ConfigurationType.Basic:
                    configurationName = ConfigurationTemplateName;
                    break;
                case ConfigurationType.Advanced:
                    configurationName = ConfigurationAdvancedTemplateName;
                    break;
                default:
                    throw new NotImplementedException();
            }
            using (Stream configurationStream = typeof(App).GetTypeInfo().Assembly.GetManifestResourceStream(configurationName))
            using (StreamReader reader = new StreamReader(configurationStream))
            {
                ConfigurationTemplateModel map = JsonConvert.DeserializeObject<ConfigurationTemplateModel>(
                    reader.ReadToEnd(),
                    new TemplateFieldJsonConverter(),
                    new TemplateJsonConverter(),
                    new FirmwareJsonConverter());
                return map;
            }
        }

        /// <summary>
        /// The Guid is passed to the database service in its string form as the lookup key.
        /// </summary>
        public DeviceConfigurationModel GetConfiguration(Guid configurationId)
        {
            var configurationFromDb = _configurationDbService.GetConfiguration(configurationId.ToString());
            return CreateConfigurationFromShortcut(configurationFromDb);
        }

        public DeviceConfigurationModel GetConfigurationByDeviceId(string deviceAddress)
        {
            var configurationFromDb = _configurationDbService.GetDeviceConfiguration(deviceAddress);
            return CreateConfigurationFromShortcut(configurationFromDb);
        }

        private DeviceConfigurationModel CreateConfigurationFromShortcut(ShortcutConfigurationModel configurationFromDb)
        {
            var deviceConfiguration = GetDefaultDeviceConfiguration();
            // Stored fields are matched to default fields by Id. A stored id with no default
            // counterpart is skipped through the null-conditional call. A default field with no
            // stored counterpart keeps its default value.
            foreach (var fieldFromDb in configurationFromDb.Fields)
            {
                var fieldForDevice = deviceConfiguration
                                     .Fields
                                     .FirstOrDefault(x => x.Id == fieldFromDb.Id);

                fieldForDevice?.WriteValue(fieldFromDb.CommandValue);
            }
            // Identity comes from the stored record, not from the defaults, so the returned model
            // can be saved back over the same record.
            deviceConfiguration.ConfigurationId = configurationFromDb.ConfigurationId;
            deviceConfiguration.ConfigurationName = configurationFromDb.ConfigurationName;
            return deviceConfiguration;
        }

        public ConfigurationTemplateModel CreateTemplateAccordingToFields(ConfigurationType configurationType,DeviceConfigurationModel deviceConfiguration = null)
        {
            // The steps run in a fixed order: load the template, fill it from the defaults, then
            // overlay the given configuration. With a null configuration the template carries only
            // the default values.
            var template = GetTemplate(configurationType);
            var deviceConfigurationDefault = GetDefaultDeviceConfiguration();
            template.MergeTemplateAndDefaultConfiguration(deviceConfigurationDefault);
            
            if(deviceConfiguration != null)
            {
                template.AssingConfiguration(deviceConfiguration);
            }

            return template;
        }

        public void SaveConfiguration(DeviceConfigurationModel fields, bool update = false)
        {
            // Only Id, CommandValue and MessageId are kept per field. Everything else about a
            // field is rebuilt from the defaults when the record is loaded again through
            // CreateConfigurationFromShortcut.
            List<ConfigurationField> configurationFields =
                fields
                    .Fields
                    .Select(x => new ConfigurationField
                    {
                        Id = x.Id,
                        CommandValue = x.CommandValue,
                        MessageId = x.MessageId
                    })
                    .ToList();

            var shorcutFields = new ShortcutConfigurationModel
            {
                ConfigurationId = fields.ConfigurationId,
                ConfigurationName = fields.ConfigurationName.Trim(),
                Fields = configurationFields
            };
            
            SaveConfiguration(shorcutFields, update);
        }

        public void SaveConfiguration(ShortcutConfigurationModel shortcutFields, bool update = false)
        {
            // The update flag is passed through unchanged; its meaning is decided by the database
            // service.
            _configurationDbService.SaveConfiguration(shortcutFields, update);
        }

        public List<ConfigurationListItemModel> ListConfigurations()
        {
            List<ShortcutConfigurationModel> configurations = _configurationDbService.ListConfigurations();

            DeviceConfigurationModel defaultValues = GetDefaultDeviceConfiguration();

            // Fields "21" and "14" supply End and Start. First throws InvalidOperationException if
            // either id is absent from the defaults.
            var lubricationEndPossibleValues = defaultValues.Fields.First(x => x.Id == "21").PossibleValues;
            var lubricationStartPossibleValues = defaultValues.Fields.First(x => x.Id == "14").PossibleValues;

            // For each stored record, the command value of field "21" is looked up among the
            // default possible values, and the matching DisplayValue becomes End; field "14" gives
            // Start the same way. For example, if a record stores a command value for "14" that
            // equals a possible value's CommandValue, that entry's DisplayValue is shown. A record
            // lacking either field, or holding a value not in the list, makes First throw.
            return configurations
                            .Select(shortcutConfigurationModel => new ConfigurationListItemModel
                            {
                                Id = shortcutConfigurationModel.ConfigurationId,
                                ConfigurationName = shortcutConfigurationModel.ConfigurationName,
                                End = lubricationEndPossibleValues.First(lep =>
                                                                                lep.CommandValue == shortcutConfigurationModel.Fields.First(x => x.Id == "21")
                                                                                    .CommandValue)
                                                                    .DisplayValue,
                                Start = lubricationStartPossibleValues.First(lsp =>
                                                                                lsp.CommandValue == shortcutConfigurationModel.Fields.First(x => x.Id == "14")
                                                                                    .CommandValue)
                                                                    .DisplayValue,
                                DeviceCount = shortcutConfigurationModel.DeviceCount
                            })
                            .ToList();
        }

        public ShortcutConfigurationModel GetSameConfigurationsFor(ConfigurationTemplateModel configuration, Guid id)
        {
            // The record whose id equals the given id is excluded so a configuration is not
            // reported as a duplicate of itself. The first match in the service's list order is
            // returned, or null when none matches.
            foreach (var configurationItem in _configurationDbService.ListConfigurations().Where(x => x.ConfigurationId != id))
            {
                if (configuration.AreTheSame(configurationItem))
                {
                    return configurationItem;
                }
            }

            return null;
        }

        public ShortcutConfigurationModel GetSameConfigurationsFor(DeviceConfigurationModel configuration, Guid id)
        {
            foreach (var configurationItem in _configurationDbService.ListConfigurations().Where(x => x.ConfigurationId != id))
            {
                // Each stored record is expanded to a full configuration and then compared through
                // Advanced templates. Every candidate therefore triggers several embedded-resource
                // reads and deserializations.
                if (AreTheSame(configuration, CreateConfigurationFromShortcut(configurationItem)))
                {
                    return configurationItem;
                }
            }

            return null;
        }

        public bool AreTheSame(DeviceConfigurationModel first, DeviceConfigurationModel second)
        {
            // Both sides are built from the Advanced template, so the comparison covers whatever
            // fields that template holds.
            var firstTemplate = CreateTemplateAccordingToFields(ConfigurationType.Advanced, first);
            var secondTemplate = CreateTemplateAccordingToFields(ConfigurationType.Advanced, second);
            return firstTemplate.AreTheSame(secondTemplate);
        }

        public List<ConfigurationFieldModel> GetConfigurationDifferences(DeviceConfigurationModel first, DeviceConfigurationModel second)
        {
            // Both configurations go through the same Advanced template path as AreTheSame, so
            // differences are judged over the same fields.
            var firstTemplate = CreateTemplateAccordingToFields(ConfigurationType.Advanced, first);
            var secondTemplate = CreateTemplateAccordingToFields(ConfigurationType.Advanced, second);
            return firstTemplate.GetConfigurationDifferences(secondTemplate);
        }
    }
}
