/*
 * Holds the device configuration model handed to a configuration row list when it is created.
 */
using Led.Common.Model;

namespace Led.Common.ViewModels.EditConfiguration
{
    public class BaseConfigurationRowListParam
    {
        public BaseConfigurationRowListParam(DeviceConfigurationModel deviceConfiguration)
        {
            DeviceConfiguration = deviceConfiguration;
        }

        public DeviceConfigurationModel DeviceConfiguration { get; set; }
    }
}
