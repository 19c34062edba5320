/*
 * Result returned by the number and string row editors: the new value as text plus a success flag.
 */
using Led.Common.ViewModels.EditConfiguration.EditRowValue;

namespace Led.Common.ViewModels.EditConfiguration
{
    public class EditNumberConfigurationRowResult: IRowChangeResult
    {
        public string Result { get; set; }
        public bool IsSuccess { get; set; }
    }
}
