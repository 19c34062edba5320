/*
 * Date range entry whose label shows both bounds: the formatted MinDate, the localized "to" word
 * and the formatted MaxDate. It does not show a start or end caption.
 */
using Led.Common.Converters;
using Led.Common.Resources;

namespace Led.Common.ViewModels.Logs
{
    public class DateRangeFilterItemViewModel : DateRangeItemViewModel
    {
        public DateRangeFilterItemViewModel(System.WeakReference weakParentModel) : base(weakParentModel)
        {
        }

        public override string Name => $"{ DateTimeToLocalStringHelper.ConvertToDateString(MinDate) } {StringRes.To} { DateTimeToLocalStringHelper.ConvertToDateString(MaxDate)}";
    }
}
