// Stand-in for MvvmCross (navigation): builds or takes the view model, runs Start/Prepare/Initialize,
// hands it to the host's presenter, and completes result navigations when the view model is closed
// with a result (cancelled -> default).
using System;
using System.Threading;
using System.Threading.Tasks;
using MvvmCross.ViewModels;
using MvvmCross.Views;

namespace MvvmCross.Views
{
    /// <summary>
    /// The host's part: shows and closes the view of a view model and drives its view lifecycle.
    /// </summary>
    public interface IMvxViewPresenter
    {
        Task<bool> Show(IMvxViewModel viewModel);
        Task<bool> Close(IMvxViewModel viewModel);
    }
}

namespace MvvmCross.Navigation
{
    public interface IMvxNavigationService
    {
        Task<bool> Navigate<TViewModel>(IMvxBundle presentationBundle = null, CancellationToken cancellationToken = default)
            where TViewModel : IMvxViewModel;

        Task<bool> Navigate<TViewModel, TParameter>(TParameter param, IMvxBundle presentationBundle = null, CancellationToken cancellationToken = default)
            where TViewModel : IMvxViewModel<TParameter>;

        Task<TResult> Navigate<TViewModel, TResult>(IMvxBundle presentationBundle = null, CancellationToken cancellationToken = default)
            where TViewModel : IMvxViewModelResult<TResult>;

        Task<TResult> Navigate<TViewModel, TParameter, TResult>(TParameter param, IMvxBundle presentationBundle = null, CancellationToken cancellationToken = default)
            where TViewModel : IMvxViewModel<TParameter, TResult>;

        Task<bool> Navigate(IMvxViewModel viewModel, IMvxBundle presentationBundle = null, CancellationToken cancellationToken = default);

        Task<bool> Navigate<TParameter>(IMvxViewModel<TParameter> viewModel, TParameter param, IMvxBundle presentationBundle = null, CancellationToken cancellationToken = default);

        Task<TResult> Navigate<TParameter, TResult>(Type viewModelType, TParameter param, IMvxBundle presentationBundle = null, CancellationToken cancellationToken = default);

        Task<bool> CanNavigate<TViewModel>() where TViewModel : IMvxViewModel;

        Task<bool> Close(IMvxViewModel viewModel, CancellationToken cancellationToken = default);

        Task<bool> Close<TResult>(IMvxViewModelResult<TResult> viewModel, TResult result, CancellationToken cancellationToken = default);
    }

    public class MvxNavigationService : IMvxNavigationService
    {
        readonly IMvxViewPresenter _presenter;

        public MvxNavigationService(IMvxViewPresenter presenter)
        {
            _presenter = presenter;
        }

        public Task<bool> Navigate<TViewModel>(IMvxBundle presentationBundle = null, CancellationToken cancellationToken = default)
            where TViewModel : IMvxViewModel
        {
            return Show(Construct<TViewModel>(typeof(TViewModel)), null);
        }

        public Task<bool> Navigate<TViewModel, TParameter>(TParameter param, IMvxBundle presentationBundle = null, CancellationToken cancellationToken = default)
            where TViewModel : IMvxViewModel<TParameter>
        {
            var viewModel = Construct<TViewModel>(typeof(TViewModel));
            return Show(viewModel, () => viewModel.Prepare(param));
        }

        public Task<TResult> Navigate<TViewModel, TResult>(IMvxBundle presentationBundle = null, CancellationToken cancellationToken = default)
            where TViewModel : IMvxViewModelResult<TResult>
        {
            return ShowForResult(Construct<TViewModel>(typeof(TViewModel)), null, cancellationToken);
        }

        public Task<TResult> Navigate<TViewModel, TParameter, TResult>(TParameter param, IMvxBundle presentationBundle = null, CancellationToken cancellationToken = default)
            where TViewModel : IMvxViewModel<TParameter, TResult>
        {
            var viewModel = Construct<TViewModel>(typeof(TViewModel));
            return ShowForResult(viewModel, () => viewModel.Prepare(param), cancellationToken);
        }

        public Task<bool> Navigate(IMvxViewModel viewModel, IMvxBundle presentationBundle = null, CancellationToken cancellationToken = default)
        {
            return Show(viewModel, null);
        }

        public Task<bool> Navigate<TParameter>(IMvxViewModel<TParameter> viewModel, TParameter param, IMvxBundle presentationBundle = null, CancellationToken cancellationToken = default)
        {
            return Show(viewModel, () => viewModel.Prepare(param));
        }

        public Task<TResult> Navigate<TParameter, TResult>(Type viewModelType, TParameter param, IMvxBundle presentationBundle = null, CancellationToken cancellationToken = default)
        {
            var viewModel = Construct<IMvxViewModelResult<TResult>>(viewModelType);
            return ShowForResult(viewModel, () => ((IMvxViewModel<TParameter>)viewModel).Prepare(param), cancellationToken);
        }

        /// <summary>
        /// True when TViewModel is a concrete type with a public constructor.
        /// </summary>
        public Task<bool> CanNavigate<TViewModel>() where TViewModel : IMvxViewModel
        {
            var type = typeof(TViewModel);
            return Task.FromResult(!type.IsAbstract && type.GetConstructors().Length > 0);
        }

        public Task<bool> Close(IMvxViewModel viewModel, CancellationToken cancellationToken = default)
        {
            return _presenter.Close(viewModel);
        }

        /// <summary>
        /// The source is taken off the view model before the view closes, so that ViewDestroy does
        /// not cancel it; it is completed once the close succeeded and put back when it did not.
        /// </summary>
        public async Task<bool> Close<TResult>(IMvxViewModelResult<TResult> viewModel, TResult result, CancellationToken cancellationToken = default)
        {
            var closeCompletionSource = viewModel.CloseCompletionSource;
            viewModel.CloseCompletionSource = null;
            var closed = false;
            try
            {
                closed = await _presenter.Close(viewModel);
            }
            finally
            {
                if (closed)
                    closeCompletionSource?.TrySetResult(result);
                else
                    viewModel.CloseCompletionSource = closeCompletionSource;
            }
            return closed;
        }

        static TViewModel Construct<TViewModel>(Type viewModelType)
        {
            return (TViewModel)Mvx.IoCProvider.IoCConstruct(viewModelType);
        }

        async Task<bool> Show(IMvxViewModel viewModel, Action prepare)
        {
            viewModel.Start();
            viewModel.Prepare();
            prepare?.Invoke();
            await viewModel.Initialize();
            return await _presenter.Show(viewModel);
        }

        /// <summary>
        /// Waits for Close(viewModel, result); a cancelled close (the view went away without a
        /// result) or a refused show gives default(TResult).
        /// </summary>
        async Task<TResult> ShowForResult<TResult>(IMvxViewModelResult<TResult> viewModel, Action prepare, CancellationToken cancellationToken)
        {
            var closeCompletionSource = new TaskCompletionSource<object>();
            viewModel.CloseCompletionSource = closeCompletionSource;
            using (cancellationToken.Register(() => closeCompletionSource.TrySetCanceled()))
            {
                if (!await Show(viewModel, prepare))
                    return default;
                try
                {
                    return (TResult)await closeCompletionSource.Task;
                }
                catch (OperationCanceledException)
                {
                    return default;
                }
            }
        }
    }
}
