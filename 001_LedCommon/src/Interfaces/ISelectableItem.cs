/*
 * Contract for a named item whose selected and enabled flags are both settable.
 */
namespace Led.Common.Interfaces
{
    public interface ISelectableItem
    {
        string Name { get; set; }
        bool Selected { get; set; }
        bool Enabled { get; set; }
    }
}
