/*
 * Runs a step-by-step guide over a Basic configuration template and closes with an
 * EditConfigurationResult. When the view is created it opens a choice page for the template's
 * first field and subscribes to messages from pages. Each ConfigurationMessage opens the next
 * page, which holds either the sub-fields of a chosen button value or the next top-level field.
 * After the last field the completion screen opens. _pages mirrors the open pages, so skips and
 * back presses can tell whether the user is still on the first step, and the subscriptions are
 * removed before each close the guide starts itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using AutoMapper;
using Led.Common.Enums;
using Led.Common.Interfaces;
using Led.Common.Messages;
using Led.Common.Model;
using Led.Common.Model.Ble;
using Led.Common.Model.Manager.DeviceSettings;
using Led.Common.Resources;
using Led.Common.Service;
using Led.Common.ViewModels.EditConfiguration;
using Led.Common.ViewModels.FirmwareUpdate;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using Newtonsoft.Json;

namespace Led.Common.ViewModels.Guide
{
    public class ConfigurationGuideViewModel : BaseViewModel<ConfigurationGuideParameter, EditConfigurationResult>
    {
        private readonly IMvxMessenger _messenger;
        private readonly IConfigurationManager _configurationManager;
        private readonly IUserDialogs _userDialogs;

        /// <summary>
        /// Held for the life of the guide so UnsubscribeMessages can remove them; MvvmCross drops a
        /// subscription once its token is collected.
        /// </summary>
        private MvxSubscriptionToken _subscriptionToken;
        private MvxSubscriptionToken _skipConfigurationToken;
        private MvxSubscriptionToken _backFromPageToken;

        private IMvxCommand _skipCommand;
        private ConfigurationTemplateModel _configuration;
        private ConfigurationGuideParameter _parameter;

        private DeviceConfigurationModel _deviceConfiguration;

        /// <summary>
        /// One entry per guide page opened, in order; the last entry takes back presses, and a
        /// count of one means the first step.
        /// </summary>
        private List<IConfigurationGuidePageViewModel> _pages = new List<IConfigurationGuidePageViewModel>();

        public ConfigurationGuideViewModel(IMvxNavigationService navigationService,
            IMvxMessenger messenger,
            IConfigurationManager configurationManager,
            IUserDialogs userDialogs) : base(navigationService)
        {
            _messenger = messenger;
            _configurationManager = configurationManager;
            _userDialogs = userDialogs;
        }

        public override Task Initialize()
        {
            // Builds the Basic template with no prior fields; the default device configuration is
            // replaced on each step by one derived from the template.
            _configuration =
                _configurationManager.CreateTemplateAccordingToFields(ConfigurationType.Basic, null);
            _deviceConfiguration = _configurationManager.GetDefaultDeviceConfiguration();

            return base.Initialize();
        }

        private void SubscribeToEvents()
        {
            _subscriptionToken = _messenger.Subscribe<ConfigurationMessage>(NavigatedNext);
            _skipConfigurationToken = _messenger.Subscribe<SkipConfigurationMessage>(Skipped);
            _backFromPageToken = _messenger.Subscribe<BackFromPageMessage>(BackButtonClickedOnPage);
        }


        public override void Prepare(ConfigurationGuideParameter parameter)
        {
            _parameter = parameter;
        }

        protected override void SaveStateToBundle(IMvxBundle bundle)
        {
            base.SaveStateToBundle(bundle);
            bundle.Data["_parameter"] = JsonConvert.SerializeObject(_parameter);
        }

        protected override void ReloadFromBundle(IMvxBundle state)
        {
            base.ReloadFromBundle(state);
            _parameter = JsonConvert.DeserializeObject<ConfigurationGuideParameter>(state.Data["_parameter"]);
        }

        public override void ViewCreated()
        {
            base.ViewCreated();

            // The first page is always an initial choice page for field 0 with section 0; later
            // sections count up from here.
            var firstField = new ConfigurationGuidePageChoiceViewModel(NavigationService, _messenger);
            firstField.IsInitial = true;
            _pages.Add(firstField);

            // Needs at least one template field; an empty template throws here.
            NavigationService.Navigate(firstField, 
                new ConfigurationGuidePageParam(_deviceConfiguration, 
                    new List<ConfigurationFieldModel>{_configuration.Fields[0]}, 
                    _configuration.Fields[0].Name, _configuration.Fields[0].ImageUrl, 0, _parameter.Firmware));
            SubscribeToEvents();
        }

        /// <summary>
        /// Skipping builds the configuration from the template as it stands and reports SkipAtFirst
        /// if only the first page was opened, Skip otherwise.
        /// </summary>
        public IMvxCommand SkipCommand => _skipCommand 
            ?? (_skipCommand = new MvxAsyncCommand(async () =>
            { 
                UnsubscribeMessages();
                _deviceConfiguration = _configurationManager
                    .GetConfigurationByTemplate(_configuration);

                if (_pages.Count == 1)
                {
                    await NavigationService.Close(this,
                        new EditConfigurationResult(EditConfigurationResult.CrudAction.SkipAtFirst)
                            { Configuration = _deviceConfiguration }
                    );
                }
                else
                {
                    await NavigationService.Close(this,
                        new EditConfigurationResult(EditConfigurationResult.CrudAction.Skip)
                        { Configuration = _deviceConfiguration }
                    );
                }
                
            })
        );

        private void Skipped(SkipConfigurationMessage obj)
        {
            // Pages publish the skip message, and routing it through SkipCommand keeps a single
            // skip path.
            SkipCommand.Execute();
        }

        /// <summary>
        /// Picks the next step from the message. Example: a Buttons field whose selected value has
        /// two visible sub-fields opens a list page for them under the value's title, and the
        /// section stays the same, so the guide later resumes at the next top-level field. A value
        /// without sub-fields moves section 0 to 1 and opens field 1. Once the section passes the
        /// last field, the completion screen opens.
        /// </summary>
        private async void NavigatedNext(ConfigurationMessage message)
        {
            var fieldsSection = message.Section;
            var fieldsInStep = message.Configuration;
            // Rebuilt on every step so the configuration reflects the template's current field
            // values.
            _deviceConfiguration = _configurationManager.GetConfigurationByTemplate(_configuration);

            var fieldsForNewStep = (List<ConfigurationFieldModel>)null;
            var title = "";
            var imageUrl = "";

            if (fieldsInStep.Count == 1 && fieldsInStep[0].Type == TemplateFieldType.Buttons)
            {
                // First throws if no possible value matches the field's current display value.
                var selectedValue = fieldsInStep[0].PossibleValues.First(x => x.DisplayValue == fieldsInStep[0].DisplayValue);
                if (selectedValue.Fields != null && selectedValue.Fields.Any())
                {
                    // Sub-fields with Hidden set to true are left out; a null Hidden counts as
                    // visible.
                    fieldsForNewStep = selectedValue.Fields.Where(x => x.Hidden == null || x.Hidden.Value == false).ToList();
                    title = selectedValue.Title;
                }
            }

            if (fieldsForNewStep == null || !fieldsForNewStep.Any())
            {
                // Sub-fields do not advance the section; only a step without them moves on.
                fieldsSection++;
                if (_configuration.Fields.Count > fieldsSection)
                {
                    fieldsForNewStep = new List<ConfigurationFieldModel> {_configuration.Fields[fieldsSection]};
                    // The header is preferred, with the name as fallback.
                    title = _configuration.Fields[fieldsSection].Header ?? _configuration.Fields[fieldsSection].Name;
                }
            }

            if (fieldsForNewStep != null && fieldsForNewStep.Any())
            {
                // The page image comes from the first field of the step.
                imageUrl = fieldsForNewStep[0].ImageUrl;
                var page = await Navigate(
                    new ConfigurationGuidePageParam(_deviceConfiguration, fieldsForNewStep, title, imageUrl, fieldsSection, _parameter.Firmware));
                _pages.Add(page);
            }
            else
            {
                var result = await NavigationService.Navigate<CompleteConfigurationGuideViewModel, ConfigurationGuideParameter, CompleteConfigurationGuideResult>(_parameter);
     
                // A null result means the completion screen closed without one, and the guide
                // stays open.
                if (result != null)
                {
                    UnsubscribeMessages();
                    _deviceConfiguration.ConfigurationName = result.ConfigurationName;
                    // A new id is assigned before looking for stored configurations with the same
                    // settings.
                    _deviceConfiguration.ConfigurationId = Guid.NewGuid();
                    var sameConfiguration = _configurationManager.GetSameConfigurationsFor(_deviceConfiguration, _deviceConfiguration.ConfigurationId);
                    if (sameConfiguration != null)
                    {
                        // On a match the user must confirm; cancelling closes with CrudAction.None
                        // and no configuration in the result.
                        if (!await _userDialogs.ConfirmAsync(new ConfirmConfig()
                        {
                            CancelText = StringRes.Cancel,
                            OkText = StringRes.Yes,
                            Message = string.Format(StringRes.TheseSettingsMatchesConfiguration, sameConfiguration.ConfigurationName) + "\n " + StringRes.WantCreateNew
                        })) 
                        {
                            await NavigationService.Close(this, new EditConfigurationResult(EditConfigurationResult.CrudAction.None));
                            return;
                        }
                    }

                    // Returns the new configuration and the entered device name so the caller can
                    // create or update it.
                    await NavigationService.Close(this, new EditConfigurationResult(EditConfigurationResult.CrudAction.CreateOrUpdate) {Configuration = _deviceConfiguration, DeviceFriendlyName = result.DeviceName});
                }
            }
            
        }

        private void UnsubscribeMessages()
        {
            _messenger.Unsubscribe<ConfigurationMessage>(_subscriptionToken);
            _messenger.Unsubscribe<SkipConfigurationMessage>(_skipConfigurationToken);
            _messenger.Unsubscribe<BackFromPageMessage>(_backFromPageToken);
        }

        private async Task<IConfigurationGuidePageViewModel> Navigate(
            ConfigurationGuidePageParam fieldsForNewStep)
        {
            IConfigurationGuidePageViewModel page;
            // A single Buttons field gets a choice page and anything else a list page; the page is
            // created here so it can be tracked in _pages.
            if (fieldsForNewStep.Fields.Count == 1 && fieldsForNewStep.Fields[0].Type == TemplateFieldType.Buttons)
            {
                page = new ConfigurationGuidePageChoiceViewModel(NavigationService, _messenger);
            }
            else
            {
                page = new ConfigurationGuidePageListViewModel(NavigationService, _configurationManager, _userDialogs, _messenger);
            }

            await NavigationService.Navigate(page, fieldsForNewStep);
            return page;
        }

        private async void BackButtonClickedOnPage(BackFromPageMessage message)
        {
            // With only the first page left the guide closes itself; either way the last entry is
            // dropped, so after that close _pages is empty.
            if (_pages.Count == 1)
            {
                UnsubscribeMessages();
                await NavigationService.Close(this);
            }

            var lastPage = _pages.Last();
            _pages.Remove(lastPage);
        }

        public override async Task<bool> OnBackPressed()
        {
            // Hands the press to the newest page; the list page reports it back with
            // BackFromPageMessage, which trims _pages.
            var lastPage = _pages.Last();
            await lastPage.OnBackPressed();
            return true;
        }
    }

    /// <summary>
    /// The whole parameter goes to the completion screen, and Firmware is also copied into every
    /// page's parameter.
    /// </summary>
    public class ConfigurationGuideParameter
    {
        public bool ShowDeviceName { get; set; }
        public FirmwareVersion Firmware { get; set; }
    }
}
