/*
 * Edits the event-log filter as two groups of items built by Initialize from the incoming
 * parameter. Group 0 holds the start and end date items, and group 1 holds one toggle per
 * DiagnosticsEventType. A click on a type item flips it. A click on a date item raises a
 * DateQuestion through Interaction. The view answers by calling DateSelected, which clamps the
 * picked date and moves the other item's bound. SaveCommand closes with a new parameter read back
 * from the items. Prepare or ReloadFromBundle must set _parameter before Initialize runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Led.Common.Model.Diagnostics;
using Led.Common.Resources;
using MvvmCross.Commands;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using Newtonsoft.Json;

namespace Led.Common.ViewModels.Logs
{
    public class EventFilterViewModel : BaseViewModel<EventFilterParameter, EventFilterParameter>
    {
        /// <summary>
        /// Sent to the view so the picker for ItemType only offers values between StartDate and
        /// EndDate.
        /// </summary>
        public class DateQuestion
        {
            public DateTime StartDate { get; set; }
            public DateTime EndDate { get; set; }
            public DateRangeItemViewModel.ItemTypeEnum ItemType { get; set; }
        }

        /// <summary>
        /// The view's answer to a DateQuestion, handed back through DateSelected.
        /// </summary>
        public class DateResult
        {
            public DateRangeItemViewModel.ItemTypeEnum ItemType { get; set; }
            public DateTime SelectedValue { get; set; }
        }

        private readonly IUserDialogs _userDialogs;

        /// <summary>
        /// Initialize dereferences this, so it must already be set by Prepare or by
        /// ReloadFromBundle.
        /// </summary>
        private EventFilterParameter _parameter;

        /// <summary>
        /// Index 0 is the period group and index 1 is the type group; every command and
        /// DateSelected reach items through these fixed positions.
        /// </summary>
        public List<EventFilterHeaderViewModel> Items { get; set; } = new List<EventFilterHeaderViewModel>();

        private IMvxAsyncCommand<BaseFilterItemViewModel> _itemClickCommand;

        public IMvxAsyncCommand<BaseFilterItemViewModel> ItemClickCommand =>
            _itemClickCommand ??= new MvxAsyncCommand<BaseFilterItemViewModel>(async item =>
            {
                switch (item)
                {
                    // The picker is bounded by the other date item. Picking a start is capped at
                    // the current end, and picking an end starts no earlier than the current
                    // start.
                    case DateRangeItemViewModel dateRangeItemViewModel:

                        // The same earliest bound that Initialize gives the start item.
                        var minDate = new DateTime(2019, 1, 1);
                        var maxDate = DateTime.MaxValue;
                        switch (dateRangeItemViewModel.ItemType)
                        {
                            case DateRangeItemViewModel.ItemTypeEnum.StartDate:
                                maxDate = Items[0].Filters.Cast<DateRangeItemViewModel>()
                                    .First(x => x.ItemType == DateRangeItemViewModel.ItemTypeEnum.EndDate)
                                    .DateTime;
                                break;
                            case DateRangeItemViewModel.ItemTypeEnum.EndDate:
                                minDate = Items[0].Filters.Cast<DateRangeItemViewModel>()
                                    .First(x => x.ItemType == DateRangeItemViewModel.ItemTypeEnum.StartDate)
                                    .DateTime;
                                break;
                        }
                        
                        // Raising only asks the view to show a picker; the chosen value arrives
                        // later through DateSelected, not here.
                        _interaction.Raise(new DateQuestion
                        {
                            StartDate = minDate, EndDate = maxDate, ItemType = dateRangeItemViewModel.ItemType
                        });
                        
                        break;

                    case EventFilterItemViewModel eventFilterItemViewModel:
                        // Only the flag changes here; the selection is read when SaveCommand runs.
                        eventFilterItemViewModel.Selected = !eventFilterItemViewModel.Selected;
                        break;
                }
            });

        /// <summary>
        /// Exposed as Interaction for the view to subscribe to; Raise has effect only once
        /// something is listening.
        /// </summary>
        private MvxInteraction<DateQuestion> _interaction = new MvxInteraction<DateQuestion>();
        private bool _dateRangeIsValid = true;
        private IMvxCommand _saveCommand;
        private IMvxCommand _clearCommand;
        private string _dateTimeRangeError;

        public EventFilterViewModel(IMvxNavigationService navigationService, IUserDialogs userDialogs) : base(
            navigationService)
        {
            _userDialogs = userDialogs;
            PageTitle = StringRes.Filter;
        }

        public string DateTimeRangeError
        {
            get => _dateTimeRangeError;
            set => SetProperty(ref _dateTimeRangeError, value);
        }

        /// <summary>
        /// Setting true also clears DateTimeRangeError; setting false leaves any existing message
        /// untouched.
        /// </summary>
        public bool DateRangeIsValid
        {
            get => _dateRangeIsValid;
            set
            {
                SetProperty(ref _dateRangeIsValid, value);
                if (value)
                {
                    DateTimeRangeError = string.Empty;
                }
            }
        }

        public IMvxCommand SaveCommand =>
            _saveCommand ??= new MvxCommand(() =>
            {
                // Returns a fresh parameter to the caller. The types are the selected items in the
                // enum order Initialize created them, and the dates come from the two group-0
                // items.
                NavigationService.Close(this,
                    new EventFilterParameter
                    {
                        EventTypes = Items[1].Filters.Cast<EventFilterItemViewModel>().Where(x => x.Selected)
                            .Select(x => x.Type).ToList(), 
                        StartDate = Items[0].Filters.Cast<DateRangeItemViewModel>()
                            .First(x => x.ItemType == DateRangeItemViewModel.ItemTypeEnum.StartDate).DateTime,
                        EndDate = Items[0].Filters.Cast<DateRangeItemViewModel>()
                            .First(x => x.ItemType == DateRangeItemViewModel.ItemTypeEnum.EndDate).DateTime
                    });
            });

        public IMvxCommand ClearCommand =>
            _clearCommand ??= new MvxCommand(() =>
            {
                // Resets to one month before today (UTC) through today, with Error selected and
                // Event cleared, which matches EventLogsChipsModel's starting state. The items'
                // MinDate/MaxDate are not touched, and nothing is returned until SaveCommand runs.
                Items[0].Filters.Cast<DateRangeItemViewModel>()
                        .First(x => x.ItemType == DateRangeItemViewModel.ItemTypeEnum.StartDate).DateTime =
                    DateTime.UtcNow.Date.AddMonths(-1);
                Items[0].Filters.Cast<DateRangeItemViewModel>()
                        .First(x => x.ItemType == DateRangeItemViewModel.ItemTypeEnum.EndDate).DateTime =
                    DateTime.UtcNow.Date;
                Items[1].Filters.Cast<EventFilterItemViewModel>().First(x => x.Type == DiagnosticsEventType.Error)
                    .Selected = true;
                Items[1].Filters.Cast<EventFilterItemViewModel>().First(x => x.Type == DiagnosticsEventType.Event)
                    .Selected = false;
            });

        public IMvxInteraction<DateQuestion> Interaction => _interaction;

        /// <summary>
        /// Only stores the parameter; the items are built later in Initialize.
        /// </summary>
        public override void Prepare(EventFilterParameter parameter)
        {
            _parameter = parameter;
        }

        protected override void SaveStateToBundle(IMvxBundle bundle)
        {
            base.SaveStateToBundle(bundle);
            // Stored as JSON under the field's name so ReloadFromBundle can rebuild _parameter
            // after state restore.
            bundle.Data[nameof(_parameter)] = JsonConvert.SerializeObject(this._parameter);
        }

        protected override void ReloadFromBundle(IMvxBundle state)
        {
            base.ReloadFromBundle(state);
            _parameter = JsonConvert.DeserializeObject<EventFilterParameter>(state.Data[nameof(_parameter)]);
        }

        public override async Task Initialize()
        {
            // Each date item's bounds come from the other: the start is limited by the fixed
            // earliest date and the incoming end date, and the end by the incoming start date and
            // DateTime.MaxValue.
            Items.Add(new EventFilterHeaderViewModel
            {
                Name = StringRes.PeriodOfTime.ToUpper(),
                Filters = new List<BaseFilterItemViewModel>
                {
                    new DateRangeItemViewModel(new WeakReference(this))
                    {
                        ItemType = DateRangeItemViewModel.ItemTypeEnum.StartDate, DateTime = _parameter.StartDate,
                        MinDate = new DateTime(2019, 1, 1), MaxDate = _parameter.EndDate
                    },
                    new DateRangeItemViewModel(new WeakReference(this))
                    {
                        ItemType = DateRangeItemViewModel.ItemTypeEnum.EndDate, DateTime = _parameter.EndDate,
                        MinDate = _parameter.StartDate,
                        MaxDate = DateTime.MaxValue
                    }
                }
            });
            // One item per enum value, selected when the incoming EventTypes contains it. An empty
            // list leaves every type unselected, and a null list throws on Contains.
            Items.Add(new EventFilterHeaderViewModel()
            {
                Name = StringRes.Type.ToUpper(),
                Filters = ((Enum.GetValues(typeof(DiagnosticsEventType))
                    .Cast<DiagnosticsEventType>()).Select(x => new EventFilterItemViewModel()
                {
                    Type = x,
                    Selected = _parameter.EventTypes.Contains(x)
                }).Cast<BaseFilterItemViewModel>()).ToList()
            });
        }

        /// <summary>
        /// Callback from the view with the date picked for one item; it finds the target item by
        /// ItemType.
        /// </summary>
        public void DateSelected(DateResult response)
        {
            var item = Items[0].Filters.Cast<DateRangeItemViewModel>()
                .First(x => x.ItemType == response.ItemType);
            // SpecifyKind relabels the value as UTC without shifting it, so a picked 10:00 stays
            // 10:00, now marked UTC.
            item.DateTime = DateTime.SpecifyKind(response.SelectedValue, DateTimeKind.Utc);
            switch (item.ItemType)
            {
                case DateRangeItemViewModel.ItemTypeEnum.StartDate:
                {
                    var dateRange = Items[0].Filters.Cast<DateRangeItemViewModel>()
                        .First(x => x.ItemType == DateRangeItemViewModel.ItemTypeEnum.EndDate);
                    // A start later than the end is pulled back to equal the end, so the range
                    // never inverts. The end item's MinDate then follows the final start.
                    if (item.DateTime > dateRange.DateTime)
                    {
                        item.DateTime = dateRange.DateTime;
                    }

                    dateRange.MinDate = item.DateTime;
                    break;
                }

                case DateRangeItemViewModel.ItemTypeEnum.EndDate:
                {
                    var dateRange = Items[0].Filters.Cast<DateRangeItemViewModel>()
                        .First(x => x.ItemType == DateRangeItemViewModel.ItemTypeEnum.StartDate);
                    // Mirror of the start case: an end earlier than the start is raised to the
                    // start, and the start item's MaxDate follows the final end.
                    if (item.DateTime < dateRange.DateTime)
                    {
                        item.DateTime = dateRange.DateTime;
                    }

                    dateRange.MaxDate = item.DateTime;
                    break;
                }
            }
        }
    }
}
