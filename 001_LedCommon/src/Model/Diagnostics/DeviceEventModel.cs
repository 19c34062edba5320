/*
 * Carries one device diagnostics event as plain settable properties, and each new instance starts
 * with its own random Guid Id.
 */
namespace Led.Common.Model.Diagnostics
{
    public class DeviceEventModel
    {
        public System.Guid Id { get; set; } = System.Guid.NewGuid();
        public uint AbsoluteIndex { get; set; }
        public int EventId { get; set; }
        public System.DateTime DateTime { get; set; }
        public string LogValue { get; set; }
        public DiagnosticsEventType Type { get; set; }
        /// <summary>
        /// Set separately from DateTime, and nothing here keeps the two in step.
        /// </summary>
        public string DateTimeString { get; set; }
    }
}
