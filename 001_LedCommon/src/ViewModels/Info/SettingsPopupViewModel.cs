/*
 * Builds a settings list from item view models whose runtime type decides what a tap does.
 * SettingsViewModel reloads the stored SettingsModel and rebuilds the list each time the view
 * appears. SettingsCommand sends language items to a navigation and share items to a transfer
 * service. Measurement items get an action sheet that updates the item and saves the model. Radio
 * items save through a callback fired by their IsOn setter. The model loaded in ViewAppeared is
 * shared by these save paths, so they rely on ViewAppeared having run first.
 */
using System;
using System.Collections.Generic;
using Acr.UserDialogs;
using Led.Common.Enums;
using Led.Common.Helper;
using Led.Common.ViewModels.ChangeLanguage;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using Led.Common.Interfaces;
using System.Linq;
using Led.Common.Resources;
using System.Threading.Tasks;
using MvvmCross.ViewModels;
using Led.Common.Model.Manager;
using Led.Common.Messages;
using MvvmCross;
using Led.Common.Service;
using AutoMapper;
using Led.Common.Model;

namespace Led.Common.ViewModels.Info
{
    /// <summary>
    /// Base for list entries. Only Title is shared; the subclass type decides how SettingsCommand
    /// handles a tap.
    /// </summary>
    public class SettingsItemViewModel : MvxNotifyPropertyChanged
    {
        public string Title { get; set; }
    }

    public class SettingsRadioItemViewModel : SettingsItemViewModel
    {
        private Action<bool> _changedCallback;

        public SettingsRadioItemViewModel(Action<bool> changedCallback)
        {
            _changedCallback = changedCallback;
        }

        private bool _isOn;
        /// <summary>
        /// Every assignment invokes the callback without raising a property change. This includes
        /// the initializer in ViewAppeared, which therefore saves the current AutoUpdateOn value
        /// straight back.
        /// </summary>
        public bool IsOn
        {
            get => _isOn;

            set
            {
                _isOn = value;
                _changedCallback?.Invoke(value);
            }
        }
    }

    public class SettingsLanguageItemViewModel : SettingsItemViewModel
    {
        public GalbenixLanguage Language { get; set; }
        /// <summary>
        /// Computed on each read. Setting Language raises no notification for it.
        /// </summary>
        public string DisplayValue => Language.Display();
    }

    public class SettingsMeasureItemViewModel : SettingsItemViewModel
    {
        private MeasurementSystem _system;
        public MeasurementSystem System
        {
            get { return _system; }
            // Raises the change for DisplayValue, so a bound label refreshes when the system
            // changes.
            set { _system = value; RaisePropertyChanged(() => DisplayValue); }
        }
        public string DisplayValue => System.Display();
    }

    /// <summary>
    /// Has no members; SettingsCommand recognises it only by its type.
    /// </summary>
    public class SettingsShareItemViewModel : SettingsItemViewModel
    {

    }
    public class SettingsViewModel : BaseViewModel
    {
        public MvxObservableCollection<SettingsItemViewModel> Settings { get; private set; }
        = new MvxObservableCollection<SettingsItemViewModel>();

        private readonly ICommonDbService _dbService;
        private readonly IUserDialogs _userDialogs;
        private readonly IDeviceDbService _deviceDbService;
        private readonly IConfigurationDbService _configurationDbService;

        public SettingsViewModel(IMvxNavigationService navigationService, ICommonDbService dbService, IUserDialogs userDialogs, IDeviceDbService deviceDbService, IConfigurationDbService configurationDbService) : base(navigationService)
        {
            _dbService = dbService;
            _userDialogs = userDialogs;
            _deviceDbService = deviceDbService;
            _configurationDbService = configurationDbService;
        }

        private IMvxAsyncCommand<SettingsItemViewModel> _settingsCommand;
        /// <summary>
        /// Dispatches on runtime type. A radio item or a plain SettingsItemViewModel falls through
        /// and does nothing here, since radio changes arrive through IsOn.
        /// </summary>
        public IMvxAsyncCommand<SettingsItemViewModel> SettingsCommand => _settingsCommand ?? (_settingsCommand = new MvxAsyncCommand<SettingsItemViewModel>(async (item) =>
        {
            if (item is SettingsLanguageItemViewModel)
                await NavigationService.Navigate<ChangeLanguageViewModel>();
            else if (item is SettingsShareItemViewModel)
                await ShareDeviceInfo();
            else if (item is SettingsMeasureItemViewModel measureItem)
            {
                // The sheet is not awaited, so the command finishes once it is shown. Each option
                // later updates the item and the shared _settings, then saves the whole model.
                _userDialogs.ActionSheet(new ActionSheetConfig
                {
                    Options = new List<ActionSheetOption>
                    {
                        new ActionSheetOption(StringRes.UsCustomary, () =>
                        {
                            measureItem.System = MeasurementSystem.US;
                            _settings.MeasurementSystem = MeasurementSystem.US;
                            _dbService.SaveSettings(_settings);
                        }),
                        new ActionSheetOption(StringRes.Metric, () =>
                        {
                            measureItem.System = MeasurementSystem.Metric;
                            _settings.MeasurementSystem = MeasurementSystem.Metric;
                            _dbService.SaveSettings(_settings);
                        })
                    },
                    UseBottomSheet = true
                });
            }
        }));

        public async Task ShareDeviceInfo()
        {
            // A new transfer service is built per call, with the configuration manager resolved
            // from the IoC container.
            var transferAppDataService = new TransferAppDataService(NavigationService, _deviceDbService,
                                                                     Mvx.IoCProvider.Resolve<IConfigurationManager>(),
                                                                     _configurationDbService, _userDialogs);
            await transferAppDataService.ShareDeviceInfo();
        }

        /// <summary>
        /// Loaded in ViewAppeared and mutated by the action sheet options and AutoUpdateChanged
        /// before each save.
        /// </summary>
        private SettingsModel _settings;
        public override void ViewAppeared()
        {
            base.ViewAppeared();
            // Reloading on every appearance picks up changes made elsewhere, such as on the
            // language page.
            _settings = _dbService.GetSettings();
            PageTitle = StringRes.Settings;

            // Matches the enum member whose Name() equals the stored culture. First throws if no
            // member matches, so the stored culture must be one of them.
            var language = Enum.GetValues(typeof(GalbenixLanguage)).Cast<GalbenixLanguage>().First(x => x.Name() == _settings.CurrentCulture);

            // Replaces the whole list with new item instances on each appearance rather than
            // updating the existing ones.
            Settings.ReplaceWith(new SettingsItemViewModel[]
            {
                new SettingsLanguageItemViewModel { Title = StringRes.Language, Language = language },
                new SettingsRadioItemViewModel(AutoUpdateChanged) { Title = StringRes.AutoUpdateTime, IsOn = _settings.AutoUpdateOn },
                new SettingsMeasureItemViewModel { Title = StringRes.MeasurementSystem, System = _settings.MeasurementSystem },
                new SettingsShareItemViewModel { Title = StringRes.ShareDevicesConfigurations }
            });
        }

        /// <summary>
        /// Persists the whole settings model, not just the flag.
        /// </summary>
        private void AutoUpdateChanged(bool isOn)
        {
            _settings.AutoUpdateOn = isOn;
            _dbService.SaveSettings(_settings);
        }
    }
}
