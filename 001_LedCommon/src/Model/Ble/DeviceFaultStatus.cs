namespace Led.Common.Model.Ble
{
    /// <summary>
    /// Device fault status (RS3): the active alarm and warning codes.
    /// </summary>
    public class DeviceFaultStatus
    {
        public DeviceAlarmEnum DeviceAlarm { get; set; }
        public DeviceWarningEnum DeviceWarning { get; set; }
    }
}
