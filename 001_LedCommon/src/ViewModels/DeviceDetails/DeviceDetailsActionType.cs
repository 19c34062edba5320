/*
 * Two enums for device details, one for operational actions and one for configuration-related
 * actions, each numbered from zero.
 */
namespace Led.Common.ViewModels.DeviceDetails
{
    public enum DeviceDetailsActionType
    {
        Test = 0,
        Diagnostics,
        ManualRun,
    }

    public enum DeviceDetailsConfigurationActionType
    {
        Configuration = 0,
        FirmwareUpdateAvailable,
        ForgetDevice,
    }
}
