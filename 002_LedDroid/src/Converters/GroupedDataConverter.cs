using System.Runtime.CompilerServices;
using Led.Common.ViewModels.EditConfiguration;
using Led.Common.ViewModels.Logs;
using MvvmCross.AdvancedRecyclerView.Data;

namespace Led.Droid.Converters
{
    /// <summary>
    /// Groups of the expandable lists that the layouts name in MvxGroupedDataConverter: a configuration
    /// section with its rows, and an event filter section with its filters. Each group and row keeps
    /// one id for as long as it lives.
    /// </summary>
    public class GroupedDataConverter : MvxExpandableDataConverter
    {
        private readonly ConditionalWeakTable<object, object> _ids = new ConditionalWeakTable<object, object>();
        private long _nextId;

        public override MvxGroupedData ConvertToMvxGroupedData(object item)
        {
            switch (item)
            {
                case ConfigurationHeaderViewModel header:
                    return new MvxGroupedData { Key = header, GroupItems = header.Rows, UniqueId = IdOf(header) };
                case EventFilterHeaderViewModel filterHeader:
                    return new MvxGroupedData { Key = filterHeader, GroupItems = filterHeader.Filters, UniqueId = IdOf(filterHeader) };
                default:
                    return null;
            }
        }

        protected override long GetChildItemUniqueId(object item)
        {
            return IdOf(item);
        }

        private long IdOf(object item)
        {
            return (long)_ids.GetValue(item, x => _nextId++);
        }
    }
}
