/*
 * Base view model for screens that show a device configuration as header sections of rows and
 * close with an EditConfigurationResult. Initialize builds a template either from the passed
 * configuration or from a default one. It then adds one header per template field and fills each
 * header with rows. SaveOrEditCommand moves the screen between view and edit mode; subclasses
 * implement Save and can finish through SaveAndClose. The template (Configuration),
 * DeviceConfiguration, ConfigurationId, IsEditMode and AnySettingChanged are shared by these
 * steps. The parameter and mode flags are written to the bundle as JSON and read back from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using AutoMapper;
using Led.Common.Enums;
using Led.Common.Helper;
using Led.Common.Interfaces;
using Led.Common.Model;
using Led.Common.Model.Manager.DeviceSettings;
using Led.Common.Resources;
using Led.Common.Service;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using Newtonsoft.Json;

namespace Led.Common.ViewModels.EditConfiguration
{

        public abstract class BaseEditConfigurationViewModel<T> : BaseConfigurationRowListViewModel<T, EditConfigurationResult>
        where T : EditConfigurationParameter
    {
        public BaseEditConfigurationViewModel(IMvxNavigationService navigationService, IConfigurationManager configurationManager,
            IUserDialogs userDialogs,
            IMvxMessenger messenger, IConfigurationDbService configurationDbService) : base(navigationService, configurationManager, userDialogs, messenger)
        {
            ConfigurationDbService = configurationDbService;
        }

        /// <summary>
        /// Used only by subclasses; the base class never calls it.
        /// </summary>
        protected readonly IConfigurationDbService ConfigurationDbService;
        /// <summary>
        /// Template whose Fields are edited on screen; SaveAndClose turns it back into a
        /// DeviceConfiguration.
        /// </summary>
        protected ConfigurationTemplateModel Configuration;
        private MvxAsyncCommand _saveOrEditCommand;

        public bool IsCreateNewConfiguration { get; set; }
        /// <summary>
        /// Captured once in Initialize from DeviceConfiguration, so it keeps the id of the
        /// configuration being edited.
        /// </summary>
        protected Guid ConfigurationId;

        /// <summary>
        /// Created lazily on first access, so the same command instance is returned every time.
        /// </summary>
        public IMvxCommand SaveOrEditCommand => _saveOrEditCommand ?? (_saveOrEditCommand = new MvxAsyncCommand(SaveOrEdit));

        /// <summary>
        /// The first run only switches into edit mode; a run while already in edit mode calls the
        /// subclass's Save.
        /// </summary>
        private async Task SaveOrEdit()
        {
            if (IsEditMode)
            {
                await Save();
            }
            else
            {
                IsEditMode = true;
            }
        }

        protected abstract Task Save();

        /// <summary>
        /// The duplicate check runs only for a new configuration (empty id) or after a setting
        /// changed. If the user cancels the confirm dialog, the method returns and the screen stays
        /// in edit mode.
        /// </summary>
        protected async Task SaveAndClose(string configurationName, string deviceFriendlyName, Guid configurationId)
        {
            if (configurationId == Guid.Empty || AnySettingChanged)
            {
                var currentConfiguration = ConfigurationManager.GetSameConfigurationsFor(Configuration, configurationId);
                if (currentConfiguration != null)
                {
                    var confirmResult = await UserDialogs.ConfirmAsync(new ConfirmConfig
                    {
                        Message = string.Format(StringRes.TheseSettingsMatchesConfiguration, currentConfiguration.ConfigurationName) + "\n " + StringRes.WantCreateNew,
                        CancelText = StringRes.Cancel,
                        OkText = StringRes.Yes
                    });
                    if (!confirmResult) return;
                }
            }
            IsEditMode = false;
            // Rebuilds the device configuration from the edited template, so any value entered in
            // the rows ends up in the result.
            DeviceConfiguration = ConfigurationManager.GetConfigurationByTemplate(Configuration);
            DeviceConfiguration.ConfigurationName = configurationName;
            // An empty id means a new configuration and gets a fresh Guid; any other id is kept,
            // so the result updates that configuration.
            DeviceConfiguration.ConfigurationId = configurationId == Guid.Empty ? Guid.NewGuid() : configurationId;
            var result = new EditConfigurationResult(EditConfigurationResult.CrudAction.CreateOrUpdate)
            {
                Configuration = DeviceConfiguration,
                DeviceFriendlyName = deviceFriendlyName
            };
            await NavigationService.Close(this, result);
        }

        public override async Task Initialize()
        {
            // A null parameter, or one without a DeviceConfiguration, starts a new configuration
            // in edit mode from the manager's defaults.
            if (_parameter?.DeviceConfiguration == null)
            {//entering configuration with new
                IsEditMode = true;
                IsCreateNewConfiguration = true;
                DeviceConfiguration = ConfigurationManager.GetDefaultDeviceConfiguration();
                Configuration = ConfigurationManager.CreateTemplateAccordingToFields(ConfigurationType.Advanced, null);
            }
            else
            {
                Configuration = ConfigurationManager.CreateTemplateAccordingToFields(ConfigurationType.Advanced, _parameter.DeviceConfiguration);
                IsEditMode = _parameter.IsEditMode;
                // Starting with AnySettingChanged true makes OnBackPressed ask before leaving and
                // makes SaveAndClose run its duplicate check.
                AnySettingChanged = _parameter.IsFromGuidedSetup;//from guided setupcannot cancel!
                // The screen works on the result of Clone, not on the instance the caller passed.
                DeviceConfiguration = _parameter.DeviceConfiguration.Clone();
            }
            ConfigurationId = DeviceConfiguration.ConfigurationId;
            var sectionIndex = 0;
            Fields = Configuration.Fields;
            // Clearing is needed because OnBackPressed calls Initialize again to discard edits;
            // without it the sections would be duplicated.
            Items.Clear();

            // Headers default to IsFirstItem true, so each header after the first has to be set to
            // false explicitly.
            var firstItem = true;
            foreach (var templateField in Configuration.Fields)
            {
                var header = new ConfigurationHeaderViewModel(templateField.Header, sectionIndex++)
                {
                    IsFirstItem = firstItem
                };
                firstItem = false;
                Items.Add(header);
                if (templateField.Type != TemplateFieldType.NextScreen)
                {

                    // GetChildrenFields receives all rows built so far, that is, the rows of
                    // earlier sections, because this header's Rows is still empty at this point.
                    header.Rows.AddRange(Items.SelectMany(x => x.Rows).ToList().GetChildrenFields(templateField, IsEditMode, true));
                    SetFirmwareEnabled(header);
                }
                else
                {
                    // A NextScreen field becomes a single row under a header with its name hidden,
                    // instead of a list of child rows.
                    header.NameVisible = false;
                    var row = Mapper.Map<ConfigurationRowItemViewModel>(templateField);
                    row.IsInEditMode = IsEditMode;
                    header.Rows.Add(row);
                }
            }
        }

        /// <summary>
        /// Returning true keeps the screen open; calling base.OnBackPressed decides whether it
        /// leaves.
        /// </summary>
        public override async Task<bool> OnBackPressed()
        {
            if (AnySettingChanged)
            {
                var confirmResult = await UserDialogs.ConfirmAsync(new ConfirmConfig
                {
                    Message = StringRes.UnsavedDataLost,
                    OkText = StringRes.Yes,
                    CancelText = StringRes.No
                });
                if (confirmResult)
                {
                    // A null parameter counts as opened in edit mode, so confirming leaves the
                    // screen. A screen opened in view mode is rebuilt instead, which discards the
                    // edits.
                    if (_parameter?.IsEditMode ?? true)
                    {
                        return await base.OnBackPressed();
                    }
                    // Initialize reloads from _parameter and sets AnySettingChanged from
                    // IsFromGuidedSetup, so both flags are reset afterwards.
                    await Initialize();
                    IsEditMode = false;
                    AnySettingChanged = false;

                }
                return true;
            }
            else
            {//comes from edit mode
                // When nothing changed, leaving an edit mode that was entered from view mode only
                // switches back to view mode.
                if (IsEditMode && !(_parameter?.IsEditMode ?? true))
                {
                    IsEditMode = false;
                    return true;
                }
                return await base.OnBackPressed();
            }
        }

        protected override void SaveStateToBundle(IMvxBundle bundle)
        {
            base.SaveStateToBundle(bundle);
            // The keys written here must match the keys read in ReloadFromBundle.
            bundle.Data["_parameter"] = JsonConvert.SerializeObject(_parameter);
            bundle.Data["IsEditMode"] = JsonConvert.SerializeObject(IsEditMode);
            bundle.Data["IsCreateNewConfiguration"] = JsonConvert.SerializeObject(IsCreateNewConfiguration);
        }

        protected override void ReloadFromBundle(IMvxBundle state)
        {
            base.ReloadFromBundle(state);
            _parameter = JsonConvert.DeserializeObject<T>(state.Data["_parameter"]);
            IsEditMode = JsonConvert.DeserializeObject<bool>(state.Data["IsEditMode"]);
            IsCreateNewConfiguration = JsonConvert.DeserializeObject<bool>(state.Data["IsCreateNewConfiguration"]);
        }

        /// <summary>
        /// Without changes, or with no existing configuration selected, this returns
        /// SaveToExistingConfiguration and shows no dialog.
        /// </summary>
        protected async Task<ChoiceType> CheckIfSaveChangedConfigurationSelected(bool existingConfigurationSelected)
        {
            if (AnySettingChanged & existingConfigurationSelected)
            {
                // ActionSheet reports the choice through callbacks; the TaskCompletionSource turns
                // that into a result that can be awaited.
                var choiceTypeCompletionSource = new TaskCompletionSource<ChoiceType>();

                UserDialogs.ActionSheet(new ActionSheetConfig
                {
                    Options = new List<ActionSheetOption>
                    {
                        new ActionSheetOption(StringRes.SaveChangesToExisting, () => { choiceTypeCompletionSource.SetResult(ChoiceType.SaveToExistingConfiguration); }),
                        new ActionSheetOption(StringRes.SaveChangesAsNew,() => {choiceTypeCompletionSource.SetResult(ChoiceType.SaveAsNew);}),
                    },
                    Cancel = new ActionSheetOption(StringRes.Cancel, () => { choiceTypeCompletionSource.SetResult(ChoiceType.Cancel); }),
                    UseBottomSheet = true,
                });
                return await choiceTypeCompletionSource.Task;
            }
            return ChoiceType.SaveToExistingConfiguration;
        }

        protected enum ChoiceType
        {
            SaveToExistingConfiguration,
            SaveAsNew,
            Cancel
        }
    }
}
