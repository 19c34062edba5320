/*
 * Result of a time row editor, carrying the chosen time as a TimeSpan.
 */
using Led.Common.ViewModels.EditConfiguration.EditRowValue;
using System;

namespace Led.Common.ViewModels.EditConfiguration
{
    public class EditTimeConfigurationRowResult: IRowChangeResult
    {
        public TimeSpan Time { get; set; }
    }
}
