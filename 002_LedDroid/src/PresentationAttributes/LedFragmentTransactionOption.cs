namespace Led.Droid.PresentationAttributes
{
    /// <summary>
    /// How LedPresenter commits the fragment of a LedFragmentPresentationAttribute.
    /// </summary>
    public enum LedFragmentTransactionOption
    {
        /// <summary>
        /// The page goes onto the back stack of its parent, the host fragment, so back takes the pages
        /// off one by one.
        /// </summary>
        TagParent
    }
}
