/*
 * A horizontal swipe-to-reveal container that needs two children: the first is a secondary view
 * lying underneath, and the second is the main view dragged aside to uncover it. OnLayout stacks
 * both against the drag edge, records their closed and open rectangles in initRects, then snaps to
 * whichever state open or close last requested. Touches pass through OnInterceptTouchEvent and
 * OnTouchEvent into a ViewDragHelper, whose callback clamps and settles the main view, and into a
 * gesture listener that tracks scrolling and tells the parent to stop intercepting. LayoutIsOpen
 * and SwipeEnabled expose open/close and the drag lock as properties.
 */
using System;

using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;

using AndroidX.Core.View;
using AndroidX.CustomView.Widget;

using Java.Lang;
using Math = System.Math;

namespace Led.Droid.View.ConfigurationList
{
    using View = Android.Views.View;

    /// <summary>
    /// Register gives the class this Java name, so layout XML can refer to it by that name.
    /// </summary>
    [Register("led.droid.view.configurationlist.SwipeRevealLayout")]
    public class SwipeRevealLayout : ViewGroup
    {
        /// <summary>
        /// Bundle key under which the base ViewGroup state is saved and read back.
        /// </summary>
        private const string SUPER_INSTANCE_STATE = "saved_instance_state_parcelable";
        /// <summary>
        /// OnViewReleased compares this with the release velocity in dp per second; a release at or
        /// past it in either direction decides open or close regardless of position.
        /// </summary>
        private const int DEFAULT_MIN_FLING_VELOCITY = 300; // dp per second
        private const int DEFAULT_MIN_DIST_REQUEST_DISALLOW_PARENT = 1;

        /// <summary>
        /// Flags for the side the secondary view sits on. init reads mDragEdge from the
        /// SwipeRevealLayout styleable, defaulting to the left edge.
        /// </summary>
        public const int DRAG_EDGE_LEFT = 0x1;
        public const int DRAG_EDGE_RIGHT = 0x1 << 1;

        /// <summary>
        /// In MODE_SAME_LEVEL the secondary view starts pushed one width out past the drag edge and
        /// moves along with the main view; in MODE_NORMAL it stays underneath.
        /// </summary>
        public static int MODE_NORMAL = 0;
        public static int MODE_SAME_LEVEL = 1;

        /// <summary>
        /// Assigned in OnFinishInflate by child order: index 0 is the secondary view and index 1
        /// the main view, which ViewGroup draws on top.
        /// </summary>
        private View mMainView, mSecondaryView;
        /// <summary>
        /// The closed rectangles hold where OnLayout placed the views. The open rectangles are
        /// derived from them in initRects and serve as the targets of open and close.
        /// </summary>
        private readonly Rect mRectMainClose = new Rect();
        private readonly Rect mRectMainOpen = new Rect();
        private readonly Rect mRectSecClose = new Rect();
        private readonly Rect mRectSecOpen = new Rect();

        private int mMinFlingVelocity = DEFAULT_MIN_FLING_VELOCITY;
        private int mMode = MODE_NORMAL;
        private int mDragEdge = DRAG_EDGE_LEFT;
        /// <summary>
        /// Pixel distance the main view must be from both its closed position and its pivot before
        /// a scroll asks the parent to stop intercepting. init sets it to 1 only when attributes
        /// are supplied.
        /// </summary>
        private int mMinDistRequestDisallowParent = 0;

        /// <summary>
        /// Last state requested through open or close. OnLayout re-applies it without animation
        /// after every layout pass, so a relayout keeps the row open or closed.
        /// </summary>
        private bool mIsOpenBeforeInit;
        /// <summary>
        /// The gesture listener sets this on a scroll or fling and clears it on each down.
        /// OnInterceptTouchEvent uses it to intercept after a scroll even while the drag helper
        /// reports idle.
        /// </summary>
        private bool mIsScrolling;
        /// <summary>
        /// When true, interception falls back to the base ViewGroup and the drag callback declines
        /// captures and edge drags.
        /// </summary>
        public bool mLockDrag;

