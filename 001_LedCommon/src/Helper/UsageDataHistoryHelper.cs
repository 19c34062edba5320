/*
 * Converts device configuration, metric counters and events into dictionaries for usage data
 * history.
 */
using Led.Common.Model;
using Led.Common.Model.Ble;
using Led.Common.Model.Diagnostics;
using Led.Common.Model.Manager;
using Led.Common.ViewModels.Logs;
using System.Collections.Generic;
using System.Linq;

namespace Led.Common.Helper
{
    internal class UsageDataHistoryHelper
    {
        public static Dictionary<string, string> Convert(DeviceConfigurationModel deviceConfigurationModel, FirmwareVersion firmware)
        {
            var dic = new Dictionary<string, string>();
            foreach (var field in deviceConfigurationModel.WriteableFields(firmware))
            {
                // Keys are "w" plus the field id; Dictionary.Add throws if two writeable fields
                // share an id.
                dic.Add("w" + field.Id, field.CommandValue);
            }
            return dic;
        }

        public static Dictionary<int, MetricNetModel> Convert(List<BaseMetricCounterViewModel> items)
        {
            var dic = new Dictionary<int, MetricNetModel>();
            var i = 1;
            foreach (var item in items)
            {
                // Only MetricCounterViewModel items are kept and numbered from 1; other items are
                // skipped without using a number.
                if (item is MetricCounterViewModel viewModel)
                {
                    dic.Add(i++, new MetricNetModel
                    {
                        FactoryValue = viewModel.FactoryValue,
                        UserValue = viewModel.UserValue
                    });                    
                }
            }
            return dic;
        }

        public static Dictionary<int, EventNetModel> Convert(List<DeviceEventModel> items)
        {
            // Keyed by EventId, so a duplicate event id makes ToDictionary throw.
            return items.ToDictionary(x => x.EventId, k => new EventNetModel
            {
                EventParam = k.LogValue,
                EventTimeStamp = k.DateTimeString
            });
        }

    }
}
