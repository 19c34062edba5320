using Led.Common.ViewModels;
using MvvmCross.Platforms.Android.Presenters.Attributes;

namespace Led.Droid.View
{
    /// <summary>
    /// Shown on the first start, in the content frame like the menu roots; accepting it replaces it
    /// with My devices.
    /// </summary>
    [MvxFragmentPresentation(
        typeof(MenuViewModel),
        Resource.Id.content_frame,
        popBackStackImmediateName: "",
        popBackStackImmediateFlag: MvxPopBackStack.Inclusive)]
    public class TermsOfUseView : BaseView<TermsOfUseViewModel>
    {
        protected override int LayoutResource => Resource.Layout.TermsOfUseView;
    }
}
