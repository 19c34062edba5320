using Android.Views;
using AndroidX.Core.Content;
using AndroidX.RecyclerView.Widget;
using Led.Common;
using Led.Common.ViewModels;
using Led.Common.ViewModels.ChangeLanguage;
using Led.Droid.Controls;
using Led.Droid.View;
using MvvmCross.Platforms.Android.Presenters.Attributes;

namespace Led.Droid.View
{
	/// <summary>
	/// Added to the menu body back stack so back returns to the previous page.
	/// </summary>
	[MvxFragmentPresentation(typeof(MenuViewModel), Resource.Id.menuBody, true)]
	internal class ChangeLanguageView : BaseView<ChangeLanguageViewModel>
	{
		protected override int LayoutResource => Resource.Layout.ChangeLanguageView;

		public override Android.Views.View OnCreateView(LayoutInflater inflater, ViewGroup container, Android.OS.Bundle savedInstanceState)
		{
			var view = base.OnCreateView(inflater, container, savedInstanceState);
			// The last argument scales the divider inset by display density, so it stays the same
			// size in density-independent units whatever the font scale.
			view.FindViewById<MvvmCross.DroidX.RecyclerView.MvxRecyclerView>(Resource.Id.recycleView).AddItemDecoration(new CustomDividerItemDecoration(
				ContextCompat.GetDrawable(Context, Resource.Drawable.list_divider_horizontal_left), true, true, (int)(Resources.DisplayMetrics.Density + 0.5f)));
			return view;
		}

	}
}
