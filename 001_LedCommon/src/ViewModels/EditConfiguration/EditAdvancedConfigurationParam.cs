/*
 * Navigation parameter for the advanced edit screen: the base keeps the device configuration, and
 * this class adds the template that supplies the fields, plus an Editable flag that defaults to
 * true.
 */
using Led.Common.Model;
using Led.Common.Model.Manager.DeviceSettings;

namespace Led.Common.ViewModels.EditConfiguration
{
    public class EditAdvancedConfigurationParam: BaseConfigurationRowListParam
    {
        public EditAdvancedConfigurationParam(DeviceConfigurationModel deviceConfiguration, ConfigurationTemplateModel configurationTemplate) : base(deviceConfiguration)
        {
            ConfigurationTemplate = configurationTemplate;
        }

        public bool Editable { get; set; } = true;

        public ConfigurationTemplateModel ConfigurationTemplate { get; set; }

    }
}
