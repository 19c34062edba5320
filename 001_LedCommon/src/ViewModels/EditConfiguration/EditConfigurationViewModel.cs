/*
 * Edits a stored configuration on top of the shared base editor. It adds name validation, a
 * save-over or save-as-new choice, blocked deletion, and a header listing the devices that use the
 * configuration. Initialize runs the base setup first, then takes the title and id from the
 * parameter and loads the devices linked to that id. Save validates the title, asks how to save,
 * resolves a clash with an existing name by prompting for a new one, and hands the chosen id to
 * SaveAndClose. Deleting only closes the screen with a Delete result, and only after the user
 * confirms and no device uses the configuration.
 */
using Acr.UserDialogs;
using Led.Common.Helper;
using Led.Common.Interfaces;
using Led.Common.Messages;
using Led.Common.Model;
using Led.Common.Model.Manager;
using Led.Common.Model.Manager.DeviceSettings;
using Led.Common.Resources;
using Led.Common.ViewModels.EditConfiguration.ConfigurationRow;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Led.Common.ViewModels.EditConfiguration
{
    public class EditConfigurationViewModel : BaseEditConfigurationViewModel<EditConfigurationParameter>
    {
        private readonly IDeviceDbService _deviceDbService;

        public EditConfigurationViewModel(IMvxNavigationService navigationService, IConfigurationManager configurationManager,
            IUserDialogs userDialogs, IMvxMessenger messenger, IConfigurationDbService configurationDbService, IDeviceDbService deviceDbService) : base(navigationService, configurationManager, userDialogs, messenger, configurationDbService)
        {
            _deviceDbService = deviceDbService;
        }

        public string NoConnectedDevices => StringRes.NoDevices;

        private bool _configurationNameIsValid = true;
        public bool ConfigurationNameIsValid
        {
            get => _configurationNameIsValid;
            set => SetProperty(ref _configurationNameIsValid, value);
        }
        public string ConfigurationHint => StringRes.ConfigurationName;

        private string _configurationNameError;
        public string ConfigurationNameError
        {
            get => _configurationNameError;
            set => SetProperty(ref _configurationNameError, value);
        }

        private string _connectedDevicesNames;
        /// <summary>
        /// Header and ShowConnectedDevice are computed from this value and have no backing fields,
        /// so the setter raises their change notifications itself.
        /// </summary>
        public string ConnectedDevicesNames
        {
            get => _connectedDevicesNames;
            set
            {
                SetProperty(ref _connectedDevicesNames, value);
                RaisePropertyChanged(() => Header);
                RaisePropertyChanged(() => ShowConnectedDevice);
            }
        }
        /// <summary>
        /// Shows the joined device names, or the no-devices text when there are none.
        /// </summary>
        public string Header
        {
            get
            {
                if (!string.IsNullOrEmpty(ConnectedDevicesNames))
                {
                    return ConnectedDevicesNames;
                }
                return NoConnectedDevices;
            }
        }

        public bool ShowConnectedDevice => !string.IsNullOrEmpty(ConnectedDevicesNames);

        private IMvxAsyncCommand _devicesNamesClickCommand;
        /// <summary>
        /// The command body is empty, so tapping the header does nothing.
        /// </summary>
        public IMvxAsyncCommand HeaderClickCommand => _devicesNamesClickCommand ?? (_devicesNamesClickCommand = new MvxAsyncCommand(async () =>
                                                                                                            {
                                                                                                            }));

        private IMvxAsyncCommand _deleteConfigurationCommand;

        /// <summary>
        /// _devices is filled in Initialize, so this command relies on Initialize having run. The
        /// device count picks the singular or plural message and is formatted into it.
        /// </summary>
        public IMvxAsyncCommand DeleteConfigurationCommand => _deleteConfigurationCommand ?? (_deleteConfigurationCommand = new MvxAsyncCommand(async () =>
                                                                                                {
                                                                                                    if (_devices.Any())
                                                                                                    {
                                                                                                        UserDialogs.Alert(new AlertConfig { Message = string.Format(_devices.Count == 1 ? StringRes.ConfigurationIsUsedCannotDelete : StringRes.ConfigurationsIsUsedCannotDelete, _devices.Count), OkText = StringRes.OK });
                                                                                                    }
                                                                                                    else
                                                                                                    {

                                                                                                        UserDialogs.Confirm(new ConfirmConfig
                                                                                                        {
                                                                                                            Message = StringRes.DeleteConfirmation,
                                                                                                            OkText = StringRes.Yes,
                                                                                                            CancelText = StringRes.No,
                                                                                                            OnAction = result =>
                                                                                                            {
                                                                                                                // Only a Yes answer closes the screen. The
                                                                                                                // configuration is not removed here; the caller
                                                                                                                // receives the Delete action and acts on it.
                                                                                                                if (result)
                                                                                                                {
                                                                                                                    NavigationService.Close(this, new EditConfigurationResult(EditConfigurationResult.CrudAction.Delete));
                                                                                                                }
                                                                                                            }
                                                                                                        });
                                                                                                    }
                                                                                                }));

        private List<DeviceModel> _devices;
        public override async Task Initialize()
        {
            await base.Initialize();

            PageTitle = _parameter?.DeviceConfiguration?.ConfigurationName;
            // Falls back to Guid.Empty when the parameter or its configuration is missing. An
            // empty id also marks the configuration as not yet saved.
            Guid configurationId = _parameter?.DeviceConfiguration?.ConfigurationId ?? Guid.Empty;
            _devices = _deviceDbService.GetDevicesForConfiguration(configurationId);
            // For example, devices named "A" and "B" give "A,B".
            ConnectedDevicesNames = string.Join(",", _devices.Select(x => x.Name));
            _existingConfigurationSelected = configurationId != Guid.Empty;
        }

        private bool _existingConfigurationSelected;
        protected override async Task Save()
        {
            if (!Validate())
            {
                return;
            }

            var configurationSaveOption = await CheckIfSaveChangedConfigurationSelected(_existingConfigurationSelected);

            var configurationId = Guid.Empty;
            // Cancel aborts the save, an existing save keeps ConfigurationId, and saving as new
            // uses Guid.Empty. Any other choice also leaves Guid.Empty.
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

            string name = PageTitle;

            // Only when saving with an empty id and the title already exists is the user asked for
            // another name. A second clash shows an alert and stops.
            if (configurationId == Guid.Empty && ConfigurationDbService.ConfigurationNameWithNameExists(Guid.Empty, name))
            {
                name = await UserDialogHelper.PromptConfigurationName();
                if (ConfigurationDbService.ConfigurationNameWithNameExists(Guid.Empty, name))
                {
                    UserDialogs.Alert(StringRes.ConfigurationNameExists, okText: StringRes.OK);
                    return;
                }
            }

            // Catches an empty prompt reply as well as an empty title.
            if (string.IsNullOrEmpty(name))
            {
                return;
            }

            await SaveAndClose(name, null, configurationId);
        }

        /// <summary>
        /// Checks the title's format first and its uniqueness second, passing the current
        /// ConfigurationId to the uniqueness check. Each failure sets the error text and the
        /// invalid flag that the view binds to.
        /// </summary>
        private bool Validate()
        {

            var configurationError = NameValidator.ValidateConfigurationName(PageTitle);
            if (configurationError != null)
            {
                this.ConfigurationNameError = configurationError;
                ConfigurationNameIsValid = false;
                return false;
            }

            if (ConfigurationDbService.ConfigurationNameWithNameExists(ConfigurationId, PageTitle))
            {
                this.ConfigurationNameError = StringRes.FieldUnique;
                ConfigurationNameIsValid = false;
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Carries the configuration to the base list screen, plus the edit flag passed to the
    /// constructor and optional guided-setup and friendly-name values.
    /// </summary>
    public class EditConfigurationParameter : BaseConfigurationRowListParam
    {
        public EditConfigurationParameter(DeviceConfigurationModel configuration, bool isEditMode) : base(configuration)
        {
            IsEditMode = isEditMode;
        }

        public bool IsEditMode { get; set; }

        public bool IsFromGuidedSetup { get; set; }

        public string FriendlyName { get; set; }
    }

    /// <summary>
    /// Returned when the screen closes. Action tells the caller what to do next, and the delete
    /// command sets it to Delete. Configuration and DeviceFriendlyName are not set by the
    /// constructor.
    /// </summary>
    public class EditConfigurationResult
    {
        public enum CrudAction
        {
            CreateOrUpdate,
            Delete,
            SkipAtFirst,
            Skip,
            AdjustToDevice,
            AdjustFromDevice,
            SaveExistingToNew,
            None
        }

        public EditConfigurationResult(CrudAction action)
        {
            Action = action;
        }

        public DeviceConfigurationModel Configuration { get; set; }

        public CrudAction Action { get; set; }

        public string DeviceFriendlyName { get; set; }
    }
}
