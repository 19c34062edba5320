/*
 * Shared base for the screens that list saved configurations, plus the row view model each list
 * entry uses. On every appearance the base reloads the rows from the configuration manager and
 * copies the few fields a row shows. Each row's swipe, tap and menu commands do not act on their
 * own. They publish an EditConfigurationMessage through the messenger, and a subclass that is
 * subscribed while its screen is visible decides what to do with it. Subclasses differ only in how
 * they handle those messages and what selecting a row does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Led.Common.Helper;
using Led.Common.Interfaces;
using Led.Common.Messages;
using Led.Common.Model;
using Led.Common.Resources;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;

namespace Led.Common.ViewModels.ConfigurationTemplateList
{
    /// <summary>
    /// Base list of configurations whose result type is the row view model, so a subclass can close
    /// the screen and hand back the chosen row.
    /// </summary>
    public abstract class BaseConfigurationListViewModel : BaseViewModelResult<ConfigurationItemViewModel>
    {
        #region Fields

        protected readonly IConfigurationDbService ConfigurationDbService;
        protected readonly IConfigurationManager ConfigurationManager;
        protected readonly IUserDialogs _userDialogs;

        #endregion

        #region Properties

        /// <summary>
        /// The rows bound to the list. Changes go through ReplaceWith, Remove or the sorted insert
        /// helper rather than a new collection, so the bound view keeps the same instance.
        /// </summary>
        public MvxObservableCollection<ConfigurationItemViewModel> Configurations { get; set; } = new MvxObservableCollection<ConfigurationItemViewModel>();

        #endregion

        #region Constructors

        public BaseConfigurationListViewModel(IMvxNavigationService navigationService, IConfigurationDbService configurationDbService, IConfigurationManager configurationManager,
            IUserDialogs userDialogs)
            : base(navigationService)
        {
            ConfigurationDbService = configurationDbService;
            ConfigurationManager = configurationManager;
            _userDialogs = userDialogs;
        }

        #endregion

        #region Methods

        public string NoAnyConfigurations => StringRes.NoAnyConfigurations;

        public string AddNew => StringRes.AddNew;

        /// <summary>
        /// Computed on each read and never raises change notification by itself. Every code path
        /// that adds or removes rows raises PropertyChanged for it afterwards so the empty-state UI
        /// updates.
        /// </summary>
        public bool AnyConfigurationExists => Configurations.Any();

        /// <summary>
        /// Each subclass supplies this. It is run both by the view's tap binding and from the
        /// messenger handler when a row publishes a View action.
        /// </summary>
        public abstract IMvxCommand<ConfigurationItemViewModel> ConfigurationSelectCommand { get; }

        /// <summary>
        /// Reloads the rows on every appearance, so changes made on screens opened from this list
        /// show up when returning to it.
        /// </summary>
        public override async void ViewAppearing()
        {
            base.ViewAppearing();
            await ShowConfigurations();
        }

        protected async Task ShowConfigurations()
        {
            // Rows are built in the order the manager returns them, and no sorting happens here.
            // Only a row's display fields are copied, and the full configuration is fetched again
            // by Id when opened.
            var configurationList = ConfigurationManager.ListConfigurations();
            Configurations.ReplaceWith(new MvxObservableCollection<ConfigurationItemViewModel>(configurationList.Select(configurationModel => new ConfigurationItemViewModel
            {
                Id = configurationModel.Id,
                Name = configurationModel.ConfigurationName,
                EndType = configurationModel.End,
                StartType = configurationModel.Start,
                ConnectedDeviceCount = configurationModel.DeviceCount,
            })));

            // Raised after the replace because AnyConfigurationExists is derived from the
            // collection and does not notify on its own.
            await RaisePropertyChanged(() => AnyConfigurationExists);
        }

        /// <summary>
        /// Reports the time spent on this screen, in seconds, to the data usage service resolved
        /// from the IoC container at call time.
        /// </summary>
        protected override void SaveStayTime(int timeInSec)
        {
            Mvx.IoCProvider.Resolve<IDataUsageDbService>().ConfigurationScreensTimeSpent(timeInSec);
        }

        #endregion
    }

    #region Item

    /// <summary>
    /// One row of the list. Its commands publish messages instead of navigating, so the row needs
    /// no reference to the list or navigation service that owns it.
    /// </summary>
    public class ConfigurationItemViewModel : MvxNotifyPropertyChanged
    {
        #region Fields

        private string _name;
        private string _startType;
        private string _endType;

        private IMvxCommand _editCommand;
        private IMvxCommand _viewCommand;
        private IMvxCommand _deleteCommand;
        private IMvxCommand _devicesCommand;
        private IMvxCommand _moreCommand;

        private bool _isSwipedToEditMode;

        protected readonly IUserDialogs _userDialogs;

        #endregion

        #region Properties

        public Guid Id { get; set; }

        public string Name
        {
            get { return _name; }
            set { SetProperty(ref _name, value); }
        }

        public string ModelName => "GLC X";

        public string LubricationLabel => StringRes.Lubrication;

        public string StartTypeLabel => StringRes.Interval;

        public string EndTypeLabel => StringRes.End;

        public string StartType
        {
            get { return _startType; }
            set { SetProperty(ref _startType, value); }
        }

        public string EndType
        {
            get { return _endType; }
            set { SetProperty(ref _endType, value); }
        }

        public int ConnectedDeviceCount { get; set; }

        /// <summary>
        /// Picks the singular abbreviation only for exactly one device, e.g. 1 gives "1" plus the
        /// singular form, while 0 or 3 use the plural.
        /// </summary>
        public string ConnectedDeviceCountLabel => $"{ConnectedDeviceCount} {(ConnectedDeviceCount == 1 ? StringRes.DeviceLowerAbbr : StringRes.DevicesLowerAbbr)}";

        public bool ConnectedDevicesExists => ConnectedDeviceCount > 0;

        #endregion

        #region Constructors

        public ConfigurationItemViewModel()
        {
            // Resolved here because rows are created with an object initializer and get no
            // constructor injection.
            _userDialogs = Mvx.IoCProvider.Resolve<IUserDialogs>();
        }

        #endregion

        #region methods

        /// <summary>
        /// Refreshes only the visible text after an edit. Id and ConnectedDeviceCount are left
        /// unchanged.
        /// </summary>
        public void Update(DeviceConfigurationModel fields)
        {
            Name = fields.ConfigurationName;
            StartType = fields.LubricationDisplayedStartType;
            EndType = fields.LubricationDisplayedEndType;
        }

        /// <summary>
        /// Raises change notification on every assignment, even when the value is the same, unlike
        /// the SetProperty-backed properties above.
        /// </summary>
        public bool IsSwipedToEditMode
        {
            get { return _isSwipedToEditMode; }
            set
            {
                _isSwipedToEditMode = value;
                RaisePropertyChanged(() => IsSwipedToEditMode);
            }
        }

        /// <summary>
        /// Each command is created on first access and cached. Every one of them first resets the
        /// swipe state so the row closes before the owning list reacts to the message.
        /// </summary>
        public IMvxCommand DeleteCommand => _deleteCommand ?? (_deleteCommand = new MvxCommand(() =>
            {
                IsSwipedToEditMode = false;
                Mvx.IoCProvider.Resolve<IMvxMessenger>().Publish(new EditConfigurationMessage(this, EditConfigurationMessage.EditConfigurationAction.Delete));
            }));

        public IMvxCommand EditCommand => _editCommand ?? (_editCommand = new MvxCommand(() =>
            {
                IsSwipedToEditMode = false;
                Mvx.IoCProvider.Resolve<IMvxMessenger>().Publish(new EditConfigurationMessage(this, EditConfigurationMessage.EditConfigurationAction.Edit));
            }));

        /// <summary>
        /// Its can-execute check returns false while the row is swiped open, so a tap on an open
        /// row does not also open the configuration.
        /// </summary>
        public IMvxCommand ViewCommand => _viewCommand ?? (_viewCommand = new MvxCommand(() =>
            {
                IsSwipedToEditMode = false;
                Mvx.IoCProvider.Resolve<IMvxMessenger>().Publish(new EditConfigurationMessage(this, EditConfigurationMessage.EditConfigurationAction.View));
            }, () => !IsSwipedToEditMode));

        public IMvxCommand DevicesCommand => _devicesCommand ?? (_devicesCommand = new MvxCommand(() =>
            {
                // Rows with no connected devices do nothing here, so the device list is never
                // opened empty.
                if (!ConnectedDevicesExists)
                {
                    return;
                }

                Mvx.IoCProvider.Resolve<IMvxMessenger>().Publish(new EditConfigurationMessage(this, EditConfigurationMessage.EditConfigurationAction.ViewDevices));
            }));

        /// <summary>
        /// Offers Edit and Delete as a bottom sheet. These options run the same commands as the
        /// swipe buttons, so both paths publish identical messages. Cancel has no action.
        /// </summary>
        public IMvxCommand MoreCommand => _moreCommand ?? (_moreCommand = new MvxAsyncCommand(async () =>
            {
                var config = new ActionSheetConfig
                {
                    Cancel = new ActionSheetOption(StringRes.Cancel, null, null),
                    Options = new List<ActionSheetOption>
                    {
                        new ActionSheetOption(StringRes.EditConfiguration, () => EditCommand.Execute(), null),
                        new ActionSheetOption(StringRes.DeleteConfiguration, () => DeleteCommand.Execute(), null)
                    },
                    UseBottomSheet = true
                };
                _userDialogs.ActionSheet(config);
            }));

        #endregion
    }

    #endregion
}
