/*
 * A filter screen for event logs that picks dates with an inline CalendarView instead of a dialog.
 * The view model raises a DateQuestion through a bound interaction. The view then shows the
 * calendar limited to the question's start and end dates and hides the show button. Picking a date
 * hides the calendar again and sends back a DateResult tagged with the item type remembered from
 * the question. Event handlers are attached in OnStart and removed in OnStop, and the back button
 * closes an open calendar before it does anything else.
 */
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Led.Common.ViewModels;
using MvvmCross.Platforms.Android.Presenters.Attributes;
using System;
using System.Collections.Generic;
using Led.Common.Resources;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Graphics;
using Android.Icu.Text;
using AndroidX.RecyclerView.Widget;
using Led.Common.Converters;
using Led.Common.Helper;
using Led.Common.ViewModels.Logs;
using MvvmCross.AdvancedRecyclerView;
using MvvmCross.AdvancedRecyclerView.Data.EventArguments;
using MvvmCross.AdvancedRecyclerView.ViewHolders;
using MvvmCross.Base;
using MvvmCross.Binding;
using MvvmCross.Binding.BindingContext;
using MvvmCross.ViewModels;

namespace Led.Droid.View.Logs
{
    using View = Android.Views.View;

    [MvxFragmentPresentation(typeof(MenuViewModel), Resource.Id.fragment_container,
        true)]
    internal class EventFilterView : BaseView<EventFilterViewModel>
    {
        /// <summary>
        /// Assigned through the Interaction property by the binding set up in Bind.
        /// </summary>
        private IMvxInteraction<EventFilterViewModel.DateQuestion> _interaction;
        private CalendarView _calendar;
        private TextView _showButton;
        /// <summary>
        /// Item type taken from the last question and carried into the DateResult, because the
        /// calendar's date-change event has no link back to the question.
        /// </summary>
        private DateRangeItemViewModel.ItemTypeEnum _currentItemType;
		private MvxAdvancedExpandableRecyclerView _recyclerViewFilterItems;
        
        protected override int LayoutResource => Resource.Layout.layout_event_filter;
        protected override int? MenuResource => Resource.Menu.menu_reset;
        protected override bool ToolbarTitleVisible => false;
        protected override bool SecondaryToolbarTitleVisible => true;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = base.OnCreateView(inflater, container, savedInstanceState);
            _calendar = view.FindViewById<CalendarView>(Resource.Id.calendar);
            // The calendar stays hidden until a date question arrives.
            _calendar.Visibility = ViewStates.Gone;

            // Every ImageButton at any depth inside the calendar is tinted white, so the whole
            // subtree is walked rather than just the direct children.
            var images = GetViews(_calendar).OfType<ImageButton>();
            foreach (var img in images)
            {
                img.ImageTintList = Android.Content.Res.ColorStateList.ValueOf(Color.White);
            }

            _showButton = view.FindViewById<TextView>(Resource.Id.showButton);
	        _recyclerViewFilterItems = view.FindViewById<MvxAdvancedExpandableRecyclerView>(Resource.Id.recyclerView_filter_items);
	        
            return view;
        }

        /// <summary>
        /// Lists all descendants depth-first in pre-order, leaving out the view itself; a view that
        /// is not a ViewGroup gives an empty list. For example, a root with children A (which holds
        /// A1) and B gives [A, A1, B].
        /// </summary>
        private List<View> GetViews(View view)
        {
            var list = new List<View>();
            
            var g = view as ViewGroup;
            if (g is not null)
            {
                for (var i = 0; i < g.ChildCount; i++)
                {
                    var child = g.GetChildAt(i);
                    list.Add(child);
                    list.AddRange(GetViews(child));
                }
            }

            return list;
        }

        public override void OnStart()
        {
            base.OnStart();
            
            // Each subscription is paired with the removal in OnStop, so no handler runs while the
            // fragment is stopped and a restart does not attach a handler twice.
            _calendar.DateChange += CalendarOnDateChanged;
            _recyclerViewFilterItems.ExpandableItemAdapter.ChildItemBound += ExpandableItemAdapterOnChildItemBound;
        }

