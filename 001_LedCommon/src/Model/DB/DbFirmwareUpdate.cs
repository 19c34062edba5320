using Realms;

namespace Led.Common.Model.DB
{
    /// <summary>
    /// A firmware image stored per device, with DeviceId as the key. Content holds the whole image
    /// in one byte array.
    /// </summary>
    public class DbFirmwareUpdate : RealmObject
    {
        [PrimaryKey]
        public string DeviceId { get; set; }

        public byte[] Content { get; set; }
    }
}
