/*
 * Edits a device's configuration. Initialize copies the firmware version from the parameter before
 * base initialization runs, then fills the page title, configuration name and flags from the
 * parameter. SelectConfigurationCommand lets the user pick a stored configuration, rebuilds the
 * parameter around it, reruns Initialize and clears AnySettingChanged. Save validates the device
 * name held in PageTitle and asks through the base class how to save. It prompts for a name when
 * saving as new and finally calls SaveAndClose. The _existingConfigurationSelected flag links
 * these steps and decides whether saving into the stored configuration is offered.
 */
using Acr.UserDialogs;
using Led.Common.Helper;
using Led.Common.Interfaces;
using Led.Common.Model;
using Led.Common.Model.Ble;
using Led.Common.Model.Manager;
using Led.Common.Resources;
using Led.Common.ViewModels.ConfigurationTemplateList;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using System;
using System.Threading.Tasks;

namespace Led.Common.ViewModels.EditConfiguration
{
    public class EditDeviceConfigurationViewModel : BaseEditConfigurationViewModel<EditDeviceConfigurationParameter>
    {
        protected override FirmwareVersion FirmwareVersion { get; set; }

        public EditDeviceConfigurationViewModel(IMvxNavigationService navigationService, IConfigurationManager configurationManager, IUserDialogs userDialogs, IMvxMessenger messenger, IConfigurationDbService configurationDbService) : base(navigationService, configurationManager, userDialogs, messenger, configurationDbService)
        {
        }

        private bool _deviceNameIsValid = true;
        public bool DeviceNameIsValid
        {
            get => _deviceNameIsValid;
            set => SetProperty(ref _deviceNameIsValid, value);
        }

        private string _deviceNameError;
        public string DeviceNameError
        {
            get => _deviceNameError;
            set => SetProperty(ref _deviceNameError, value);
        }

        public string DeviceHint => StringRes.DeviceName;

        private string _configurationName;
        public string ConfigurationName
        {
            get => _configurationName;
            set => SetProperty(ref _configurationName, value);
        }

        /// <summary>
        /// Set in Initialize from the configuration database and used as the CanExecute condition
        /// of SelectConfigurationCommand.
        /// </summary>
        public bool AnyConfigurationExists { get; set; }

        private IMvxAsyncCommand _selectConfigurationCommand;
        public IMvxAsyncCommand SelectConfigurationCommand => _selectConfigurationCommand ?? (_selectConfigurationCommand = new MvxAsyncCommand(async () =>
                                                                                          {
                                                                                              // Waits for the list screen to close; a null result
                                                                                              // means nothing was chosen, and the editor is left
                                                                                              // unchanged.
                                                                                              var item = await NavigationService.Navigate<SelectableConfigurationListViewModel, ConfigurationItemViewModel>();
                                                                                              if (item != null)
                                                                                              {
                                                                                                 // The data now comes from a stored configuration, so
                                                                                                 // Save may offer to write back into it.
                                                                                                 _existingConfigurationSelected = true;
                                                                                                  var configuration = ConfigurationManager.GetConfiguration(item.Id);
                                                                                                  // Builds a fresh parameter around the chosen
                                                                                                  // configuration, keeping the current firmware
                                                                                                  // version and the title typed so far. Initialize
                                                                                                  // then copies that title back into PageTitle.
                                                                                                  _parameter = new EditDeviceConfigurationParameter(configuration, FirmwareVersion, true)
                                                                                                  { FriendlyName = PageTitle };
                                                                                                  await Initialize();
                                                                                                  // Reset after Initialize so that loading the chosen
                                                                                                  // configuration does not count as a user edit.
                                                                                                  AnySettingChanged = false;
                                                                                                  
                                                                                              }

                                                                                          }, () => AnyConfigurationExists));


        public override async Task Initialize()
        {
            // Assigned before base.Initialize runs, so the override already holds the parameter's
            // version during base initialization.
            FirmwareVersion = _parameter?.FirmwareVersion;

            await base.Initialize();

            // The device name is edited through PageTitle; Validate and Save read it from there.
            PageTitle = _parameter.FriendlyName;
            // Falls back to the NoConfiguration text when the parameter, its configuration or the
            // configuration name is null.
            ConfigurationName = _parameter?.DeviceConfiguration?.ConfigurationName ?? StringRes.NoConfiguration;
            AnyConfigurationExists = ConfigurationDbService.AnyConfigurationExists();
            // A null parameter or configuration yields null, which is not equal to Guid.Empty, so
            // the flag is also true in that case.
            _existingConfigurationSelected = _parameter?.DeviceConfiguration?.ConfigurationId != Guid.Empty;
        }

        private bool _existingConfigurationSelected;

        protected override async Task Save()
        {
            if (!Validate())
            {
                return;
            }
            // Passes whether a stored configuration is loaded to the base helper, which returns
            // the user's save choice.
            var configurationSaveOption = await CheckIfSaveChangedConfigurationSelected(_existingConfigurationSelected);

            // Guid.Empty stands for creating a new configuration; it also covers any choice not
            // listed below.
            var configurationId = Guid.Empty;
            switch (configurationSaveOption)
            {
                case ChoiceType.Cancel:
                    return;
                case ChoiceType.SaveToExistingConfiguration:
                    configurationId = ConfigurationId;                    
                    break;
                case ChoiceType.SaveAsNew:
                    configurationId = Guid.Empty;
                    break;
            }



            string name = string.Empty;
            // A new configuration needs a name from the prompt. If that name already exists in the
            // database, checked with Guid.Empty as the id, an alert is shown and the save stops.
            if (configurationId == Guid.Empty)
            {
                name = await UserDialogHelper.PromptConfigurationName();
                if (ConfigurationDbService.ConfigurationNameWithNameExists(Guid.Empty, name))
                {
                    UserDialogs.Alert(StringRes.ConfigurationNameExists, okText: StringRes.OK);
                    return;
                }
            }
            else
            {
                // Saving into the existing configuration keeps its current name.
                name = ConfigurationName;
            }
            // A null or empty name stops the save without any message.
            if (string.IsNullOrEmpty(name))
            {
                return;
            }

            // Hands the configuration name, the title text and the chosen id to the base save
            // routine.
            await SaveAndClose(name, PageTitle, configurationId);
        }

        /// <summary>
        /// Checks only the device name. On failure it sets the error fields for the view and
        /// returns false. On success it leaves DeviceNameIsValid and DeviceNameError unchanged.
        /// </summary>
        private bool Validate()
        {


            var deviceError = NameValidator.ValidateDeviceName(PageTitle);
            if (deviceError != null)
            {
                DeviceNameIsValid = false;
                DeviceNameError = deviceError;
                return false;
            }

            return true;
        }


        /// <summary>
        /// Turns on the base editor's DisableIncompatibleItems switch for device configurations.
        /// </summary>
        protected override bool DisableIncompatibleItems => true;
    }
}
