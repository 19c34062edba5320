using Led.Common.ControllerProcess;

namespace Led.Common.Model.Ble
{
    /// <summary>
    /// Result of an upload to the device, with the PIN code the device holds afterwards.
    /// </summary>
    public class UploadToDeviceResult
    {
        public CommandResponse Response { get; set; }
        public string UpdatedPinCode { get; set; }
    }
}
