/*
 * One event-log row, used both for display and for CSV export. The raw DateTime, LogValue and Type
 * are marked Ignore, so CsvHelper writes their derived string forms instead.
 */
using System;
using CsvHelper.Configuration.Attributes;
using Led.Common.Converters;
using Led.Common.Helper;
using Led.Common.Model.Diagnostics;
using Led.Common.Resources;
using MvvmCross.ViewModels;

namespace Led.Common.ViewModels.Logs
{
    public class EventItemViewModel : MvxNotifyPropertyChanged
    {
        public int AbsoluteIndex { get; set; }
        
        [Ignore]
        public DateTime DateTime { get; set; }
        /// <summary>
        /// Computed on every read from the stored DateTime, so it follows whatever value is
        /// currently set.
        /// </summary>
        public string DateTimeString => DateTimeToLocalStringHelper.ConvertToLocalString(DateTime);
        
        public string Name { get; set; }
        
        [Ignore]
        public string LogValue { get; set; }
        public string LogValueTranslated => EventValueTranslator.Translate(LogValue);
        
        [Ignore]
        public DiagnosticsEventType Type { get; set; }
        /// <summary>
        /// Any type other than Error or Event throws on read, and that includes reading during CSV
        /// writing.
        /// </summary>
        public string TypeString => Type switch
        {
            DiagnosticsEventType.Error => StringRes.Error,
            DiagnosticsEventType.Event => StringRes.Event,
            _ => throw new NotImplementedException()
        };
    }
}