        /// <summary>
        /// Coordinates of the previous event seen by OnInterceptTouchEvent; accumulateDragDist
        /// measures each move from them.
        /// </summary>
        private float mPrevX = -1f;
        private float mPrevY = -1f;
        /// <summary>
        /// Absolute distance moved along the drag axis since the last down event, compared with the
        /// helper's touch slop.
        /// </summary>
        private float mDragDist;

        private ViewDragHelper mDragHelper;
        private GestureDetectorCompat mGestureDetector;

        public SwipeRevealLayout(Context context)
                : base(context)
        {
            // InitCallback must run before init, because init passes mDragHelperCallback and
            // mGestureListener to ViewDragHelper.Create and GestureDetectorCompat. In the reverse
            // order both would receive null.
            InitCallback();
            init(context, null);
        }

        public SwipeRevealLayout(Context context, IAttributeSet attrs)
                : base(context, attrs)
        {
            InitCallback();
            init(context, attrs);
        }

        public SwipeRevealLayout(Context context, IAttributeSet attrs, int defStyleAttr)
                : base(context, attrs, defStyleAttr)
        {
            InitCallback();
            init(context, attrs);
        }

        /// <summary>
        /// Gap in dp that the open position leaves out of the secondary view's width, scaled by
        /// ScaledDensity. At a scale of 2 this is 72 pixels, so with a 200 pixel secondary view the
        /// main view travels 128 pixels.
        /// </summary>
        private const int OffsetInDp = 36;

        private bool _layoutIsOpen;
        private ViewDragHelper.Callback mDragHelperCallback;
        private GestureDetector.IOnGestureListener mGestureListener;

        public bool LayoutIsOpen
        {
            // Returns the last requested state; open and close set it immediately, even while the
            // slide is still animating.
            get => _layoutIsOpen;
            set
            {
                // Assigning the current value does nothing; a changed value starts an animated
                // open or close.
                if (value == _layoutIsOpen)
                {
                    return;
                }

                if (value)
                {
                    open(true);
                }
                else
                {
                    close(true);
                }
            }
        }

        public bool SwipeEnabled
        {
            // Inverse of the drag lock: enabling swipe clears mLockDrag and disabling it sets
            // mLockDrag.
            get => !isDragLocked();
            set => dragLock(!value);
        }

        private void InitCallback()
        {
            // Both helpers receive the owning layout, and the drag callback also gets the
            // open-position offset in pixels.
            var offset = (int)(Resources.DisplayMetrics.ScaledDensity * OffsetInDp);
            mDragHelperCallback = new CustomViewDragHelperCallback(this, offset);
            mGestureListener = new CustomGestureListener(this);
        }

        protected override IParcelable OnSaveInstanceState()
        {
            // Wraps the base state in a Bundle. OnRestoreInstanceState casts the incoming state
            // back to Bundle, so it expects state produced here.
            var bundle = new Bundle();
            bundle.PutParcelable(SUPER_INSTANCE_STATE, base.OnSaveInstanceState());
            return bundle;
        }

        protected override void OnRestoreInstanceState(IParcelable state)
        {
            var bundle = (Bundle)state;
            state = (IParcelable)bundle.GetParcelable(SUPER_INSTANCE_STATE);
            base.OnRestoreInstanceState(state);
        }

        public override bool OnTouchEvent(MotionEvent e)
        {
            // The gesture detector and the drag helper both see every event. Returning true keeps
            // the rest of the gesture coming to this layout once it has taken it.
            mGestureDetector.OnTouchEvent(e);
            mDragHelper.ProcessTouchEvent(e);
            return true;
        }

