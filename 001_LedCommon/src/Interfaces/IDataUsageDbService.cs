/*
 * Internal store of app usage figures: each int method takes a value for one counter, and
 * GetUsageData reads them as a UsageDataModel. History entries are returned in a dictionary keyed
 * by string id, the id DeleteUsageDataHistory takes; ClearDataHistory selects by device id and
 * DataHistoryType.
 */
using System.Collections.Generic;
using Led.Common.Model.Manager;
using Led.Common.Service;

namespace Led.Common.Interfaces
{
    internal interface IDataUsageDbService
    {
        void AddConnectionsToDevicesCount(int value);

        void BluetoothConnectionTime(int value);

        void ConfigurationScreensTimeSpent(int value);

        void DeviceDetailsScreenTimeSpent(int value);

        void EventLogRefreshCount(int value);

        void MetricsRefreshCount(int value);

        void AppLaunchCount(int value);

        UsageDataModel GetUsageData();

        void Clear();

        void AddUsageDataHistory(UsageDataHistoryModel model);

        Dictionary<string, UsageDataHistoryModel> GetUsageDataHistory();

        void DeleteUsageDataHistory(string id);

        void ClearDataHistory(string deviceId, DataHistoryType dataHistoryType);
    }
}
