/*
 * Titled group of filter entries, which can mix event type items and date range items through
 * their common base.
 */
using System.Collections.Generic;
using MvvmCross.ViewModels;

namespace Led.Common.ViewModels.Logs
{
	public class EventFilterHeaderViewModel : MvxNotifyPropertyChanged
	{
		public string Name { get; set; }

		public List<BaseFilterItemViewModel> Filters { get; set; }
	}
}
