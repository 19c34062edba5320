/*
 * Shows one guide step as an editable list of configuration fields, which Initialize fills from a
 * ConfigurationGuidePageParam. Moving forward or skipping does not navigate from here. The page
 * publishes a ConfigurationMessage with its fields and section, or a SkipConfigurationMessage, and
 * the subscribed guide view model picks the next step. The parameter is saved to the bundle as
 * JSON and restored from it. A back press is reported with BackFromPageMessage only if the view
 * was on screen when it happened.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Led.Common.Interfaces;
using Led.Common.Messages;
using Led.Common.Model;
using Led.Common.Model.Ble;
using Led.Common.Model.Manager.DeviceSettings;
using Led.Common.Resources;
using Led.Common.ViewModels.EditConfiguration;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using Newtonsoft.Json;

namespace Led.Common.ViewModels.Guide
{
    public class ConfigurationGuidePageListViewModel : BaseConfigurationRowListViewModel<ConfigurationGuidePageParam, ConfigurationGuidePageParam>, IConfigurationGuidePageViewModel
    {
        private IMvxCommand _nextCommand;
        private IMvxCommand _skipCommand;
        /// <summary>
        /// True between ViewAppeared and ViewDisappeared; OnBackPressed reads it to decide whether
        /// to report the back press.
        /// </summary>
        private bool _isScreenActive;

        protected override bool IsChild => true;

        /// <summary>
        /// Hides the base header for a single-field step; two or more fields show it.
        /// </summary>
        public new bool ShowHeader => Items.Count > 1;

        public ConfigurationGuidePageListViewModel(IMvxNavigationService navigationService, 
            IConfigurationManager configurationManager, 
            IUserDialogs userDialogs, 
            IMvxMessenger messenger) 
            :base(navigationService, configurationManager, userDialogs, messenger)
        {

        }

        public override Task Initialize()
        {
            Fields = _parameter.Fields;
            PageTitle = _parameter.Title;
            Section = _parameter.Section;
            FirmwareVersion = _parameter.Firmware;
            return base.Initialize();
        }

        public override void ViewAppeared()
        {
            base.ViewAppeared();
            _isScreenActive = true;
        }

        public override void ViewDisappeared()
        {
            base.ViewDisappeared();
            _isScreenActive = false;
        }

        /// <summary>
        /// The base's handling of incompatible items is turned on only when the parameter carried a
        /// firmware version.
        /// </summary>
        protected override bool DisableIncompatibleItems => FirmwareVersion != null;

        public string NextString => StringRes.Next;

        /// <summary>
        /// Next can run only while SaveEnabled is true; RaiseSaveEnabledChanged refreshes that
        /// state.
        /// </summary>
        public IMvxCommand NextCommand => _nextCommand 
            ?? (_nextCommand = new MvxCommand(
                () => Messenger.Publish(new ConfigurationMessage(this, Fields, Section)), 
                () => SaveEnabled));

        public IMvxCommand SkipCommand => _skipCommand 
            ?? (_skipCommand = new MvxCommand(() => Messenger.Publish(new SkipConfigurationMessage(this))));

        public int Section { get; private set; }

        protected override void SaveStateToBundle(IMvxBundle bundle)
        {
            base.SaveStateToBundle(bundle);
            bundle.Data["_parameter"] = JsonConvert.SerializeObject(_parameter);
        }

        protected override void ReloadFromBundle(IMvxBundle state)
        {
            base.ReloadFromBundle(state);
            _parameter = JsonConvert.DeserializeObject<ConfigurationGuidePageParam>(state.Data["_parameter"]);
        }

        /// <summary>
        /// Refreshes Next before the base runs, so the button follows every SaveEnabled change.
        /// </summary>
        protected override Task RaiseSaveEnabledChanged()
        {
            NextCommand.RaiseCanExecuteChanged();
            return base.RaiseSaveEnabledChanged();
        }

        public override async Task<bool> OnBackPressed()
        {
            // The flag is taken before awaiting the base, so the message depends on the state at
            // the moment of the press, not on anything that changes while the base runs.
            var isScreenActive = _isScreenActive;
            await base.OnBackPressed();
            if (isScreenActive)
            {
                Messenger.Publish(new BackFromPageMessage(this));
            }
            // Always true, so the press counts as handled here.
            return true;
        }
    }

    /// <summary>
    /// Data for one guide step: the fields shown, the title, Section as the index of the top-level
    /// template field the step belongs to, an image URL, and the firmware used for compatibility.
    /// </summary>
    public class ConfigurationGuidePageParam : BaseConfigurationRowListParam
    {
        public ConfigurationGuidePageParam(
            DeviceConfigurationModel deviceConfiguration,
            List<ConfigurationFieldModel> fields, 
            string title, 
            string imageUrl,
            int section,
            FirmwareVersion firmware)
            :base(deviceConfiguration)
        {
            Fields = fields;
            Title = title;
            Section = section;
            ImageUrl = imageUrl;
            Firmware = firmware;
        }

        public List<ConfigurationFieldModel> Fields { get; set; }
        public string Title { get; set; }
        public int Section { get; set; }
        public string ImageUrl { get; set; }
        public FirmwareVersion Firmware { get; set; }
    }
}
