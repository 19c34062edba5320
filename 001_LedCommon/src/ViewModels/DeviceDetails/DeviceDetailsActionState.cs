/*
 * State of a device details action: Disabled 0, Idle 1, Running 2.
 */
namespace Led.Common.ViewModels.DeviceDetails
{
    public enum DeviceDetailsActionState
    {
        Disabled = 0,
        Idle,
        Running,
    }
}
