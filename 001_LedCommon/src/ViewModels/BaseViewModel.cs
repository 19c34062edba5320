/*
 * Base view models that share the navigation service, a page title, a loading flag and a back
 * command that closes the view model through navigation. ViewAppeared sets IsActive and records a
 * start time. ViewDisappeared clears IsActive and passes the elapsed seconds to SaveStayTime. The
 * generic variants add a Prepare step for a navigation parameter. The result-returning variants
 * cancel the pending close result when the view is destroyed.
 */
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using System;
using System.Threading.Tasks;

namespace Led.Common.ViewModels
{
    public abstract class BaseViewModel : MvxViewModel, IBackNavigation
    {
        protected IMvxNavigationService NavigationService;
        protected bool IsActive;

        public BaseViewModel(IMvxNavigationService navigationService)
        {
            NavigationService = navigationService;
        }

        private string _pageTitle;
        public virtual string PageTitle
        {
            get => _pageTitle;
            set => SetProperty(ref _pageTitle, value);
        }

        private bool _isLoading;

        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        private IMvxCommand _leftButtonCommand;
        /// <summary>
        /// Created on first access and then reused. Executing it awaits OnBackPressed, so
        /// overriding that method changes what the back button does.
        /// </summary>
        public IMvxCommand LeftButtonCommand => _leftButtonCommand ?? (_leftButtonCommand = new MvxCommand(async () => { await OnBackPressed(); }));

        public virtual Task<bool> OnBackPressed()
        {
            return NavigationService.Close(this);
        }

        private DateTime _startScreenDateTime;

        public override void ViewAppeared()
        {
            base.ViewAppeared();
            IsActive = true;

            _startScreenDateTime = DateTime.UtcNow;
        }

        public override void ViewDisappeared()
        {
            base.ViewDisappeared();
            IsActive = false;

            // The int cast truncates to whole seconds, so a 90.8 s stay is reported as 90.
            SaveStayTime((int)(DateTime.UtcNow - _startScreenDateTime).TotalSeconds);
        }

        /// <summary>
        /// An empty hook that subclasses override to record the stay time.
        /// </summary>
        protected virtual void SaveStayTime(int timeInSec)
        { }
    }

    public abstract class BaseViewModel<TParameter> : BaseViewModel, IMvxViewModel<TParameter>
    {
        protected BaseViewModel(IMvxNavigationService navigationService) : base(navigationService)
        { }

        public abstract void Prepare(TParameter parameter);
    }


    public abstract class BaseViewModelResult<TResult> : BaseViewModel, IMvxViewModelResult<TResult>
    {
        protected BaseViewModelResult(IMvxNavigationService navigationService) : base(navigationService)
        { }

        public TaskCompletionSource<object> CloseCompletionSource { get; set; }

        public override void ViewDestroy(bool viewFinishing = true)
        {
            // The task is cancelled only when the view is finishing and the completion source has
            // no result yet. A caller awaiting the result then sees a cancellation instead of a
            // value.
            if (viewFinishing && CloseCompletionSource != null && !CloseCompletionSource.Task.IsCompleted && !CloseCompletionSource.Task.IsFaulted)
                CloseCompletionSource?.TrySetCanceled();

            base.ViewDestroy(viewFinishing);
        }
    }

    public abstract class BaseViewModel<TParameter, TResult> : BaseViewModelResult<TResult>, IMvxViewModel<TParameter, TResult>
    {
        protected BaseViewModel(IMvxNavigationService navigationService) : base(navigationService)
        { }

        public abstract void Prepare(TParameter parameter);
    }
}
