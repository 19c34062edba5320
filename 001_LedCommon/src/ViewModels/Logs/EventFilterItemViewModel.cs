/*
 * Checkbox-style filter entry for one diagnostics event type, with the label Error or Event.
 */
using System;
using Led.Common.Model.Diagnostics;
using Led.Common.Resources;

namespace Led.Common.ViewModels.Logs
{
	public class EventFilterItemViewModel : BaseFilterItemViewModel
	{
		public DiagnosticsEventType Type;

		private bool _selected;

		public override string Name
		{
			get
			{
				switch (Type)
				{
					case DiagnosticsEventType.Error:
						return StringRes.Error;

					case DiagnosticsEventType.Event:
						return StringRes.Event;

					default:
						// Any other event type has no label and throws.
						throw new NotImplementedException();
				}
			}
		}

		public bool Selected
		{
			get => _selected;
			set
			{
				// Notifies on every set, even when the value is unchanged.
				_selected = value;
				RaisePropertyChanged(() => Selected);
			}

		}
	}
}
