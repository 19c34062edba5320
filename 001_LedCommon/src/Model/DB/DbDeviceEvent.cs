using System;
using Led.Common.Enums;
using Led.Common.Helper;
using Led.Common.Model.Diagnostics;
using Realms;

namespace Led.Common.Model.DB
{
    /// <summary>
    /// A stored event-log entry, keyed by Id. AbsoluteIndex is the controller's event index and
    /// Type the stored DiagnosticsEventType number.
    /// </summary>
    public class DbDeviceEvent : RealmObject
    {
        [PrimaryKey]
        public string Id { get; set; }

        public DbDevice Device { get; set; }

        public long AbsoluteIndex { get; set; }

        public int EventId { get; set; }

        public string LogValue { get; set; }

        public DateTimeOffset DateTime { get; set; }

        public string DateTimeString { get; set; }

        public int Type { get; set; }

        /// <summary>
        /// Display text only, never stored: the localized name keyed by EventId, e.g. EventId 7
        /// looks up "EventLog7".
        /// </summary>
        [Ignored]
        public string Name => LocalizationBinder.GetText($"EventLog{EventId}");
    }
}
