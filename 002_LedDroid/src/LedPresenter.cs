using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using Led.Droid.Activity;
using Led.Droid.PresentationAttributes;
using MvvmCross.Platforms.Android.Presenters;
using MvvmCross.Platforms.Android.Presenters.Attributes;
using MvvmCross.Presenters;
using MvvmCross.ViewModels;
using FragmentManager = AndroidX.Fragment.App.FragmentManager;

namespace Led.Droid
{
    /// <summary>
    /// MvvmCross's Android presenter with the app's two additions: LedFragmentPresentationAttribute, and
    /// menu roots that clear the screens pushed over the previous root.
    /// </summary>
    public class LedPresenter : MvxAndroidViewPresenter
    {
        public LedPresenter(IEnumerable<Assembly> androidViewAssemblies)
            : base(androidViewAssemblies)
        {
        }

        public override void RegisterAttributeTypes()
        {
            base.RegisterAttributeTypes();

            // The presenter looks actions up by the attribute's exact type, so the subclass needs its own
            // entry.
            AttributeTypesToActionsDictionary.Add(
                typeof(LedFragmentPresentationAttribute),
                new MvxPresentationAttributeAction
                {
                    ShowAction = (view, attribute, request) => ShowFragment(view, (LedFragmentPresentationAttribute)attribute, request),
                    CloseAction = (viewModel, attribute) => CloseLedFragment(viewModel, (LedFragmentPresentationAttribute)attribute)
                });
        }

        /// <summary>
        /// A screen shown in the activity without a back stack entry is a menu root (My devices,
        /// Configurations, Settings, About; their attributes ask for the whole back stack to be popped):
        /// the screens pushed over the previous root are popped first, so none of them stays over the new
        /// root.
        /// </summary>
        protected override Task<bool> ShowFragment(Type view, MvxFragmentPresentationAttribute attribute, MvxViewModelRequest request)
        {
            if (!attribute.AddToBackStack && attribute.FragmentHostViewType == null
                && CurrentActivity is MenuActivity menuActivity
                && menuActivity.SupportFragmentManager.BackStackEntryCount > 0)
            {
                menuActivity.SupportFragmentManager.PopBackStackImmediate(null, FragmentManager.PopBackStackInclusive);
            }

            return base.ShowFragment(view, attribute, request);
        }

        /// <summary>
        /// A page with ClearTop and ClearUpTo closes by popping the top entry of its host's back stack,
        /// its own; anything else closes as MvvmCross closes a fragment.
        /// </summary>
        private Task<bool> CloseLedFragment(IMvxViewModel viewModel, LedFragmentPresentationAttribute attribute)
        {
            if (attribute.ClearTop && attribute.CustomPopStyle == PresentationAttributes.MvxPopBackStack.ClearUpTo)
            {
                var host = GetFragmentByViewType(attribute.FragmentHostViewType);
                if (host != null && host.ChildFragmentManager.BackStackEntryCount > 0)
                {
                    host.ChildFragmentManager.PopBackStackImmediate();
                    return Task.FromResult(true);
                }
            }

            return CloseFragment(viewModel, attribute);
        }
    }
}
