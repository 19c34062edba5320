/*
 * Builds the side menu from every MenuItems value and navigates when an entry is chosen. The list
 * is built at construction and rebuilt on each ChangeLanguageMessage received while the view is
 * visible. Each rebuild re-reads the titles in the current language and keeps the same entry
 * highlighted. ShowCommand passes a tapped entry to ShowMenuItemCommand, which navigates, moves
 * the highlight and records the choice.
 */
using System;
using System.Linq;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using Led.Common.Messages;
using Led.Common.ViewModels.ConfigurationTemplateList;
using Led.Common.ViewModels.Devices;
using Led.Common.ViewModels.Info;

namespace Led.Common.ViewModels
{
    public class MenuViewModel : MvxViewModel
    {
        private readonly IMvxNavigationService _navigationService;
        private readonly IMvxMessenger _messenger;

        public MvxObservableCollection<MenuItemViewModel> MenuItemList { get; } = new MvxObservableCollection<MenuItemViewModel>();

        public MenuViewModel(IMvxNavigationService navigationService, IMvxMessenger messenger)
        {
            _navigationService = navigationService;
            _messenger = messenger;

            SetMenuItems();
        }

        private MvxSubscriptionToken _changeLanguageMessageToken;

        public override void ViewAppeared()
        {
            base.ViewAppeared();

            // The subscription is active only while the view is visible. The token is stored so
            // that ViewDisappeared can unsubscribe with it.
            _changeLanguageMessageToken = _messenger.Subscribe<ChangeLanguageMessage>(message => SetMenuItems());
        }

        public override void ViewDisappeared()
        {
            base.ViewDisappeared();

            _messenger.Unsubscribe<ChangeLanguageMessage>(_changeLanguageMessageToken);
        }

        private void SetMenuItems()
        {
            // The current highlight is read before the list is cleared. On the first call, from
            // the constructor, the list is empty and the selection falls back to Dashboard.
            var selected = MenuItemList.FirstOrDefault(x => x.IsSelected);

            var selectedMenuItem = selected?.MenuItem ?? MenuItems.Dashboard;

            MenuItemList.Clear();
            // Enum.GetValues returns members in ascending numeric order, so the menu order follows
            // the enum values.
            MenuItemList.AddRange(Enum.GetValues(typeof(MenuItems)).Cast<MenuItems>().Select(x =>
                new MenuItemViewModel(x)
                {
                    IsSelected = x == selectedMenuItem
                }));
        }

        private MvxCommand<MenuItemViewModel> _showCommand;

        public IMvxCommand ShowCommand => _showCommand ?? (_showCommand = new MvxCommand<MenuItemViewModel>(viewModel => ShowMenuItemCommand.Execute(viewModel.MenuItem)));

        /// <summary>
        /// Holds the last item navigated to and starts at default(MenuItems). Choosing the item
        /// equal to it does nothing.
        /// </summary>
        private MenuItems _selectedItem;

        private MvxCommand<MenuItems> _showMenuItemCommand;
        public IMvxCommand ShowMenuItemCommand => _showMenuItemCommand ?? (_showMenuItemCommand = new MvxCommand<MenuItems>(menuItem =>
            {
                if (_selectedItem == menuItem)
                {
                    return;
                }

                switch (menuItem)
                {
                    case MenuItems.Dashboard:
                        _navigationService.Navigate<MyDevicesViewModel>();
                        break;
                    case MenuItems.Configurations:
                        _navigationService.Navigate<ConfigurationListViewModel>();
                        break;
                    case MenuItems.Settings:
                        _navigationService.Navigate<SettingsViewModel>();
                        break;
                    case MenuItems.About:
                        _navigationService.Navigate<AboutViewModel>();
                        break;
                }

                // The highlight moves to the chosen item after the Navigate call is issued. That
                // call is not awaited.
                foreach (var svm in MenuItemList)
                {
                    svm.IsSelected = svm.MenuItem == menuItem;
                }

                _selectedItem = menuItem;
            }));
    }
}
