using System;
using Led.Common.Enums;
using Led.Common.Model.Diagnostics;
using Realms;

namespace Led.Common.Model.DB
{
    /// <summary>
    /// A stored event-log entry, keyed by Id. Index is the controller's event index.
    /// </summary>
    public class DbDeviceEvent : RealmObject
    {
        [PrimaryKey]
        public string Id { get; set; }

        public uint Index { get; set; }

        public string Message { get; set; }

        public DateTimeOffset? Time { get; set; }
    }
}
