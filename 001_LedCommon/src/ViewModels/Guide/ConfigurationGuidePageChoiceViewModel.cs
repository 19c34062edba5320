/*
 * Shows one guide page that offers a list of choices for the first field in its parameter. The
 * choices are resolved against the device configuration by FieldDependencyResolver. A selection
 * can come from the SelectedChoice binding, from SelectChoiceByIndexCommand or from
 * SelectSensorChoice. All three write the chosen display and command values into that field, mark
 * the chosen item, and publish a ConfigurationMessage over the messenger. Skip and back publish
 * their own messages for whatever hosts the guide. The parameter is kept as JSON in the bundle so
 * Initialize still has it after restoration.
 */
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using Newtonsoft.Json;
using Led.Common.Helper;
using Led.Common.Interfaces;
using Led.Common.Model.Manager;
using Led.Common.Model.Manager.DeviceSettings;
using Led.Common.Resources;
using Led.Common.ViewModels.EditConfiguration;
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using MvvmCross.Plugin.Messenger;
using Led.Common.Messages;

namespace Led.Common.ViewModels.Guide
{
    public class ConfigurationGuidePageChoiceViewModel : BaseViewModel<ConfigurationGuidePageParam>, IConfigurationGuidePageViewModel, IBackNavigation
    {
        private readonly IMvxMessenger _messenger;

        private IMvxCommand<PossibleValueViewModel> _selectSensorChoice;
        private IMvxCommand<int> _selectChoiceByIndexCommand;
        private IMvxCommand _nextCommand;
        private IMvxCommand _skipCommand;
        private ConfigurationGuidePageParam _parameter;
        /// <summary>
        /// -1 means nothing is selected yet, and ChangeChoiceIfNeeded ignores negative indexes.
        /// </summary>
        private int _selectedChoice = -1;
        private string _imageUrl;

        public ConfigurationGuidePageChoiceViewModel(IMvxNavigationService navigationService, IMvxMessenger messenger) : base(navigationService)
        {
            _messenger = messenger;
        }

        public int SelectedChoice
        {
            get
            {
                return _selectedChoice;
            }
            set
            {
                // There is no equality check, so assigning the same index again re-applies the
                // choice and publishes another message.
                _selectedChoice = value;
                RaisePropertyChanged(() => SelectedChoice);
                ChangeChoiceIfNeeded(SelectedChoice);
            }
        }

        public string ErrorDescription { get; set; }

        private void ChangeChoiceIfNeeded(int index)
        {
            // Only the lower bound is checked. Choices must already be filled by Initialize, and
            // index must be below its count.
            if (index >= 0)
            {
                var item = Choices[index];
                SelectChanged(item);
            }
        }

        public string DisplayText { get; set; }
        public List<PossibleValueViewModel> Choices { get; set; }
        public ConfigurationFieldModel ConfigurationStep { get; private set; }

        public override void Prepare(ConfigurationGuidePageParam parameter)
        {
            _parameter = parameter;
        }

        public override Task Initialize()
        {
            // Only the first entry of Fields drives this page, so Fields must hold at least one
            // entry.
            ConfigurationStep = _parameter.Fields.First();
            DisplayText = _parameter.Title;

            var possibleValues = FieldDependencyResolver.ResolvePossibleValues(_parameter.DeviceConfiguration, ConfigurationStep);
            // Choices keep the resolved order and display text, and copy each value's Enabled
            // flag.
            Choices = possibleValues.Select(x => new PossibleValueViewModel(x.DisplayValue)
            {
                Enabled = x.Enabled
            }).ToList();
            // Takes the first non-empty error description among the resolved values, or null when
            // there is none.
            ErrorDescription = possibleValues.FirstOrDefault(x => !string.IsNullOrEmpty(x.ErrorDescription))?.ErrorDescription;

            Section = _parameter.Section;
            ImageUrl = _parameter.ImageUrl;

            return base.Initialize();
        }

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

        public IMvxCommand<int> SelectChoiceByIndexCommand => _selectChoiceByIndexCommand ?? (_selectChoiceByIndexCommand = new MvxCommand<int>((index) =>
        {
            ChangeChoiceIfNeeded(index);
        }));

        public IMvxCommand<PossibleValueViewModel> SelectSensorChoice => _selectSensorChoice ?? (_selectSensorChoice = new MvxCommand<PossibleValueViewModel>(SelectChanged));

        /// <summary>
        /// Example: picking an item named "Low" copies "Low" into DisplayValue. It then copies the
        /// CommandValue of the first entry in the field's own PossibleValues whose DisplayValue is
        /// "Low", so such an entry must exist.
        /// </summary>
        private void SelectChanged(PossibleValueViewModel item)
        {
            ConfigurationStep.DisplayValue = item.Name;
            ConfigurationStep.CommandValue = ConfigurationStep.PossibleValues.First(x => x.DisplayValue == item.Name).CommandValue;

            // The comparison is by reference, so only the instance passed in is marked selected
            // and every other item is cleared.
            foreach (var choice in Choices)
                choice.Selected = (choice == item);

            // Publishes the whole Fields list with the section, not just the changed step.
            _messenger.Publish(new ConfigurationMessage(this, _parameter.Fields, Section));
        }

        public IMvxCommand SkipCommand => _skipCommand ?? (_skipCommand = new MvxCommand(() =>
        {
            _messenger.Publish(new SkipConfigurationMessage(this));
        }));

        public override async Task<bool> OnBackPressed()
        {
            // Notifies listeners after the base handling and always reports the back press as
            // handled.
            await base.OnBackPressed();
            _messenger.Publish(new BackFromPageMessage(this));
            return true;
        }

        public int Section { get; private set; }

        public string ImageUrl
        {
            get => _imageUrl;

            set
            {
                SetProperty(ref _imageUrl, value);
            }
        }

        public bool IsInitial { get; set; }

        /// <summary>
        /// The data usage service is resolved from the IoC container at each call.
        /// </summary>
        protected override void SaveStayTime(int timeInSec) 
        { 
            Mvx.IoCProvider.Resolve<IDataUsageDbService>().ConfigurationScreensTimeSpent(timeInSec); 
        }
    }
}
