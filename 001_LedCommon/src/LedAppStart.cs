/*
 * Chooses the first screen at launch from the stored settings: the device list once the terms of
 * use have been shown, otherwise the terms screen.
 */
using Led.Common.Interfaces;
using Led.Common.ViewModels;
using Led.Common.ViewModels.Devices;
using MvvmCross;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using System;
using System.Threading.Tasks;

namespace Led.Common
{
    public class LedAppStart : MvxAppStart
    {
        public LedAppStart(IMvxApplication application, IMvxNavigationService navigationService) : base(application, navigationService)
        {
        }

        protected override async Task NavigateToFirstViewModel(object hint = null)
        {
            Mvx.IoCProvider.Resolve<IMvxLog>().Error($"NavigateToFirstViewModel. App.ConfigurationsToAdd {App.AppShareInfo != null}");

            var dbService = Mvx.IoCProvider.Resolve<ICommonDbService>();
            var currentSettings = dbService.GetSettings();

            // Settings are read fresh from the database rather than from the SettingsModel
            // singleton, so the flag matches what is stored now.
            if (currentSettings.TermsOfUseShown)
                await NavigationService.Navigate<MyDevicesViewModel>();
            else
                await NavigationService.Navigate<TermsOfUseViewModel>();
        }
    }
}
