/*
 * Parameter for the device comparison screen. It passes the local configuration to the base with
 * false as the second argument and keeps the remote configuration for the comparison.
 */
using Led.Common.Model;

namespace Led.Common.ViewModels.EditConfiguration
{
    public class CompareEditConfigurationParameter : EditConfigurationParameter
    {
        public CompareEditConfigurationParameter(DeviceConfigurationModel configuration, DeviceConfigurationModel remoteConfiguration) : base(configuration, false)
        {
            RemoteConfiguration = remoteConfiguration;
        }
        public DeviceConfigurationModel RemoteConfiguration { get; private set; }
    }
}
