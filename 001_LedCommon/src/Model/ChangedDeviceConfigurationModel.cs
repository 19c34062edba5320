namespace Led.Common.Model
{
    /// <summary>
    /// Configuration read from a device together with the device's configuration change time.
    /// </summary>
    public class ChangedDeviceConfigurationModel
    {
        public DeviceConfigurationModel Configuration { get; set; }
        public string ConfigurationUpdateTime { get; set; }
    }
}
