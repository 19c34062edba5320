/*
 * Generic contract holding current, minimum and maximum values of type T, plus a read-only title.
 */
namespace Led.Common.ViewModels.EditConfiguration
{
    public interface IPickingModel<T>
    {
        T CurrentValue { get; set; }

        T MinValue { get; set; }

        T MaxValue { get; set; }

        string Title { get; }
    }
}
