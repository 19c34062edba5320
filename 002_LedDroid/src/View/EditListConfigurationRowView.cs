/*
 * Shows the page for editing a configuration's list of rows, hiding the main toolbar title and
 * showing the secondary one, and adds a divider decoration to its identifier list after the base
 * view is inflated.
 */
using Led.Droid.View;
using Android.Views;
using AndroidX.Core.Content;
using AndroidX.RecyclerView.Widget;
using Led.Common;
using Led.Common.ViewModels;
using Led.Common.ViewModels.EditConfiguration;
using Led.Droid.Controls;
using Led.Droid.PresentationAttributes;
using MvvmCross.DroidX.RecyclerView;
using MvvmCross.Platforms.Android.Presenters.Attributes;

namespace Led.Droid.View
{
	/// <summary>
	/// Two presentation attributes let the page appear either in the menu body or in
	/// frameLayoutContent tied to ConfigurationGuideView; which one is used is decided outside this
	/// class.
	/// </summary>
	[MvxFragmentPresentation(typeof(MenuViewModel), Resource.Id.menuBody, true)]
	[MvxFragmentPresentation(null, Resource.Id.frameLayoutContent, true,
	int.MinValue, int.MinValue, int.MinValue, int.MinValue, int.MinValue,
	typeof(ConfigurationGuideView))]
	public class EditListConfigurationRowView : BaseView<EditListConfigurationRowViewModel>
	{
		protected override int LayoutResource => Resource.Layout.EditListConfigurationRowView;

		protected override bool ToolbarTitleVisible => false;

		protected override bool SecondaryToolbarTitleVisible => true;

		public override Android.Views.View OnCreateView(LayoutInflater inflater, ViewGroup container, Android.OS.Bundle savedInstanceState)
		{
			var view = base.OnCreateView(inflater, container, savedInstanceState);
			view.FindViewById<MvxRecyclerView>(Resource.Id.identifierList).AddItemDecoration(new CustomDividerItemDecoration(
				ContextCompat.GetDrawable(Context, Resource.Drawable.list_divider),false, true, 1));
			return view;
		}
	}
}
