/*
 * Navigation parameter for a time row editor. It carries integer bounds, value, unit and format
 * string, plus the same limits and current value as TimeSpan properties, a title and the IChild
 * flag; the two forms are set independently.
 */
using Led.Common.Enums;
using Led.Common.ViewModels.EditConfiguration.EditRowValue;
using System;

namespace Led.Common.ViewModels.EditConfiguration
{
    public class EditTimeConfigurationRowParameters: IChild
    {
        public int Minimum { get; set; }
        public int Maximum { get; set; }
        public TimeUnits Units { get; set; }
        public int Value { get; set; }
        public string Format { get; set; }
        public bool IsChild { get; set; }
        public string Title { get; set; }

        public TimeSpan MinTimeSpan { get; set; }

        public TimeSpan MaxTimeSpan { get; set; }
        public TimeSpan CurrentTimeSpan { get; set; }
    }
}
