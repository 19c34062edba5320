/*
 * Tracks the event-log filter shown as chips. It starts with the last month and Error only. Apply
 * takes over a filter returned by EventFilterViewModel, and SetDefaultDates widens the dates to
 * the sentinels. Each Is…Applied flag is derived on read from the current fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Led.Common.Model.Diagnostics;

namespace Led.Common.ViewModels.Logs
{
    public class EventLogsChipsModel
    {
        public DateTime StartDate;
        public DateTime EndDate;
        /// <summary>
        /// These sentinels mean "no date filter"; IsDateFilterApplied compares against them.
        /// </summary>
        public DateTime StartDateDefault = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
        public DateTime EndDateDefault = DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc);

        private List<DiagnosticsEventType>
            _eventTypes = new List<DiagnosticsEventType> {DiagnosticsEventType.Error};

        public EventLogsChipsModel()
        {
            StartDate = DateTime.UtcNow.Date.AddMonths(-1);
            EndDate = DateTime.UtcNow.Date;
        }

        /// <summary>
        /// DateTime equality compares ticks only and ignores Kind, so the Unspecified copies made
        /// by SetDefaultDates still count as unfiltered.
        /// </summary>
        public bool IsDateFilterApplied => StartDate != StartDateDefault || EndDate != EndDateDefault;

        /// <summary>
        /// This reads the backing list rather than EventTypes, so an empty list means "no type
        /// filter" even though the getter then reports every type.
        /// </summary>
        public bool IsTypedFilterApplied => _eventTypes.Any();

        public void Apply(EventFilterParameter parameter)
        {
            // The list reference is stored, not a copy, so RemoveType later edits the caller's
            // list.
            EventTypes = parameter.EventTypes;
            StartDate = parameter.StartDate;
            EndDate = parameter.EndDate;
        }

        public void SetDefaultDates()
        {
            // Copies through Ticks, so the new values have Unspecified kind but the same ticks as
            // the sentinels.
            StartDate = new DateTime(StartDateDefault.Ticks);
            EndDate = new DateTime(EndDateDefault.Ticks);
        }

        public List<DiagnosticsEventType> EventTypes
        {
            get
            {
                var result = _eventTypes;
                // An empty list stands for all types: removing Error from {Error} leaves it empty,
                // and the getter then returns every enum value. A non-empty list is returned as
                // the backing list itself.
                if (!result.Any())
                {
                    result = Enum.GetValues(typeof(DiagnosticsEventType)).Cast<DiagnosticsEventType>().ToList();
                }

                return result;
            }
            set => _eventTypes = value;
        }

        public void RemoveType(DiagnosticsEventType type)
        {
            _eventTypes.Remove(type);
        }

        public bool IsFiltersApplied => IsDateFilterApplied || IsTypedFilterApplied;
    }
}