        public override bool OnInterceptTouchEvent(MotionEvent ev)
        {
            // With dragging locked, the layout intercepts like a plain ViewGroup and its children
            // receive touches as usual.
            if (isDragLocked())
            {
                return base.OnInterceptTouchEvent(ev);
            }

            mDragHelper.ProcessTouchEvent(ev);
            mGestureDetector.OnTouchEvent(ev);
            // The drag distance is accumulated before mPrevX and mPrevY move on to this event, so
            // each step is measured from the previous event.
            accumulateDragDist(ev);

            // A touch inside the main view that has not passed the touch slop is left to the
            // children as a possible click. Otherwise the layout takes over while the helper is
            // settling or after a scroll.
            var couldBeClick = couldBecomeClick(ev);
            var settling = mDragHelper.ViewDragState == ViewDragHelper.StateSettling;
            var idleAfterScrolled = mDragHelper.ViewDragState == ViewDragHelper.StateIdle && mIsScrolling;

            // against the touch event, DragHelper seems to
            // still be in STATE_IDLE even if the user were just
            // scrolling and letting it goes so let it intercept in that case
            var shouldIntercept = !couldBeClick && (settling || idleAfterScrolled);

            mPrevX = ev.GetX();
            mPrevY = ev.GetY();
            return shouldIntercept;
        }

        protected override void OnFinishInflate()
        {
            base.OnFinishInflate();
            // With two or more children, the first two become the secondary and main views. With
            // one child only the main view is set, and OnMeasure throws for fewer than two.
            if (ChildCount >= 2)
            {
                mSecondaryView = GetChildAt(0);
                mMainView = GetChildAt(1);
            }
            else if (ChildCount == 1)
            {
                mMainView = GetChildAt(0);
            }
        }

        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            // Every child is placed at the same closed position against the drag edge, and the
            // later main view covers the secondary one.
            for (var i = 0; i < ChildCount; i++)
            {
                var child = GetChildAt(i);

                var childTop = 0;
                var childBottom = 0;
                var childLeft = 0;
                var childRight = 0;
                var minLeft = PaddingLeft;
                // Bounds of the content area in local coordinates; Math.Max keeps them from going
                // negative when padding exceeds the layout size.
                var maxRight = Math.Max(r - PaddingRight - l, 0);
                var minTop = PaddingTop;
                var maxBottom = Math.Max(b - PaddingBottom - t, 0);

                var childHeight = child.MeasuredHeight;
                var childWidth = child.MeasuredWidth;
                var childParams = child.LayoutParameters;
                var hasMatchParentChildHeight = false;
                var hasMatchParentChildWidth = false;

                if (childParams != null)
                {
                    hasMatchParentChildHeight = childParams.Height == LayoutParams.MatchParent;
                    hasMatchParentChildWidth = childParams.Width == LayoutParams.MatchParent;
                }

                // Match-parent children are stretched to the padded content box, and their
                // LayoutParams are overwritten with that pixel size.
                if (hasMatchParentChildHeight)
                {
                    childHeight = maxBottom - minTop;
                    childParams.Height = childHeight;
                }

                if (hasMatchParentChildWidth)
                {
                    childWidth = maxRight - minLeft;
                    childParams.Width = childWidth;
                }

                switch (mDragEdge)
                {
                    // Right edge: the child is right-aligned inside the padding. For a 400 pixel
                    // wide layout without padding, a 120 pixel child spans 280 to 400.
                    case DRAG_EDGE_RIGHT:
                        {
                            childLeft = Math.Max(r - childWidth - PaddingRight - l, minLeft);
                            childTop = Math.Min(PaddingTop, maxBottom);
                            childRight = Math.Max(r - PaddingRight - l, minLeft);
                            childBottom = Math.Min(childHeight + PaddingTop, maxBottom);
                        }

                        break;
                    // Left edge: the child starts at the left padding and is cut off at the right
                    // content bound.
                    case DRAG_EDGE_LEFT:
                        {
                            childLeft = Math.Min(PaddingLeft, maxRight);
                            childTop = Math.Min(PaddingTop, maxBottom);
                            childRight = Math.Min(childWidth + PaddingLeft, maxRight);
                            childBottom = Math.Min(childHeight + PaddingTop, maxBottom);
                        }

                        break;
                }

                child.Layout(childLeft, childTop, childRight, childBottom);
            }

            // Same-level mode shifts the secondary view out by its own width past the drag edge,
            // so it sits beside the main view rather than under it.
            if (mMode == MODE_SAME_LEVEL)
            {
                switch (mDragEdge)
                {
                    case DRAG_EDGE_LEFT:
                        mSecondaryView.OffsetLeftAndRight(mSecondaryView.Width * -1);
                        break;
                    case DRAG_EDGE_RIGHT:
                        mSecondaryView.OffsetLeftAndRight(mSecondaryView.Width);
                        break;
                }
            }

