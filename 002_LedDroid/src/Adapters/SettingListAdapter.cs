using Android.Views;
using Led.Common.ViewModels.Info;
using MvvmCross.Binding.BindingContext;
using MvvmCross.DroidX.RecyclerView;
using MvvmCross.Platforms.Android.Binding.BindingContext;

namespace Led.Droid.Adapters
{
    /// <summary>
    /// The rows of SettingsViewModel.Settings, each kind in its own layout: a switch, a value (language,
    /// measurement system) or a plain title (share). The view type is the layout id. Items source and
    /// the click, bound to SettingsCommand in SettingsView's layout, move over from the list's first
    /// adapter when SettingsView sets this one.
    /// </summary>
    public class SettingListAdapter : MvxRecyclerAdapter
    {
        public SettingListAdapter(IMvxBindingContext bindingContext)
            : base((IMvxAndroidBindingContext)bindingContext)
        {
        }

        public override int GetItemViewType(int position)
        {
            switch (GetItem(position))
            {
                case SettingsRadioItemViewModel _:
                    return Resource.Layout.list_item_setting_switch;
                case SettingsShareItemViewModel _:
                    return Resource.Layout.list_item_setting_title;
                default:
                    return Resource.Layout.list_item_setting_value;
            }
        }

        protected override Android.Views.View InflateViewForHolder(ViewGroup parent, int viewType, IMvxAndroidBindingContext bindingContext)
        {
            return bindingContext.BindingInflate(viewType, parent, false);
        }
    }
}
