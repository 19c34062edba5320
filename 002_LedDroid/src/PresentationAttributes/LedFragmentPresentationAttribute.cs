using System;
using MvvmCross.Platforms.Android.Presenters.Attributes;

namespace Led.Droid.PresentationAttributes
{
    /// <summary>
    /// Fragment presentation that LedPresenter shows as MvvmCross shows MvxFragmentPresentation, and
    /// closes by the transaction option and pop style given here.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class LedFragmentPresentationAttribute : MvxFragmentPresentationAttribute
    {
        /// <summary>
        /// The arguments of MvxFragmentPresentationAttribute, in its order.
        /// </summary>
        public LedFragmentPresentationAttribute(Type activityHostViewModelType, int fragmentContentId, bool addToBackStack,
            int enterAnimation, int exitAnimation, int popEnterAnimation, int popExitAnimation, int transitionStyle,
            Type fragmentHostViewType)
            : base(activityHostViewModelType, fragmentContentId, addToBackStack,
                enterAnimation, exitAnimation, popEnterAnimation, popExitAnimation, transitionStyle,
                fragmentHostViewType)
        {
        }

        /// <summary>
        /// A page nested in the fragment of fragmentHostViewType.
        /// </summary>
        public LedFragmentPresentationAttribute(Type fragmentHostViewType, int fragmentContentId, LedFragmentTransactionOption option, bool clearTop, MvxPopBackStack customPopStyle)
            : base(null, fragmentContentId, option == LedFragmentTransactionOption.TagParent, fragmentHostViewType: fragmentHostViewType)
        {
            ClearTop = clearTop;
            CustomPopStyle = customPopStyle;
        }

        public bool ClearTop { get; }

        public MvxPopBackStack? CustomPopStyle { get; }
    }
}
