using System;
using Realms;

namespace Led.Common.Model.DB
{
    /// <summary>
    /// One usage sample, tagged by DeviceId and DataType, with its value at a given Time.
    /// </summary>
    public class DbUsageDataHistory : RealmObject
    {
        [PrimaryKey]
        public string Id { get; set; }

        public string DeviceId { get; set; }

        public DateTime Time { get; set; }

        public string DataType { get; set; }

        public uint Value { get; set; }
    }
}
