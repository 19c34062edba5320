/*
 * Marks a diagnostics entry as an error (0) or an ordinary event (1).
 */
namespace Led.Common.Model.Diagnostics
{
    public enum DiagnosticsEventType
    {
        Error = 0,
        Event = 1,
    }
}