            // The closed rectangles are read from the positions just set. initRects must therefore
            // come after child layout and any same-level offset, and before the snap below.
            initRects();

            // The snap lays both views out at the open or closed rectangles without animation,
            // restoring the last requested state.
            if (mIsOpenBeforeInit)
            {
                open(false);
            }
            else
            {
                close(false);
            }
        }

        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            // Fewer than two children throws a Java RuntimeException.
            if (ChildCount < 2)
            {
                throw new RuntimeException("Layout must have two children");
            }

            var widthMode = MeasureSpec.GetMode(widthMeasureSpec);
            var heightMode = MeasureSpec.GetMode(heightMeasureSpec);
            var maxHeight = 0;
            var maxWidth = 0;

            // First pass: measures every child with the incoming specs to find the largest child
            // width and height.
            for (var i = 0; i < ChildCount; i++)
            {
                var child = GetChildAt(i);
                MeasureChild(child, widthMeasureSpec, heightMeasureSpec);
                maxWidth = Math.Max(child.MeasuredWidth, maxWidth);
                maxHeight = Math.Max(child.MeasuredHeight, maxHeight);
            }

            // The specs are rebuilt from the largest child size with the original modes. widthSize
            // and heightSize below are therefore that largest child size, not the size the parent
            // offered.
            widthMeasureSpec = MeasureSpec.MakeMeasureSpec(maxWidth, widthMode);
            heightMeasureSpec = MeasureSpec.MakeMeasureSpec(maxHeight, heightMode);

            var widthSize = MeasureSpec.GetSize(widthMeasureSpec);
            var heightSize = MeasureSpec.GetSize(heightMeasureSpec);

            // Second pass: match-parent children get that size as their minimum, and every child
            // is measured again. maxWidth and maxHeight keep growing from their first-pass values.
            for (var i = 0; i < ChildCount; i++)
            {
                var child = GetChildAt(i);
                var childParams = child.LayoutParameters;

                if (childParams != null)
                {
                    if (childParams.Height == ViewGroup.LayoutParams.MatchParent)
                    {
                        child.SetMinimumHeight(heightSize);
                    }
                    if (childParams.Width == ViewGroup.LayoutParams.MatchParent)
                    {
                        child.SetMinimumWidth(widthSize);
                    }
                }

                MeasureChild(child, widthMeasureSpec, heightMeasureSpec);
                maxWidth = Math.Max(child.MeasuredWidth, maxWidth);
                maxHeight = Math.Max(child.MeasuredHeight, maxHeight);
            }

            // Padding is added, then the result is replaced by widthSize or heightSize for EXACTLY
            // or a match-parent layout, or capped by it for AT_MOST. Example: AT_MOST with
            // children 250 and 200 wide and 10 pixels of padding per side gives 270, which is
            // capped to 250.
            maxWidth += PaddingLeft + PaddingRight;
            maxHeight += PaddingTop + PaddingBottom;

            if (widthMode == MeasureSpecMode.Exactly)
            {
                maxWidth = widthSize;
            }
            else
            {
                if (LayoutParameters.Width == ViewGroup.LayoutParams.MatchParent)
                {
                    maxWidth = widthSize;
                }

                if (widthMode == MeasureSpecMode.AtMost)
                {
                    maxWidth = (maxWidth > widthSize) ? widthSize : maxWidth;
                }
            }

            if (heightMode == MeasureSpecMode.Exactly)
            {
                maxHeight = heightSize;
            }
            else
            {
                if (LayoutParameters.Height == ViewGroup.LayoutParams.MatchParent)
                {
                    maxHeight = heightSize;
                }

                if (heightMode == MeasureSpecMode.AtMost)
                {
                    maxHeight = (maxHeight > heightSize) ? heightSize : maxHeight;
                }
            }

