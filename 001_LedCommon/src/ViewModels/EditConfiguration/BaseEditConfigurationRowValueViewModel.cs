/*
 * Abstract bases for view models that edit a single configuration row value. One variant returns a
 * typed result when it closes and one does not. Both require the navigation parameter to implement
 * IChild and expose it through an overridable Parameter.
 */
using MvvmCross.Navigation;

namespace Led.Common.ViewModels.EditConfiguration
{
    public abstract class BaseEditConfigurationRowValueViewModel<TParameter, TResult> : BaseViewModel<TParameter, TResult> where TParameter : IChild
    {
        public BaseEditConfigurationRowValueViewModel(IMvxNavigationService navigationService) : base(navigationService)
        {
        }

        /// <summary>
        /// The setter is protected so that derived classes can assign the parameter in Prepare or
        /// when restoring from a bundle.
        /// </summary>
        public virtual TParameter Parameter { get; protected set; }
    }

    public abstract class BaseEditConfigurationRowValueViewModel<TParameter> : BaseViewModel<TParameter> where TParameter : IChild
    {
        public BaseEditConfigurationRowValueViewModel(IMvxNavigationService navigationService) : base(navigationService)
        {
        }

        public virtual TParameter Parameter { get; protected set; }
    }
}
