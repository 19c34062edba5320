using Led.Common.Model.DB;
using Led.Common.Model.Diagnostics;
using Led.Common.ViewModels.Logs;
using Realms;
using System;
using System.Collections.Generic;

namespace Led.Common.Interfaces
{
    /// <summary>
    /// Realm-backed store of diagnostics data, keyed by device address so data from several devices
    /// stays apart.
    /// </summary>
    public interface IDiagnosticsDbService
    {
        //Events
        bool AreAnyEventsExist(string deviceAddress);
        List<DeviceEventModel> GetAllEvents(string deviceAddress);
        /// <summary>
        /// Count limits how many of the newest events are returned.
        /// </summary>
        List<DeviceEventModel> GetAllLastEvents(string deviceAddress, int count);
        /// <summary>
        /// Returns a live Realm collection; call EndObserveEvents when the view stops listening.
        /// </summary>
        IRealmCollection<DbDeviceEvent> ObserveEvents(string deviceAddress, bool isFiltered, DateTime startDate, DateTime endDate, List<DiagnosticsEventType> types);
        void ClearEvents(string deviceAddress);
        void EndObserveEvents();

        /// <summary>
        /// Save the given events into the db
        /// </summary>
        /// <param name="deviceAddress">The device</param>
        /// <param name="events">Events to save. All are sorted from the newest.</param>
        /// <param name="indexes">Ranges in 'events' that was added on the defice when download</param>
        /// <returns>'events' with total custom index</returns>
        List<DeviceEventModel> SaveEvents(string deviceAddress, List<DeviceEventModel> events, List<Range> indexes);

        // Metric counters
        List<DeviceMetricCounterModel> GetMetricCounters(string deviceAddress);
        /// <summary>
        /// Saving replaces what is stored for this device, as with the other Save methods here.
        /// </summary>
        void SaveMetricCounters(string deviceAddress, List<DeviceMetricCounterModel> metricCounters);

        // Metric histogram
        List<DeviceHistogramItemModel> GetMetricHistogram(string deviceAddress);
        void SaveMetricHistogram(string deviceAddress, List<DeviceHistogramItemModel> metricHistogram);

        // Latest logs
        List<LatestLogEntryModel> GetLatestEvents(string deviceAddress);
        void SaveLatestEvents(string deviceAddress, List<LatestLogEntryModel> latestEvents);

        // Event indexes
        void SaveEventIndexes(string deviceAddress, List<Range> indexes);
        /// <summary>
        /// Ranges written by SaveEvents or SaveEventIndexes, read back to place later downloads.
        /// </summary>
        List<Range> GetEventIndexes(string deviceAddress);
    }
}
