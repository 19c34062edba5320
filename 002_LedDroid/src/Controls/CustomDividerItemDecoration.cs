using Android.Graphics;
using Android.Graphics.Drawables;
using AndroidX.RecyclerView.Widget;

namespace Led.Droid.Controls
{
    /// <summary>
    /// Draws the divider drawable under each row, inset from both sides of the list by the last
    /// argument, in pixels. hasMarginAtStart adds a divider above the first row and hasMarginAtEnd one
    /// under the last row, which otherwise has none.
    /// </summary>
    public class CustomDividerItemDecoration : RecyclerView.ItemDecoration
    {
        private readonly Drawable _divider;
        private readonly bool _hasMarginAtStart;
        private readonly bool _hasMarginAtEnd;
        private readonly int _inset;

        public CustomDividerItemDecoration(Drawable divider, bool hasMarginAtStart, bool hasMarginAtEnd, int containerWidthPcntg)
        {
            _divider = divider;
            _hasMarginAtStart = hasMarginAtStart;
            _hasMarginAtEnd = hasMarginAtEnd;
            _inset = containerWidthPcntg;
        }

        public override void GetItemOffsets(Rect outRect, Android.Views.View view, RecyclerView parent, RecyclerView.State state)
        {
            var position = parent.GetChildAdapterPosition(view);
            var top = position == 0 && _hasMarginAtStart ? _divider.IntrinsicHeight : 0;
            var bottom = HasDividerUnder(position, parent) ? _divider.IntrinsicHeight : 0;
            outRect.Set(0, top, 0, bottom);
        }

        public override void OnDraw(Canvas c, RecyclerView parent, RecyclerView.State state)
        {
            var left = parent.PaddingLeft + _inset;
            var right = parent.Width - parent.PaddingRight - _inset;
            for (var i = 0; i < parent.ChildCount; i++)
            {
                var child = parent.GetChildAt(i);
                var position = parent.GetChildAdapterPosition(child);
                if (position == 0 && _hasMarginAtStart)
                {
                    _divider.SetBounds(left, child.Top - _divider.IntrinsicHeight, right, child.Top);
                    _divider.Draw(c);
                }
                if (HasDividerUnder(position, parent))
                {
                    _divider.SetBounds(left, child.Bottom, right, child.Bottom + _divider.IntrinsicHeight);
                    _divider.Draw(c);
                }
            }
        }

        private bool HasDividerUnder(int position, RecyclerView parent)
        {
            return position < parent.GetAdapter().ItemCount - 1 || _hasMarginAtEnd;
        }
    }
}
