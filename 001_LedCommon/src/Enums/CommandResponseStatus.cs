/*
 * Status that ParseResponse takes from a reply's first three characters.
 */
namespace Led.Common.Enums
{
    public enum CommandResponseStatus
    {
        Unknown = 0,
        OK = 1,
        Error = 2,
    }
}
