using Android.Graphics;
using Android.Views;
using AndroidX.Core.Content;
using MvvmCross.Platforms.Android.Binding.Target;

namespace Led.Droid.Bindings
{
    /// <summary>
    /// "Background": a selected row (a selected list item, the current menu item) gets the selected
    /// colour behind it.
    /// </summary>
    public class LayoutSelectedBinding : MvxAndroidTargetBinding<ViewGroup, bool>
    {
        public LayoutSelectedBinding(ViewGroup target)
            : base(target)
        {
        }

        protected override void SetValueImpl(ViewGroup target, bool value)
        {
            target.SetBackgroundColor(value
                ? new Color(ContextCompat.GetColor(target.Context, Resource.Color.selected))
                : Color.Transparent);
        }
    }
}
