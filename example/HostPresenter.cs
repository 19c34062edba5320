using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Led.Common.ViewModels;
using MvvmCross;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using MvvmCross.Views;

namespace Led.Example
{
    /// <summary>
    /// The Android presenter's part: keeps the screens in a stack and drives their view lifecycle.
    /// Screens other than the terms of use are fragments of the menu activity (MenuViewModel),
    /// which is shown first when it is not there yet. Dialog fragments (the share dialogs) float over
    /// the screen below, which neither disappears nor appears again for them.
    /// </summary>
    public class HostPresenter : IMvxViewPresenter
    {
        readonly List<IMvxViewModel> _stack = new List<IMvxViewModel>();

        public IReadOnlyList<IMvxViewModel> Stack => _stack;

        public IMvxViewModel Top => _stack.LastOrDefault();

        public List<string> Shown { get; } = new List<string>();

        public event Action<IMvxViewModel> ScreenShown;

        public async Task<bool> Show(IMvxViewModel viewModel)
        {
            if (!(viewModel is TermsOfUseViewModel) && !(viewModel is MenuViewModel) && !_stack.OfType<MenuViewModel>().Any())
            {
                await Mvx.IoCProvider.Resolve<IMvxNavigationService>().Navigate<MenuViewModel>();
            }

            var covered = Top;
            if (covered != null && !(covered is MenuViewModel) && !IsDialog(viewModel))
            {
                covered.ViewDisappearing();
                covered.ViewDisappeared();
            }

            _stack.Add(viewModel);
            viewModel.ViewCreated();
            viewModel.ViewAppearing();
            viewModel.ViewAppeared();

            var title = (viewModel as BaseViewModel)?.PageTitle;
            var line = string.IsNullOrEmpty(title) ? viewModel.GetType().Name : $"{viewModel.GetType().Name}: {title}";
            Shown.Add(line);
            Console.WriteLine($"screen {line}");
            ScreenShown?.Invoke(viewModel);
            return true;
        }

        public Task<bool> Close(IMvxViewModel viewModel)
        {
            var index = _stack.IndexOf(viewModel);
            if (index < 0)
            {
                return Task.FromResult(false);
            }

            // Screens shown above it (the guide's pages are child fragments of the guide) close with it.
            foreach (var above in _stack.Skip(index + 1).Reverse().ToList())
            {
                _stack.Remove(above);
                above.ViewDestroy(true);
            }
            _stack.Remove(viewModel);

            viewModel.ViewDisappearing();
            viewModel.ViewDisappeared();
            viewModel.ViewDestroy(true);

            var uncovered = Top;
            if (uncovered != null && !(uncovered is MenuViewModel) && !IsDialog(viewModel))
            {
                uncovered.ViewAppearing();
                uncovered.ViewAppeared();
            }
            return Task.FromResult(true);
        }

        /// <summary>The process ends: every screen is gone.</summary>
        public void EndProcess()
        {
            foreach (var viewModel in _stack.AsEnumerable().Reverse().ToList())
            {
                _stack.Remove(viewModel);
                viewModel.ViewDestroy(true);
            }
        }

        static bool IsDialog(IMvxViewModel viewModel) => viewModel.GetType().Name.EndsWith("DialogViewModel");
    }
}
