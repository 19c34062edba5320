/*
 * Result reported from device details: None 0, or ForgetDevice 1.
 */
namespace Led.Common.ViewModels.DeviceDetails
{
    public enum DeviceDetailsResultAction
    {
        None = 0,
        ForgetDevice,
    }
}
