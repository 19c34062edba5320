/*
 * Filter settings passed between screens: the chosen event types plus a start date and an end
 * date.
 */
using System;
using System.Collections.Generic;
using Led.Common.Model.Diagnostics;

namespace Led.Common.ViewModels.Logs
{
	public class EventFilterParameter
	{
		public List<DiagnosticsEventType> EventTypes { get; set; }

		public DateTime StartDate { get; set; }

		public DateTime EndDate { get; set; }
	}
}
