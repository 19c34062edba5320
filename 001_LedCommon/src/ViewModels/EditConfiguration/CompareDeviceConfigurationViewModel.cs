/*
 * Compares a device's local configuration with a remote one and lets the user settle the
 * difference. Initialize lets the base build the edit rows, then marks each row that differs from
 * the remote configuration with the remote value. Save, which can also be reached directly through
 * AdjustCommand, asks the user to choose an action. It closes the screen with the local
 * configuration (AdjustToDevice) or with the remote configuration under the local id and name
 * (AdjustFromDevice). Its third action gives the remote configuration a new id and a prompted name
 * (SaveExistingToNew). NavigateToAdvanced opens the read-only advanced comparison with the same
 * pair of configurations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Led.Common.Helper;
using Led.Common.Interfaces;
using Led.Common.Model;
using Led.Common.Model.Manager.DeviceSettings;
using Led.Common.Resources;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;

namespace Led.Common.ViewModels.EditConfiguration
{
    public class CompareDeviceConfigurationViewModel : BaseEditConfigurationViewModel<CompareEditConfigurationParameter>
    {
        public CompareDeviceConfigurationViewModel(IMvxNavigationService navigationService, IConfigurationManager configurationManager, IUserDialogs userDialogs,
            IMvxMessenger messenger, IConfigurationDbService configurationDbService) : base(navigationService, configurationManager, userDialogs, messenger, configurationDbService)
        {
        }

        /// <summary>
        /// Name of the local configuration, copied onto the remote one by AdjustFromDevice.
        /// </summary>
        public string ConfigurationName { get; set; }

        /// <summary>
        /// Taken from the parameter in Initialize. Save changes its id and name before returning it
        /// as the result.
        /// </summary>
        private DeviceConfigurationModel _remoteConfiguration;

        private IMvxCommand _adjustCommand;

        /// <summary>
        /// Calls Save directly, without the view/edit toggle that SaveOrEditCommand goes through.
        /// </summary>
        public IMvxCommand AdjustCommand => _adjustCommand ?? (_adjustCommand =
                                                new MvxAsyncCommand(async () =>
                                                {
                                                    await Save();
                                                }
                                                ));


        public override async Task Initialize()
        {
            await base.Initialize();
            // The friendly name is both the page title and the DeviceFriendlyName returned in
            // every result.
            PageTitle = _parameter.FriendlyName;
            ConfigurationName = _parameter.DeviceConfiguration.ConfigurationName;
            _remoteConfiguration = _parameter.RemoteConfiguration;
            // Differences are computed against the parameter's own configuration, not against the
            // edited DeviceConfiguration.
            var configurationDifferences = ConfigurationManager.GetConfigurationDifferences(_parameter.DeviceConfiguration, _remoteConfiguration);
            foreach (var setting in Items.SelectMany(x => x.Rows))
            {
                var firstOrDefault = configurationDifferences.FirstOrDefault(x => x.Id == setting.Id);
                if (firstOrDefault != null)
                {
                    setting.SetMismatchValue(firstOrDefault.DisplayValue);
                }
            }
        }

        /// <summary>
        /// Overrides the base Save and never calls SaveAndClose, so the duplicate check and the
        /// rebuild from the template do not run here.
        /// </summary>
        protected override async Task Save()
        {
            //open dialog where user can choose whether change on device, change locally, save new
            var choiceTypeCompletionSource = new TaskCompletionSource<CompareDeviceConfigurationViewModel.ChoiceType>();

            UserDialogs.ActionSheet(new ActionSheetConfig
            {
                Options = new List<ActionSheetOption>
                {
                    new ActionSheetOption(StringRes.AdjustByAssignedConfiguration, () => { choiceTypeCompletionSource.SetResult(ChoiceType.AdjustToDevice); }),
                    new ActionSheetOption(StringRes.AdjustAssigned, () => { choiceTypeCompletionSource.SetResult(ChoiceType.AdjustFromDevice); }),
                    new ActionSheetOption(StringRes.SaveDeviceSettingsToNewConfiguration, () => { choiceTypeCompletionSource.SetResult(ChoiceType.SaveToNew); }),
                },
                Cancel = new ActionSheetOption(StringRes.Cancel, () => { choiceTypeCompletionSource.SetResult(ChoiceType.Cancel); }),
                UseBottomSheet = true,
            });
            var answer = await choiceTypeCompletionSource.Task;
            // Cancel has no case, so choosing it leaves the screen open without any change.
            switch (answer)
            {
                case ChoiceType.AdjustToDevice:
                    // Returns the configuration from the parameter as it was, not the rows as
                    // edited on screen.
                    await NavigationService.Close(this, new EditConfigurationResult(EditConfigurationResult.CrudAction.AdjustToDevice)
                    {
                        Configuration = _parameter.DeviceConfiguration,
                        DeviceFriendlyName = PageTitle
                    });
                    break;
                case ChoiceType.AdjustFromDevice:
                    // Giving the remote settings the local id and name makes the result take the
                    // place of the assigned configuration.
                    _remoteConfiguration.ConfigurationId = ConfigurationId;
                    _remoteConfiguration.ConfigurationName = ConfigurationName;
                    await NavigationService.Close(this, new EditConfigurationResult(EditConfigurationResult.CrudAction.AdjustFromDevice)
                    {
                        Configuration = _remoteConfiguration,
                        DeviceFriendlyName = PageTitle
                    });
                    break;
                case ChoiceType.SaveToNew:
                    // An empty or cancelled prompt returns without closing, so the user stays on
                    // the comparison.
                    var newConfigurationName = await UserDialogHelper.PromptConfigurationName();
                    if (string.IsNullOrEmpty(newConfigurationName))
                    {
                        return;
                    }
                    // A fresh Guid keeps the new configuration separate from the assigned one.
                    _remoteConfiguration.ConfigurationId = Guid.NewGuid();
                    _remoteConfiguration.ConfigurationName = newConfigurationName;
                    await NavigationService.Close(this, new EditConfigurationResult(EditConfigurationResult.CrudAction.SaveExistingToNew)
                    {
                        Configuration = _remoteConfiguration,
                        DeviceFriendlyName = PageTitle
                    });
                    break;
            }
        }

        /// <summary>
        /// The template comes from the first possible value of the last field. Fields must be
        /// non-empty and that field must have at least one value, or Last or First throws.
        /// </summary>
        protected override async Task NavigateToAdvanced()
        {
            await
                NavigationService.Navigate<CompareAdvancedConfigurationViewModel, CompareAdvancedConfigurationParam,
                    EditAdvancedConfigurationResult>(new CompareAdvancedConfigurationParam(DeviceConfiguration, _remoteConfiguration,
                    Fields.Last().PossibleValues.First()));
        }

        /// <summary>
        /// Private and separate from the base class's protected ChoiceType, which has different
        /// members.
        /// </summary>
        private enum ChoiceType
        {
            AdjustToDevice,
            AdjustFromDevice,
            SaveToNew,
            Cancel
        }

    }
}
