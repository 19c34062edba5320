/*
 * Input kind held in a byte; its only named values are 1 and 4.
 */
namespace Led.Common.Enums
{
    public enum InputType : byte
    {
        Analog05 = 1,
        Digital = 4,
    }
}
