/*
 * A terms-of-use screen whose connect command records acceptance in the stored settings, then
 * closes this screen and opens the device list.
 */
using MvvmCross.Commands;
using MvvmCross.Navigation;
using Led.Common.Interfaces;
using Led.Common.ViewModels.Devices;

namespace Led.Common.ViewModels
{
    public class TermsOfUseViewModel : BaseViewModel
    {
        private readonly IMvxNavigationService _navigationService;
        private readonly ICommonDbService _dbService;
        
        public TermsOfUseViewModel(IMvxNavigationService navigationService, ICommonDbService dbService) : base(navigationService)
        {
            _navigationService = navigationService;
            _dbService = dbService;
        }

        private IMvxCommand _connectCommand;

        public IMvxCommand ConnectCommand => _connectCommand ?? (_connectCommand = new MvxCommand(() =>
        {
            // Settings are saved before any navigation, so the flag is stored before this screen
            // closes. Neither navigation call is awaited.
            var settings = _dbService.GetSettings();
            settings.TermsOfUseShown = true;
            _dbService.SaveSettings(settings);

            _navigationService.Close(this);
            _navigationService.Navigate<MyDevicesViewModel>();
        }));
    }
}