        public override void OnStop()
        {
            base.OnStop();
            
            _calendar.DateChange -= CalendarOnDateChanged;
            _recyclerViewFilterItems.ExpandableItemAdapter.ChildItemBound -= ExpandableItemAdapterOnChildItemBound;
        }
        
        /// <summary>
        /// Calls OnAttachedToWindow on every child view holder as it is bound; the cast assumes the
        /// adapter creates MvxAdvancedRecyclerViewHolder instances.
        /// </summary>
        private void ExpandableItemAdapterOnChildItemBound(MvxExpandableItemAdapterBoundedArgs obj)
        {
            ((MvxAdvancedRecyclerViewHolder)obj.ViewHolder).OnAttachedToWindow();
        }

        public override void OnPrepareOptionsMenu(IMenu menu)
        {
            base.OnPrepareOptionsMenu(menu);

            menu.FindItem(Resource.Id.reset).SetTitle(StringRes.Reset);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Resource.Id.reset)
            {
                ViewModel.ClearCommand.Execute();
                return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        public IMvxInteraction<EventFilterViewModel.DateQuestion> Interaction
        {
            get => _interaction;
            set
            {
                // Detaches from the previous interaction so that rebinding does not leave two
                // subscriptions raising the calendar.
                if (_interaction != null)
                {
                    _interaction.Requested -= OnInteractionRequested;
                }
                
                _interaction = value;
                _interaction.Requested += OnInteractionRequested;
            }
        }

        protected override void Bind()
        {
            base.Bind();

            var bindingSet = this.CreateBindingSet<EventFilterView, EventFilterViewModel>();
            // This one-way binding pushes the view model's interaction into the property, and the
            // property's setter wires up the handler.
            bindingSet.Bind(this).For(view => view.Interaction).To(viewModel => viewModel.Interaction).OneWay();
            bindingSet.Apply();
        }

        private void OnInteractionRequested(object sender, MvxValueEventArgs<EventFilterViewModel.DateQuestion> e)
        {
            _currentItemType = e.Value.ItemType;
            var minDate = e.Value.StartDate;
            var maxDate = e.Value.EndDate;
            
            // The work is posted to the UI thread because it changes views.
            Activity.RunOnUiThread(() =>
            {
                _calendar.Visibility = ViewStates.Visible;
                _showButton.Visibility = ViewStates.Gone;
                var calendarUtil = Android.Icu.Util.Calendar.Instance;
                // DateTime months run from 1 and Android Calendar months from 0, so March (3)
                // becomes 2. Only the date fields change, so the limits keep the current time of
                // day, and MinDate and MaxDate take milliseconds.
                calendarUtil.Set(minDate.Year, minDate.Month - 1, minDate.Day);
                _calendar.MinDate = calendarUtil.Time.Time;
                calendarUtil.Set(maxDate.Year, maxDate.Month - 1, maxDate.Day);
                _calendar.MaxDate = calendarUtil.Time.Time;
            });
        }

        private void CalendarOnDateChanged(object sender, CalendarView.DateChangeEventArgs e)
        {
            _calendar.Visibility = ViewStates.Gone;
            _showButton.Visibility = ViewStates.Visible;
            var calendarUtil = Android.Icu.Util.Calendar.Instance;
            // The event's month is already zero-based, so it goes to the Android Calendar
            // unchanged, and this moves the calendar's shown date to the selection.
            calendarUtil.Set(e.Year, e.Month, e.DayOfMonth);
            _calendar.Date = calendarUtil.Time.Time;
            
            // The month gets +1 for DateTime, so event month 2 becomes March.
            ViewModel.DateSelected(new EventFilterViewModel.DateResult()
            {
                ItemType = _currentItemType,
                SelectedValue = new DateTime(e.Year, e.Month + 1, e.DayOfMonth),
            });
        }
        
        public override async Task<bool> OnBackPressed()
        {
            // While the calendar is open, back only closes it and restores the show button, and
            // returning true consumes the press; otherwise navigation falls through to the base.
            if (_calendar.Visibility == ViewStates.Visible)
            {
                _calendar.Visibility = ViewStates.Gone;
                _showButton.Visibility = ViewStates.Visible;
                return true;
            }
            
            return await base.OnBackPressed();
        }
    }
}
