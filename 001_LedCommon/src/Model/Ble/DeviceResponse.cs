using Led.Common.Enums;

namespace Led.Common.Model.Ble
{
    /// <summary>
    /// Outcome of a device command: its status, the error kind and, on success, the parsed result.
    /// </summary>
    public class DeviceResponse<T>
    {
        public CommandResponseStatus Status { get; set; }
        public CommandErrorType ErrorType { get; set; }
        public T Result { get; set; }
    }
}
