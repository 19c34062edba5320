using System;
using Led.Common.Enums;
using Led.Common.Model.Diagnostics;
using Realms;

namespace Led.Common.Model.DB
{
    /// <summary>
    /// The latest log entry of one type for a device. Type and DeviceMode keep raw numbers, so
    /// casting them back may yield unnamed enum values.
    /// </summary>
    public class DbLatestLogEntry : RealmObject
    {
        [PrimaryKey]
        public string Id { get; set; }

        public byte Type { get; set; }

        public DateTimeOffset LogDate { get; set; }

        public int DeviceMode { get; set; }

        public string SubClass { get; set; }

        public DbDevice Device { get; set; }
    }
}
