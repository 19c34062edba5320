/*
 * Navigation parameter for the device configuration editor. It adds the device firmware version to
 * the base configuration and edit-mode flag, and the version is set only in the constructor.
 */
using Led.Common.Model;
using Led.Common.Model.Ble;
using Led.Common.Model.Manager;

namespace Led.Common.ViewModels.EditConfiguration
{
    public class EditDeviceConfigurationParameter: EditConfigurationParameter
    {
        public EditDeviceConfigurationParameter(DeviceConfigurationModel configuration, FirmwareVersion firmwareVersion, bool isEditMode) : base(configuration, isEditMode) 
        { 
            FirmwareVersion = firmwareVersion;
        }

        public FirmwareVersion FirmwareVersion { get; private set; }
    }
}
