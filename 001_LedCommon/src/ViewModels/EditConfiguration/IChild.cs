/*
 * Contract for an object carrying a settable flag named IsChild.
 */
namespace Led.Common.ViewModels.EditConfiguration
{
    public interface IChild
    {
        bool IsChild { get; set; }
    }
}
