/*
 * Shows the page that ends the configuration guide in frameLayoutContent, using the app's own
 * presentation attribute tied to ConfigurationGuideView, and swaps the main toolbar title for the
 * secondary one.
 */
using Led.Common.Resources;
using Led.Common.ViewModels;
using Led.Common.ViewModels.Guide;
using Led.Droid.PresentationAttributes;

namespace Led.Droid.View
{
	[LedFragmentPresentationAttribute(null, Resource.Id.frameLayoutContent, true,
	int.MinValue, int.MinValue, int.MinValue, int.MinValue, int.MinValue,
	typeof(ConfigurationGuideView))]
	public class CompleteConfigurationGuideView : BaseView<CompleteConfigurationGuideViewModel>
	{
		protected override int LayoutResource => Resource.Layout.CompleteConfigurationGuideView;

		protected override bool ToolbarTitleVisible => false;

		protected override bool SecondaryToolbarTitleVisible => true;

	}
}
