/*
 * Main configuration management screen built on the base list. While visible it listens for row
 * messages and routes them to opening, editing, deleting or showing the devices of a
 * configuration. It also offers a guided or advanced way to create a new configuration. Results
 * from the editor and guide screens are saved through the configuration manager, and the in-memory
 * rows are kept in step without reloading the whole list. Rows stay ordered by name, and each add
 * or remove raises AnyConfigurationExists.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Led.Common.Helper;
using Led.Common.Interfaces;
using Led.Common.Messages;
using Led.Common.Model;
using Led.Common.Resources;
using Led.Common.ViewModels.DevicesForConfiguration;
using Led.Common.ViewModels.EditConfiguration;
using Led.Common.ViewModels.Guide;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;

namespace Led.Common.ViewModels.ConfigurationTemplateList
{
    public class ConfigurationListViewModel : BaseConfigurationListViewModel
    {
        private readonly IMvxMessenger _messenger;
        private IMvxCommand<ConfigurationItemViewModel> _configurationSelectCommand;
        private IMvxAsyncCommand<ConfigurationItemViewModel> _deleteConfigurationCommand;
        private IMvxAsyncCommand<ConfigurationItemViewModel> _editConfigurationCommand;
        private MvxSubscriptionToken _messageToken;
        private IMvxCommand _addConfigurationCommand;
        private IMvxCommand _guidedAddConfigurationCommand;
        private IMvxCommand _addClickCommand;

        public ConfigurationListViewModel(IMvxNavigationService navigationService, IConfigurationDbService configurationDbService, IConfigurationManager configurationManager,
            IUserDialogs userDialogs,
            IMvxMessenger messenger)
            : base(navigationService, configurationDbService, configurationManager, userDialogs)
        {
            _messenger = messenger;
            PageTitle = StringRes.Configurations;
        }

        /// <summary>
        /// Subscribes on appear and unsubscribes on disappear, so row messages are handled only
        /// while this screen is visible and not by a copy hidden behind another screen. The token
        /// is kept in a field because it is needed to unsubscribe.
        /// </summary>
        public override void ViewAppeared()
        {
            base.ViewAppeared();
            _messageToken = _messenger.Subscribe<EditConfigurationMessage>(message =>
            {
                switch (message.Action)
                {
                    case EditConfigurationMessage.EditConfigurationAction.Edit:
                        EditConfigurationCommand.ExecuteAsync(message.Configuration);
                        break;
                    case EditConfigurationMessage.EditConfigurationAction.Delete:
                        DeleteConfigurationCommand.ExecuteAsync(message.Configuration);
                        break;
                    case EditConfigurationMessage.EditConfigurationAction.View:
                        ConfigurationSelectCommand.Execute(message.Configuration);
                        break;
                    case EditConfigurationMessage.EditConfigurationAction.ViewDevices:
                        ViewDevices(message.Configuration);
                        break;
                }
            });
        }

        public override void ViewDisappeared()
        {
            base.ViewDisappeared();
            _messenger.Unsubscribe<EditConfigurationMessage>(_messageToken);
        }

        /// <summary>
        /// A plain tap opens the configuration read-only (isEditMode false). The Edit action opens
        /// the same screen in edit mode.
        /// </summary>
        public override IMvxCommand<ConfigurationItemViewModel> ConfigurationSelectCommand => _configurationSelectCommand ?? (_configurationSelectCommand = new MvxAsyncCommand<ConfigurationItemViewModel>(async item =>
        {
            await OpenConfiguration(item, false);
        }));

        public IMvxAsyncCommand<ConfigurationItemViewModel> DeleteConfigurationCommand => _deleteConfigurationCommand ?? (_deleteConfigurationCommand = new MvxAsyncCommand<ConfigurationItemViewModel>(async index =>
        {
            await TryDeleteConfiguration(index);
        }));

        public IMvxAsyncCommand<ConfigurationItemViewModel> EditConfigurationCommand => _editConfigurationCommand ?? (_editConfigurationCommand = new MvxAsyncCommand<ConfigurationItemViewModel>(async item =>
        {
            await OpenConfiguration(item, true);
        }));

        /// <summary>
        /// Entry point of the add button. The bottom sheet lets the user choose between the guided
        /// flow and opening the editor directly.
        /// </summary>
        public IMvxCommand AddClickCommand => _addClickCommand ?? (_addClickCommand = new MvxAsyncCommand(async () =>
        {
            var config = new ActionSheetConfig
            {
                Cancel = new ActionSheetOption(StringRes.Cancel, null, null),
                Options = new System.Collections.Generic.List<ActionSheetOption>
                {
                    new ActionSheetOption(StringRes.BasicSetup, () => GuidedAddConfigurationCommand.Execute(), null),
                    new ActionSheetOption(StringRes.AdvancedSetup, () => AddConfigurationCommand.Execute(), null)
                },
                UseBottomSheet = true
            };
            _userDialogs.ActionSheet(config);
        }));

        public IMvxCommand AddConfigurationCommand => _addConfigurationCommand ?? (_addConfigurationCommand = new MvxAsyncCommand(async item =>
        {
            await AdvancedSetup();
        }));

        /// <summary>
        /// Runs the guide and then branches on how it ended. For SkipAtFirst the editor opens with
        /// fromGuidedSetup false, for Skip it opens with fromGuidedSetup true, and both pass
        /// whatever configuration the guide returned. CreateOrUpdate saves the guide's result
        /// directly without the editor. A null result, or any other action, adds nothing.
        /// </summary>
        public IMvxCommand GuidedAddConfigurationCommand => _guidedAddConfigurationCommand ?? (_guidedAddConfigurationCommand = new MvxAsyncCommand(async item =>
        {
            var result = await NavigationService.Navigate<ConfigurationGuideViewModel, ConfigurationGuideParameter, EditConfigurationResult>(
                new ConfigurationGuideParameter
                {
                    ShowDeviceName = false
                });
            if (result != null)
            {
                switch (result.Action)
                {
                    case EditConfigurationResult.CrudAction.SkipAtFirst:
                        await AdvancedSetup(result.Configuration, false);
                        break;
                    case EditConfigurationResult.CrudAction.Skip:
                        await AdvancedSetup(result.Configuration, true);
                        break;
                    case EditConfigurationResult.CrudAction.CreateOrUpdate:
                        SaveAndShowNewConfiguration(result.Configuration);
                        break;
                }
            }
        }));

        /// <summary>
        /// Returns true only when the configuration was actually deleted. A configuration still
        /// used by devices is refused with an alert whose text is formatted with the device count
        /// (singular text for exactly 1), and the confirmation dialog is never shown.
        /// </summary>
        public async Task<bool> TryDeleteConfiguration(ConfigurationItemViewModel item)
        {
            if (item.ConnectedDeviceCount > 0)
            {
                await _userDialogs.AlertAsync(new AlertConfig
                {
                    Message = string.Format(item.ConnectedDeviceCount == 1 ? StringRes.ConfigurationIsUsedCannotDelete : StringRes.ConfigurationsIsUsedCannotDelete, item.ConnectedDeviceCount),
                    OkText = StringRes.OK
                });
                return false;
            }

            var result = await _userDialogs.ConfirmAsync(new ConfirmConfig
            {
                Message = StringRes.DeleteConfirmation,
                OkText = StringRes.Yes,
                CancelText = StringRes.No
            });

            if (result)
            {
                // The database copy is deleted first, then the row is removed. The flag is raised
                // so the empty-state view appears after the last row is gone.
                ConfigurationDbService.DeleteConfiguration(item.Id.ToString());
                Configurations.Remove(item);
                RaisePropertyChanged(() => AnyConfigurationExists);
            }

            return result;
        }

        /// <summary>
        /// Loads the full configuration by the row's Id, because the row holds only display fields,
        /// and waits for the editor's result. Closing the editor without a result leaves everything
        /// as it was.
        /// </summary>
        private async Task OpenConfiguration(ConfigurationItemViewModel item, bool isEditMode)
        {
            var configuration = ConfigurationManager.GetConfiguration(item.Id);
            var result = await NavigationService.Navigate<EditConfigurationViewModel, EditConfigurationParameter, EditConfigurationResult>(new EditConfigurationParameter(configuration, isEditMode));
            if (result == null)
            {
                return;
            }

            switch (result.Action)
            {
                case EditConfigurationResult.CrudAction.CreateOrUpdate:
                    // An unchanged Id means the editor changed this configuration. A different Id
                    // is treated as a new configuration and added alongside the existing one.
                    if (item.Id == result.Configuration.ConfigurationId)
                    {
                        //update
                        var configurationToUpdate = Configurations.FirstOrDefault(x => x.Id == item.Id);
                        if (configurationToUpdate == null)
                        {
                            return;
                        }

                        // Saved with the flag set to true here, while new configurations pass
                        // false.
                        ConfigurationManager.SaveConfiguration(result.Configuration, true);
                        // Compared before Update overwrites the name. The row is repositioned only
                        // when its name, the sort key, actually changed.
                        var needResort = configurationToUpdate.Name != result.Configuration.ConfigurationName;
                        configurationToUpdate.Update(result.Configuration);

                        if (needResort)
                        {
                            Configurations.AddOrUpdatePositionSorted(configurationToUpdate, model => model.Name, true);
                        }
                    }
                    else
                    {
                        SaveAndShowNewConfiguration(result.Configuration);
                    }

                    break;
                // Deletion chosen inside the editor skips the device and confirmation checks of
                // TryDeleteConfiguration and removes the configuration straight away.
                case EditConfigurationResult.CrudAction.Delete:
                    var deleteConfigurationViewModel = Configurations.FirstOrDefault(x => x.Id == item.Id);
                    if (deleteConfigurationViewModel == null)
                    {
                        return;
                    }

                    ConfigurationDbService.DeleteConfiguration(item.Id.ToString());
                    Configurations.Remove(deleteConfigurationViewModel);
                    RaisePropertyChanged(() => AnyConfigurationExists);
                    break;
            }
        }

        private async Task ViewDevices(ConfigurationItemViewModel item)
        {
            await NavigationService.Navigate<DevicesForConfigurationViewModel, Guid>(item.Id);
        }

        /// <summary>
        /// With no arguments the editor starts without a configuration. When coming from the guide
        /// it starts with the guide's partial configuration. Any non-null result is stored as a new
        /// configuration.
        /// </summary>
        private async Task AdvancedSetup(DeviceConfigurationModel deviceConfiguration = null, bool fromGuidedSetup = false)
        {
            var result = await NavigationService.Navigate<EditConfigurationViewModel, EditConfigurationParameter, EditConfigurationResult>(new EditConfigurationParameter(deviceConfiguration,
                true)
            {
                IsEditMode = true,
                IsFromGuidedSetup = fromGuidedSetup
            });
            if (result != null)
            {
                SaveAndShowNewConfiguration(result.Configuration);
            }
        }

        /// <summary>
        /// Ignores a null configuration. A new row always starts with zero connected devices and is
        /// placed by Name so the list stays sorted.
        /// </summary>
        private void SaveAndShowNewConfiguration(DeviceConfigurationModel configuration)
        {
            if (configuration == null)
            {
                return;
            }
            ConfigurationManager.SaveConfiguration(configuration, false);
            var newConfigurationItemViewModel = new ConfigurationItemViewModel
            {
                Id = configuration.ConfigurationId,
                Name = configuration.ConfigurationName,
                ConnectedDeviceCount = 0,
                EndType = configuration.LubricationDisplayedEndType,
                StartType = configuration.LubricationDisplayedStartType
            };
            Configurations.AddOrUpdatePositionSorted(newConfigurationItemViewModel, model => model.Name, true);
            RaisePropertyChanged(() => AnyConfigurationExists);
        }
    }
}
