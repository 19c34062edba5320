/*
 * Kinds of history data: Configuration 0, Metrics 1 and Events 2 by implicit numbering.
 */
namespace Led.Common.Service
{
    public enum DataHistoryType
    {
        Configuration = 0,
        Metrics,
        Events
    }
}
