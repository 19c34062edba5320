/*
 * Builds DeviceConfigurationModel instances from defaults, a template, a configuration id or a
 * device address. It compares two configurations and lists the fields that differ, and saves full
 * or shortcut configurations.
 */
using System;
using System.Collections.Generic;
using Led.Common.Enums;
using Led.Common.Model;
using Led.Common.Model.Ble;
using Led.Common.Model.Manager;
using Led.Common.Model.Manager.DeviceSettings;
using Led.Common.Service;

namespace Led.Common.Interfaces
{
    public interface IConfigurationManager
    {
        DeviceConfigurationModel GetDefaultDeviceConfiguration();
        DeviceConfigurationModel GetConfigurationByTemplate(ConfigurationTemplateModel template);

        DeviceConfigurationModel GetConfiguration(Guid configurationId);

        DeviceConfigurationModel GetConfigurationByDeviceId(string deviceAddress);

        /// <summary>
        /// Both overloads take a configuration and a Guid and return a ShortcutConfigurationModel.
        /// </summary>
        ShortcutConfigurationModel GetSameConfigurationsFor(ConfigurationTemplateModel configuration, Guid id);

        ShortcutConfigurationModel GetSameConfigurationsFor(DeviceConfigurationModel configuration, Guid id);

        bool AreTheSame(DeviceConfigurationModel first, DeviceConfigurationModel second);

        /// <summary>
        /// Returns the fields as ConfigurationFieldModel items, the same type
        /// ConvertResponseToString decodes.
        /// </summary>
        List<ConfigurationFieldModel> GetConfigurationDifferences(DeviceConfigurationModel first, DeviceConfigurationModel second);

        List<ConfigurationListItemModel> ListConfigurations();

        void SaveConfiguration(DeviceConfigurationModel fields, bool update = false);

        void SaveConfiguration(ShortcutConfigurationModel shortcutFields, bool update = false);

        /// <summary>
        /// deviceConfiguration is optional and defaults to null.
        /// </summary>
        ConfigurationTemplateModel CreateTemplateAccordingToFields(ConfigurationType configurationType, DeviceConfigurationModel deviceConfiguration = null);
    }
}
