/*
 * Byte class of log entry that ReadLatestLogEntry takes.
 */
namespace Led.Common.Enums
{
    public enum LatestLogEntryEvent : byte
    {
        ConfigurationChanges = 2,
        MetricsReset = 3,
    }
}
