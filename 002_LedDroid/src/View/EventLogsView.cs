/*
 * Shows the diagnostics event log as a tab of DiagnosticsView rather than as a page of its own: it
 * supplies its presentation at run time as a tab titled Events in the host's view pager. It lists
 * events through a custom adapter and shows the selected filters as closable chips. Each new
 * SelectedFilters list from the view model rebuilds every chip; closing a chip looks up the filter
 * by its name, runs the remove command and drops the chip view. It does not derive from BaseView,
 * so it sets no toolbar titles and handles no back press.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using AndroidX.Core.Content;
using AndroidX.RecyclerView.Widget;
using Google.Android.Material.Chip;
using Google.Android.Material.TextField;
using Led.Common.ViewModels;
using Led.Common.ViewModels.Logs;
using Led.Droid.Activity;
using Led.Droid.Controls;
using Led.Droid.View.Diagnostics;
using MvvmCross.Base;
using MvvmCross.Binding.BindingContext;
using MvvmCross.DroidX.RecyclerView;
using MvvmCross.Platforms.Android.Binding.BindingContext;
using MvvmCross.Platforms.Android.Presenters.Attributes;
using MvvmCross.Platforms.Android.Views.Fragments;
using MvvmCross.Presenters;
using MvvmCross.Presenters.Attributes;
using MvvmCross.ViewModels;

namespace Led.Droid.View
{
    public class EventLogsView : MvxFragment<EventLogsViewModel>, IMvxOverridePresentationAttribute, Android.Views.View.IOnClickListener
    {
        private ChipGroup _chipList;
        private List<BaseFilterItemViewModel> _filters;

        protected int LayoutResource => Resource.Layout.EventLogsView;

        public override Android.Views.View OnCreateView(LayoutInflater inflater, ViewGroup container, Android.OS.Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);
            var view = this.BindingInflate(LayoutResource, null);
            var list = view.FindViewById<MvxRecyclerView>(Resource.Id.rv_diagnosticsLogs);
            // The last argument is 12 dp in pixels, rounded: at density 2.0, 2.0 * 12 + 0.5 =
            // 24.5, cast to 24.
            list.AddItemDecoration(new CustomDividerItemDecoration(ContextCompat.GetDrawable(Context, Resource.Drawable.list_divider), false, false, (int)(Resources.DisplayMetrics.Density * 12 + 0.5f)));
            list.Adapter = new DiagnosticsEventsRealmRecyclerAdapter((IMvxAndroidBindingContext)BindingContext, list);
            _chipList = view.FindViewById<ChipGroup>(Resource.Id.chipListDiagnostics);
            // Bind comes after _chipList is found, since applying the binding can run the Filters
            // setter, which uses the chip group.
            Bind();
            return view;
        }

        public MvxBasePresentationAttribute PresentationAttribute(MvxViewModelRequest request)
        {
            return new MvxTabLayoutPresentationAttribute(Common.Resources.StringRes.Events,
                Resource.Id.main_view_pager, Resource.Id.tabs,
                null, false,
                typeof(DiagnosticsView));
        }

        private Chip CreateChip(BaseFilterItemViewModel model)
        {
            var chip = (Chip)LayoutInflater.Inflate(Resource.Layout.ChipFilter, null, false);
            chip.Text = model.Name;
            // Not checkable, so a tap on the chip body changes nothing; only the close icon acts,
            // through OnClick.
            chip.Checkable = false;
            chip.SetOnCloseIconClickListener(this);
            return chip;
        }

        public List<BaseFilterItemViewModel> Filters
        {
            get => _filters;
            set
            {
                _filters = value;
                //Remove The listener
                for (int i = 0; i < _chipList.ChildCount; i++)
                {
                    var child = _chipList.GetChildAt(i);
                    if (child is Chip chip)
                    {
                        chip.SetOnCloseIconClickListener(null);
                    }
                }
                _chipList.RemoveAllViews();
                foreach (var filter in value)
                {
                    _chipList.AddView(CreateChip(filter));
                }
            }
        }

        private void Bind()
        {
            var set = this.CreateBindingSet<EventLogsView, EventLogsViewModel>();
            set.Bind(this)
                .For(v => v.Filters)
                .To(vm => vm.SelectedFilters);
            set.Apply();
        }

        public void OnClick(Android.Views.View v)
        {
            var text = (v as Chip)?.Text;
            // Filters are matched by display name, so if two share a name the first one is
            // removed.
            var model = _filters.First(x => x.Name == text);
            // The command is not awaited; the chip goes away at once.
            ViewModel.RemoveFilterCommand.ExecuteAsync(model);
            _chipList.RemoveView(v);
        }
    }
}
