using System;
using System.Globalization;
using Led.Common.Model.Diagnostics;

namespace Led.Common.Helper
{
    /// <summary>
    /// The controller sends each event log entry (an RLE entry after its 4-byte index, or an RLL
    /// reply) as ASCII text of four fields separated by ';':
    /// <code>{eventId};{type};{dd-MM-yyyy HH:mm:ss};{value}</code>
    /// eventId is a decimal number named by the resx text EventLog{eventId}; type is 0 (error) or
    /// 1 (event); the time is the controller clock, which the app sets to the phone's local time;
    /// value is free text (it may be empty and may hold ';'), shown through EventValueTranslator.
    /// Example: "4;0;05-03-2024 13:45:00;PressureTimeOut".
    /// Event ids: 1 power on, 2 configuration changed (latest entry of class 2), 3 user metrics
    /// reset (class 3), 4 alarm raised and 5 alarm cleared (value: a DeviceAlarmEnum name),
    /// 6 level warning (value: tank level in %), 7 lubrication cycle done, 8 test run, 9 manual run,
    /// 10 clock set, 11 firmware updated (value: version), 12 factory reset.
    /// </summary>
    public static class DiagnosticsConstants
    {
        public const char Separator = ';';
        public const string TimeFormat = "dd-MM-yyyy HH:mm:ss";

        /// <summary>
        /// Returns null when the text does not follow the format above.
        /// </summary>
        public static DeviceEventModel GetEventByResponse(uint index, string data)
        {
            var parts = data?.Split(new[] { Separator }, 4);
            if (parts == null || parts.Length < 3
                || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var eventId)
                || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var type)
                || !Enum.IsDefined(typeof(DiagnosticsEventType), type)
                || !DateTime.TryParseExact(parts[2], TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var dateTime))
            {
                return null;
            }

            return new DeviceEventModel
            {
                AbsoluteIndex = index,
                EventId = eventId,
                Type = (DiagnosticsEventType)type,
                DateTime = dateTime,
                DateTimeString = parts[2],
                LogValue = parts.Length > 3 ? parts[3] : string.Empty
            };
        }
    }
}
