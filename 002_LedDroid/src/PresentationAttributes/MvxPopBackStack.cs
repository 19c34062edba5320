namespace Led.Droid.PresentationAttributes
{
    /// <summary>
    /// LedPresenter's own pop style. MvvmCross's enum of the same name (None, Inclusive) has no ClearUpTo,
    /// so the views that use this one do not import MvvmCross.Platforms.Android.Presenters.Attributes.
    /// </summary>
    public enum MvxPopBackStack
    {
        /// <summary>
        /// Closing the page pops its host's back stack up to and including the page's own entry, the top
        /// one, and no further: the guide stacks several pages of one view type, and a pop by name would
        /// take all of them.
        /// </summary>
        ClearUpTo
    }
}
