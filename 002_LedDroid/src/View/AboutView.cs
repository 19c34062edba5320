using Led.Common;
using Led.Common.ViewModels;
using Led.Common.ViewModels.Info;
using Led.Droid.View;
using MvvmCross.Platforms.Android.Presenters.Attributes;
using Xamarin.Essentials;

namespace Led.Droid.View
{
    /// <summary>
    /// A menu root: shown in the content frame, like the other roots, without adding a back stack entry.
    /// </summary>
    [MvxFragmentPresentation(typeof(MenuViewModel), Resource.Id.content_frame, false)]
    public class AboutView : BaseView<AboutViewModel>
    {
        protected override int LayoutResource => Resource.Layout.AboutView;

        public AboutView()
        {

        }
    }
}
