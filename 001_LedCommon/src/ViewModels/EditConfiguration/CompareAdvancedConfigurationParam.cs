/*
 * Navigation parameter for the advanced comparison screen: the base keeps the local configuration,
 * and this class adds the remote configuration to compare with and the template whose fields
 * become the rows.
 */
using Led.Common.Model;
using Led.Common.Model.Manager.DeviceSettings;

namespace Led.Common.ViewModels.EditConfiguration
{
    public class CompareAdvancedConfigurationParam : BaseConfigurationRowListParam
    {
        public CompareAdvancedConfigurationParam(DeviceConfigurationModel deviceConfiguration, DeviceConfigurationModel remoteConfiguration, ConfigurationTemplateModel template) : base(deviceConfiguration)
        {
            RemoteConfiguration = remoteConfiguration;
            Template = template;
        }

        public DeviceConfigurationModel RemoteConfiguration { get; }

        public ConfigurationTemplateModel Template { get; }
    }
}
