using System.Collections.Generic;

namespace Led.Common.Model.Diagnostics
{
    /// <summary>
    /// Events read from the device's log, with the index ranges that were downloaded.
    /// </summary>
    public class EventsResponse
    {
        public List<DeviceEventModel> Events { get; set; }
        public List<Range> IndexRanges { get; set; }
    }
}
