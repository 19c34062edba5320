using Led.Common.ViewModels;
using Led.Common.ViewModels.ConfigurationTemplateList;
using MvvmCross.Platforms.Android.Presenters.Attributes;

namespace Led.Droid.View.ConfigurationList
{
    /// <summary>
    /// The stored configurations, a menu root shown in the content frame. Each row is a
    /// SwipeRevealLayout whose open state follows the row's IsSwipedToEditMode.
    /// </summary>
    [MvxFragmentPresentation(
        typeof(MenuViewModel),
        Resource.Id.content_frame,
        popBackStackImmediateName: "",
        popBackStackImmediateFlag: MvxPopBackStack.Inclusive)]
    public class ConfigurationListView : BaseView<ConfigurationListViewModel>
    {
        protected override int LayoutResource => Resource.Layout.ConfigurationListView;
    }
}
