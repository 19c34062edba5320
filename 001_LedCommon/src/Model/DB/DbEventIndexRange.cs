using Led.Common.Model.Diagnostics;
using Realms;

namespace Led.Common.Model.DB
{
    /// <summary>
    /// A stored index span from Start to End, linked to an event.
    /// </summary>
    public class DbEventIndexRange : RealmObject
    {
        [PrimaryKey]
        public string Id { get; set; }

        public uint Start { get; set; }

        public uint End { get; set; }

        public DbDeviceEvent Event { get; set; }
    }
}
