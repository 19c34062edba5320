/*
 * Fragment for a configuration guide page that lists its options in an expandable recycler view,
 * presented under ConfigurationGuideView. OnCreateView keeps a reference to the list's expandable
 * adapter. OnStart and OnStop attach and detach the adapter's bind events as a pair, so the
 * handlers run only while the fragment is started. Group rows are collapsed when the view model's
 * ShowHeader is false, and the skip menu item runs SkipCommand.
 */
using Android.OS;
using Android.Views;
using AndroidX.Core.Content;
using AndroidX.RecyclerView.Widget;
using Led.Common.Resources;
using Led.Common.ViewModels.Guide;
using Led.Droid.Controls;
using Led.Droid.PresentationAttributes;
using MvvmCross.AdvancedRecyclerView;
using MvvmCross.AdvancedRecyclerView.Adapters;
using MvvmCross.AdvancedRecyclerView.Adapters.Expandable;
using MvvmCross.AdvancedRecyclerView.Data.EventArguments;
using static AndroidX.RecyclerView.Widget.RecyclerView;

namespace Led.Droid.View.ConfigurationGuide
{
    using View = Android.Views.View;

	[LedFragmentPresentation(typeof(ConfigurationGuideView), Resource.Id.navigation_configuration_guide, LedFragmentTransactionOption.TagParent, clearTop: true, customPopStyle: MvxPopBackStack.ClearUpTo)]
	public class ConfigurationGuidePageListView : BaseView<ConfigurationGuidePageListViewModel>
    {
        protected override int LayoutResource => Resource.Layout.configuration_guide_page_list;

        protected override int? MenuResource => Resource.Menu.configuration_menu;

        protected override bool ToolbarTitleVisible => false;
        /// <summary>
        /// Unlike the main toolbar title, the secondary toolbar title stays visible on this page.
        /// </summary>
        protected override bool SecondaryToolbarTitleVisible => true;

        private MvxExpandableItemAdapter _adapter;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = base.OnCreateView(inflater, container, savedInstanceState);

            var recyclerView = view.FindViewById<MvxAdvancedExpandableRecyclerView>(Resource.Id.recycler_view);

            // Rows are decorated with a CustomDividerItemDecoration built from the
            // bg_primary_to_control_profies drawable.
            recyclerView.AddItemDecoration(new CustomDividerItemDecoration(ContextCompat.GetDrawable(Context, Resource.Drawable.bg_primary_to_control_profies),
            hasMarginAtStart: true, hasMarginAtEnd: true, containerWidthPcntg: 1));

            // The adapter is stored here because OnStart, which runs after OnCreateView,
            // subscribes to its events.
            _adapter = recyclerView.ExpandableItemAdapter;

            return view;
        }

        public override void OnStart()
        {
            base.OnStart();

            _adapter.GroupItemBound += GroupItemBound;
            _adapter.ChildItemBound += AdapterOnChildItemBound;
        }

        public override void OnStop()
        {
            base.OnStop();

            _adapter.GroupItemBound -= GroupItemBound;
            _adapter.ChildItemBound -= AdapterOnChildItemBound;
        }

        private void AdapterOnChildItemBound(MvxExpandableItemAdapterBoundedArgs obj)
        {
            // Calls the holder's OnAttachedToWindow right after each child bind, so whatever that
            // hook does also runs for holders that are bound again.
            obj.ViewHolder.OnAttachedToWindow();
        }

        private void GroupItemBound(MvxExpandableItemAdapterBoundedArgs headerArgs)
        {
            // With ShowHeader false, the group row is set to Gone and given a 0 by 0 layout size,
            // so it neither draws nor takes space. With ShowHeader true, the bound view is left as
            // the adapter made it.
            if (!ViewModel.ShowHeader)
            {
                var itemView = headerArgs.ViewHolder.ItemView;
                itemView.Visibility = ViewStates.Gone;
                itemView.LayoutParameters = new RecyclerView.LayoutParams(0, 0);
                return;
            }
        }

        public override void OnPrepareOptionsMenu(IMenu menu)
        {
            base.OnPrepareOptionsMenu(menu);
            // The skip item's title comes from StringRes.Skip, set each time the menu is prepared.
            menu.FindItem(Resource.Id.menu_skip).SetTitle(StringRes.Skip);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Resource.Id.menu_skip)
            {
                ViewModel.SkipCommand.Execute();
                return true;
            }

            return base.OnOptionsItemSelected(item);
        }
    }
}
