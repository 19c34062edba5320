namespace Led.Common.ViewModels.EditConfiguration.EditRowValue
{
    /// <summary>
    /// Marks the result of a row value editor.
    /// </summary>
    public interface IRowChangeResult
    {
    }
}
