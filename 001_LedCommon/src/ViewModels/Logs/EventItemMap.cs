/*
 * Defines the CSV layout for event rows as five fixed-position columns with localized headers. The
 * columns are index, local time text, name, translated value and type text.
 */
using CsvHelper.Configuration;
using Led.Common.Resources;

namespace Led.Common.ViewModels.Logs
{
    public class EventItemMap: ClassMap<EventItemViewModel>
    {
        public EventItemMap()
        {
            Map(m => m.AbsoluteIndex).Index(0).Name(StringRes.Index);
            Map(m => m.DateTimeString).Index(1).Name(StringRes.Time);
            Map(m => m.Name).Index(2).Name(StringRes.LogName);
            Map(m => m.LogValueTranslated).Index(3).Name(StringRes.LogValue);
            Map(m => m.TypeString).Index(4).Name(StringRes.Type);
        }
    }
}