            SetMeasuredDimension(maxWidth, maxHeight);
        }

        public override void ComputeScroll()
        {
            // While the helper is still settling after SmoothSlideViewTo, another animation frame
            // is requested, until the slide finishes.
            if (mDragHelper.ContinueSettling(true))
            {
                ViewCompat.PostInvalidateOnAnimation(this);
            }
        }

        public void open(bool animation)
        {
            // The flags are set before moving, so LayoutIsOpen reads true at once and the next
            // OnLayout snaps open. Animated, only the main view slides to its open rectangle;
            // otherwise any running slide is aborted and both views are laid out at their open
            // rectangles. Before the first layout the rectangles are still empty, but
            // mIsOpenBeforeInit makes that layout open the row.
            _layoutIsOpen = true;
            mIsOpenBeforeInit = true;
            if (animation)
            {
                mDragHelper.SmoothSlideViewTo(mMainView, mRectMainOpen.Left, mRectMainOpen.Top);
            }
            else
            {
                mDragHelper.Abort();
                mMainView.Layout(mRectMainOpen.Left, mRectMainOpen.Top, mRectMainOpen.Right, mRectMainOpen.Bottom);
                mSecondaryView.Layout(mRectSecOpen.Left, mRectSecOpen.Top, mRectSecOpen.Right, mRectSecOpen.Bottom);
            }
            ViewCompat.PostInvalidateOnAnimation(this);
        }

        public void close(bool animation)
        {
            // Mirror of open, targeting the closed rectangles, which are where OnLayout placed the
            // views.
            _layoutIsOpen = false;
            mIsOpenBeforeInit = false;
            if (animation)
            {
                mDragHelper.SmoothSlideViewTo(mMainView, mRectMainClose.Left, mRectMainClose.Top);
            }
            else
            {
                mDragHelper.Abort();
                mMainView.Layout(mRectMainClose.Left, mRectMainClose.Top, mRectMainClose.Right, mRectMainClose.Bottom);
                mSecondaryView.Layout(mRectSecClose.Left, mRectSecClose.Top, mRectSecClose.Right, mRectSecClose.Bottom);
            }
            ViewCompat.PostInvalidateOnAnimation(this);
        }


        /// <summary>
        /// Backs SwipeEnabled; dragLock(true) disables swiping.
        /// </summary>
        public bool isDragLocked()
        {
            return mLockDrag;
        }

        public void dragLock(bool drag)
        {
            mLockDrag = drag;
        }

        private int getMainOpenLeft()
        {
            // Same scaled offset as InitCallback. Left edge: the main view opens rightward by the
            // secondary width less the offset, so closed left 0, width 200 and offset 72 give 128.
            // Right edge: it opens leftward by the same amount, giving -128.
            var offset = (int)(Resources.DisplayMetrics.ScaledDensity * OffsetInDp);

            switch (mDragEdge)
            {
                case DRAG_EDGE_LEFT:
                    return mRectMainClose.Left + mSecondaryView.Width - offset;

                case DRAG_EDGE_RIGHT:
                    return mRectMainClose.Left - mSecondaryView.Width + offset;

                default:
                    return 0;
            }
        }

        private int getMainOpenTop()
        {
            // Opening is purely horizontal, so the top stays at the closed top.
            switch (mDragEdge)
            {
                case DRAG_EDGE_LEFT:
                case DRAG_EDGE_RIGHT:
                    return mRectMainClose.Top;

                default:
                    return 0;
            }
        }

        private int getSecOpenLeft()
        {
            // The secondary view's open position equals its closed one, so in normal mode only the
            // main view moves between states.
            return mRectSecClose.Left;
        }

        private int getSecOpenTop()
        {
            return mRectSecClose.Top;
        }

        private void initRects()
        {
            // The closed rectangles copy the views' current bounds, so they are valid only after a
            // layout pass.
            mRectMainClose.Set(mMainView.Left, mMainView.Top, mMainView.Right, mMainView.Bottom);
            mRectSecClose.Set(mSecondaryView.Left, mSecondaryView.Top, mSecondaryView.Right, mSecondaryView.Bottom);

            // The open rectangles keep each view's size and move its origin to the computed open
            // position.
            mRectMainOpen.Set(getMainOpenLeft(), getMainOpenTop(),
                    getMainOpenLeft() + mMainView.Width, getMainOpenTop() + mMainView.Height);

            mRectSecOpen.Set(getSecOpenLeft(), getSecOpenTop(),
                    getSecOpenLeft() + mSecondaryView.Width, getSecOpenTop() + mSecondaryView.Height);
        }

        private bool couldBecomeClick(MotionEvent ev)
        {
            // A touch counts as a possible click while it lies inside the main view and the
            // accumulated drag is still below the touch slop.
            return isInMainView(ev) && !shouldInitiateADrag();
        }

        private bool isInMainView(MotionEvent ev)
        {
            // Event coordinates are local to this layout, the same space as the main view's
            // bounds, and points on the edges count as inside.
            float x = ev.GetX();
            float y = ev.GetY();
            bool withinVertical = mMainView.Top <= y && y <= mMainView.Bottom;
            bool withinHorizontal = mMainView.Left <= x && x <= mMainView.Right;

            return withinVertical && withinHorizontal;
        }

        private bool shouldInitiateADrag()
        {
            Log.Debug("shouldInitiateADrag", $"shouldInitiateADrag mDragDist {mDragDist}");
            // TouchSlop is the drag helper's own threshold; once mDragDist reaches it, the gesture
            // is treated as a drag rather than a click.
            var minDistToInitiateDrag = mDragHelper.TouchSlop;
            return mDragDist >= minDistToInitiateDrag;
        }

        private void accumulateDragDist(MotionEvent ev)
        {
            var action = ev.Action;
            // A down event starts a new gesture, so the distance resets to 0.
            if (action == MotionEventActions.Down)
            {
                mDragDist = 0f;
                return;
            }

            // Only movement along the drag edge's axis counts, and both defined edges are
            // horizontal. Moving from x 100 to 103 and back to 99 adds 3 and 4 for a total of 7,
            // because back-and-forth motion accumulates instead of cancelling.
            var dragHorizontally = (mDragEdge == DRAG_EDGE_RIGHT || mDragEdge == DRAG_EDGE_LEFT);
            var dragged = 0f;

            if (dragHorizontally)
            {
                dragged = Math.Abs(ev.GetX() - mPrevX);
            }
            else
            {
                dragged = Math.Abs(ev.GetY() - mPrevY);
            }

            mDragDist += dragged;
        }

        private void init(Context context, IAttributeSet attrs)
        {
            // Attributes are read only when both arguments are present. The first styleable entry
            // selects the drag edge, defaulting to the left, and the array is recycled right
            // after.
            if (attrs != null && context != null)
            {
                TypedArray a = context.Theme.ObtainStyledAttributes(attrs, Resource.Styleable.SwipeRevealLayout, 0, 0);
                mDragEdge = a.GetInteger(0, DRAG_EDGE_LEFT);
                a.Recycle();
                mMode = MODE_NORMAL;
                mMinFlingVelocity = DEFAULT_MIN_FLING_VELOCITY;
                mMinDistRequestDisallowParent = DEFAULT_MIN_DIST_REQUEST_DISALLOW_PARENT;
            }

            // A sensitivity of 1.5 makes the helper detect a drag start sooner than the default
            // 1.0. Tracking all edges lets OnEdgeDragStarted fire.
            mDragHelper = ViewDragHelper.Create(this, 1.5f, mDragHelperCallback);
            mDragHelper.SetEdgeTrackingEnabled(ViewDragHelper.EdgeAll);

            mGestureDetector = new GestureDetectorCompat(context, mGestureListener);
        }

        /// <summary>
        /// Drag helper callback that always moves the main view, keeps it between its closed and
        /// open positions, and on release settles it open or closed.
        /// </summary>
        private class CustomViewDragHelperCallback : ViewDragHelper.Callback
        {
            private readonly SwipeRevealLayout _parent;
            private readonly int _offset;

            public CustomViewDragHelperCallback(SwipeRevealLayout parent, int offset)
            {
                _parent = parent;
                _offset = offset;
            }

            public override bool TryCaptureView(View child, int pointerId)
            {
                // While locked nothing is captured, so touches produce no drag.
                if (_parent.mLockDrag)
                {
                    return false;
                }

                // The main view is captured directly through CaptureChildView whichever child was
                // touched, so a drag on the secondary view still moves the main view. The false
                // result only declines capturing the touched child itself.
                _parent.mDragHelper.CaptureChildView(_parent.mMainView, pointerId);
                return false;
            }

            public override int ClampViewPositionHorizontal(View child, int left, int dx)
            {
                switch (_parent.mDragEdge)
                {
                    case DRAG_EDGE_LEFT:
                        // Left edge: left stays between the closed left and the open left. With
                        // closed left 0, width 200 and offset 72, a drag to 150 stops at 128 and a
                        // drag to -20 stops at 0.
                        return Math.Max(Math.Min(left, _parent.mRectMainClose.Left + _parent.mSecondaryView.Width - _offset), _parent.mRectMainClose.Left);

                    case DRAG_EDGE_RIGHT:
                        // Right edge: left stays between the open left, which is the secondary
                        // width less the offset to the left of closed, and the closed left.
                        return Math.Max(Math.Min(left, _parent.mRectMainClose.Left), _parent.mRectMainClose.Left - _parent.mSecondaryView.Width + _offset);
                }

                // Any other edge keeps the current left, so there is no horizontal movement.
                return child.Left;
            }

            public override void OnViewReleased(View releasedChild, float xvel, float yvel)
            {
                // Release velocity in pixels per second is converted to dp per second. At 480 dpi,
                // 1200 px/s becomes 400 dp/s, past the 300 threshold.
                var velRightExceeded = _parent.pxToDp((int)xvel) >= _parent.mMinFlingVelocity;
                var velLeftExceeded = _parent.pxToDp((int)xvel) <= -_parent.mMinFlingVelocity;

                // When neither fling threshold is passed, the main view's position against the
                // halfway pivot decides.
                var pivotHorizontal = _parent.getHalfwayPivotHorizontal();

                switch (_parent.mDragEdge)
                {
                    case DRAG_EDGE_RIGHT:
                        {
                            // Right edge: a fling to the right closes and a fling to the left
                            // opens. Otherwise the row opens once the main view's right edge has
                            // moved left of the pivot.
                            if (velRightExceeded)
                            {
                                _parent.close(true);
                            }
                            else if (velLeftExceeded)
                            {
                                _parent.open(true);
                            }
                            else
                            {
                                if (_parent.mMainView.Right < pivotHorizontal)
                                {
                                    _parent.open(true);
                                }
                                else
                                {
                                    _parent.close(true);
                                }
                            }
                        }
                        break;
                    case DRAG_EDGE_LEFT:
                        {
                            // Left edge: a fling to the right opens and a fling to the left
                            // closes. Otherwise, with closed left 0 and a 200 pixel secondary view
                            // the pivot is 100, so releasing at left 90 closes and at 110 opens.
                            if (velRightExceeded)
                            {
                                _parent.open(true);
                            }
                            else if (velLeftExceeded)
                            {
                                _parent.close(true);
                            }
                            else
                            {
                                if (_parent.mMainView.Left < pivotHorizontal)
                                {
                                    _parent.close(true);
                                }
                                else
                                {
                                    _parent.open(true);
                                }
                            }
                        }
                        break;
                }
            }

            public override void OnEdgeDragStarted(int edgeFlags, int pointerId)
            {
                base.OnEdgeDragStarted(edgeFlags, pointerId);

                if (_parent.mLockDrag)
                    return;

                // A drag that starts at this layout's edge opposite the secondary view's side
                // captures the main view, unless dragging is locked.
                var edgeStartLeft = _parent.mDragEdge == DRAG_EDGE_RIGHT && edgeFlags == ViewDragHelper.EdgeLeft;
                var edgeStartRight = _parent.mDragEdge == DRAG_EDGE_LEFT && edgeFlags == ViewDragHelper.EdgeRight;

                if (edgeStartLeft || edgeStartRight)
                {
                    _parent.mDragHelper.CaptureChildView(_parent.mMainView, pointerId);
                }
            }

            public override void OnViewPositionChanged(View changedView, int left, int top, int dx, int dy)
            {
                base.OnViewPositionChanged(changedView, left, top, dx, dy);

                // In same-level mode the secondary view follows the main view by the same dx;
                // every position change requests a redraw.
                if (_parent.mMode == MODE_SAME_LEVEL)
                {
                    if (_parent.mDragEdge == DRAG_EDGE_LEFT || _parent.mDragEdge == DRAG_EDGE_RIGHT)
                    {
                        _parent.mSecondaryView.OffsetLeftAndRight(dx);
                    }
                    else
                    {
                        _parent.mSecondaryView.OffsetTopAndBottom(dy);
                    }
                }

                ViewCompat.PostInvalidateOnAnimation(_parent);
            }
        }

        /// <summary>
        /// Marks scrolling for OnInterceptTouchEvent and tells the parent to stop intercepting once
        /// a scroll has moved the main view clear of its end positions.
        /// </summary>
        private class CustomGestureListener : GestureDetector.SimpleOnGestureListener
        {
            private readonly SwipeRevealLayout _parent;

            private bool hasDisallowed;

            public CustomGestureListener(SwipeRevealLayout parent)
            {
                _parent = parent;
            }

            public override bool OnDown(MotionEvent e)
            {
                // Each down starts a fresh gesture, with no scroll seen and the parent not yet
                // told to stop intercepting.
                _parent.mIsScrolling = false;
                hasDisallowed = false;

                // Returning true from OnDown lets the detector go on to report scrolls and flings.
                return true;
            }

            public override bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY)
            {
                // Returning false leaves the fling to the drag helper, which judges velocity
                // itself on release.
                _parent.mIsScrolling = true;
                return false;
            }

            public override bool OnScroll(MotionEvent e1, MotionEvent e2, float distanceX, float distanceY)
            {
                _parent.mIsScrolling = true;

                if (_parent.Parent != null)
                {
                    var shouldDisallow = false;

                    // The request is sticky within a gesture. Once the main view is at least
                    // mMinDistRequestDisallowParent pixels from both ends, every later scroll
                    // until the next down keeps the parent from intercepting; before that, false
                    // is passed.
                    if (!hasDisallowed)
                    {
                        shouldDisallow = _parent.getDistToClosestEdge() >= _parent.mMinDistRequestDisallowParent;

                        if (shouldDisallow)
                            hasDisallowed = true;
                    }
                    else
                    {
                        shouldDisallow = true;
                    }

                    _parent.Parent.RequestDisallowInterceptTouchEvent(shouldDisallow);
                }

                return false;
            }
        }

        /// <summary>
        /// Distance of the main view's moving edge from the nearer of its closed position and a
        /// pivot one full secondary width away. Left edge example: closed left 0, width 200 and
        /// main left 30 give min(30, 170), which is 30.
        /// </summary>
        private int getDistToClosestEdge()
        {
            switch (mDragEdge)
            {
                case DRAG_EDGE_LEFT:
                    var pivotRight = mRectMainClose.Left + mSecondaryView.Width;
                    return Math.Min(mMainView.Left - mRectMainClose.Left, pivotRight - mMainView.Left);

                case DRAG_EDGE_RIGHT:
                    var pivotLeft = mRectMainClose.Right - mSecondaryView.Width;
                    return Math.Min(mMainView.Right - pivotLeft, mRectMainClose.Right - mMainView.Right);

                default:
                    return 0;
            }
        }

        private int getHalfwayPivotHorizontal()
        {
            // Midpoint of the reveal, half the secondary width from the closed edge, computed with
            // integer division.
            return mDragEdge == DRAG_EDGE_LEFT
                ? mRectMainClose.Left + mSecondaryView.Width / 2
                : mRectMainClose.Right - mSecondaryView.Width / 2;
        }

        private int pxToDp(int px)
        {
            // DensityDpi divided by 160 gives pixels per dp, and the quotient is truncated to an
            // int.
            DisplayMetrics dm = Context.Resources.DisplayMetrics;
            return (int)(px / ((int)dm.DensityDpi / 160f));
        }
    }
}
