/*
 * One date field of a filter form, acting as either the start or the end date. A picked value is
 * not stored here. The setter hands it to the parent EventFilterViewModel, which it reaches
 * through a weak reference and which sets DateTime back. MinDate and MaxDate give the range that
 * the picker allows.
 */
using System;

using Led.Common.Converters;
using Led.Common.Resources;

namespace Led.Common.ViewModels.Logs
{
	public class DateRangeItemViewModel : BaseFilterItemViewModel
	{
		#region Enums

		public enum ItemTypeEnum
		{
			StartDate,
			EndDate
		}

		#endregion

		#region Variables

		private DateTime _dateTime;
		private DateTime _minDate = new DateTime(2019, 01, 01);
		private DateTime _maxDate;
		public WeakReference _weakParentModel;

		#endregion

		#region Constructors

		public DateRangeItemViewModel(WeakReference weakParentModel)
		{
			_weakParentModel = weakParentModel;
		}

		#endregion

		#region Properties

		/// <summary>
		/// Null when the reference is missing, has been collected or points at another type, and a
		/// picked date is then dropped.
		/// </summary>
		private EventFilterViewModel ParentModel => _weakParentModel != null && _weakParentModel.IsAlive
			? _weakParentModel.Target as EventFilterViewModel
			: null;

		public override string Name
		{
			get
			{
				switch (ItemType)
				{
					case ItemTypeEnum.StartDate:
						return StringRes.StartDate;

					case ItemTypeEnum.EndDate:
						return StringRes.EndDate;

					default:
						// Only the two enum values have captions, and any other value throws.
						throw new NotImplementedException();
				}
			}
		}

		public DateTime SelectedDateTime
		{
			get => DateTime;
			set => ParentModel?.DateSelected(new EventFilterViewModel.DateResult {ItemType = ItemType, SelectedValue = value});
		}

		public DateRangeItemViewModel.ItemTypeEnum ItemType { get; set; }

		public DateTime DateTime
		{
			get => _dateTime;
			set
			{
				_dateTime = value;
				RaisePropertyChanged(() => DateTimeString);
			}
		}

		public DateTime MinDate
		{
			get => _minDate;
			set
			{
				SetProperty(ref _minDate, value);
				// Changing either bound also notifies the other, so bound pickers re-read both
				// limits.
				RaisePropertyChanged(() => MaxDate);
			}
		}

		public DateTime MaxDate
		{
			get => _maxDate;
			set
			{
				SetProperty(ref _maxDate, value);
				RaisePropertyChanged(() => MinDate);
			}
		}

		/// <summary>
		/// A default DateTime (year 1) or DateTime.MaxValue (year 9999) shows as empty text, so an
		/// unset date displays nothing.
		/// </summary>
		public string DateTimeString => (DateTime.Year > 1 && DateTime.Year < 9999) ? DateTimeToLocalStringHelper.ConvertToDateString(DateTime) : string.Empty;

		#endregion
	}
}
