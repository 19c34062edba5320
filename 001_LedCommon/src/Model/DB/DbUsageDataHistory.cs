using System;
using Realms;

namespace Led.Common.Model.DB
{
    /// <summary>
    /// One usage report waiting to be sent, tagged by DeviceId and DataHistoryType (the
    /// DataHistoryType value as a number), with the report as JSON in DataToSend.
    /// </summary>
    public class DbUsageDataHistory : RealmObject
    {
        [PrimaryKey]
        public string Id { get; set; }

        public string DeviceId { get; set; }

        public string Firmware { get; set; }

        public int DataHistoryType { get; set; }

        public string DataToSend { get; set; }
    }
}
