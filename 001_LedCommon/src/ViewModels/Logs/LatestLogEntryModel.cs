using System;
using Led.Common.Enums;

namespace Led.Common.ViewModels.Logs
{
    public class LatestLogEntryModel
    {
        public LatestLogEntryEvent Type { get; set; }
        public DateTime LogDate { get; set; }
        /// <summary>
        /// Each new instance gets its own random Guid unless a caller assigns another afterward.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
    }
}
