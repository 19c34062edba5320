/*
 * Known and online, known and offline, or not known; KnownOnline is 0.
 */
namespace Led.Common.Enums
{
    public enum DeviceKnownType
    {
        KnownOnline = 0,
        KnownOffline = 1,
        Unknown = 2,
    }
}
