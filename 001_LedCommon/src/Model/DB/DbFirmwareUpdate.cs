using Realms;

namespace Led.Common.Model.DB
{
    /// <summary>
    /// The one firmware image the app keeps, under Id 1, with its Version. FirmwareUpdate holds the
    /// whole image in one byte array.
    /// </summary>
    public class DbFirmwareUpdate : RealmObject
    {
        [PrimaryKey]
        public int Id { get; set; } = 1;

        public string Version { get; set; }

        public byte[] FirmwareUpdate { get; set; }
    }
}
