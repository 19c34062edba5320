/*
 * Shows the configuration guide in the menu body, adding a back stack entry.
 */
using Led.Common.Resources;
using Led.Common.ViewModels;
using Led.Common.ViewModels.Guide;
using Led.Droid.PresentationAttributes;
using MvvmCross.Platforms.Android.Presenters.Attributes;

namespace Led.Droid.View
{
	[MvxFragmentPresentation(typeof(MenuViewModel), Resource.Id.menuBody, true)]
	public class ConfigurationGuideView : BaseView<ConfigurationGuideViewModel>
	{
		protected override int LayoutResource => Resource.Layout.ConfigurationGuideView;

	    /// <summary>
	    /// The empty body skips the base PageTitle binding, so this page sets no toolbar title.
	    /// </summary>
	    protected override void Bind() { }
    }
}
