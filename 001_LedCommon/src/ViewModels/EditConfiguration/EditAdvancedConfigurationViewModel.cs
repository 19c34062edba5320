/*
 * Shows a configuration template's fields as rows, editable only when the navigation parameter
 * allows it. It returns the template and a changed flag to the caller on close. Initialize takes
 * the template from the navigation parameter. The parameter is also stored as JSON in the state
 * bundle so it can be restored later.
 */
using Acr.UserDialogs;
using Led.Common.Interfaces;
using Led.Common.Resources;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;

namespace Led.Common.ViewModels.EditConfiguration
{
    /// <summary>
    /// Result handed back to the calling view model when this screen closes.
    /// </summary>
    public class EditAdvancedConfigurationResult
    {
        public Model.Manager.DeviceSettings.ConfigurationTemplateModel ConfigurationTemplate { get; set; }
        public bool AnySettingChanged { get; set; }
    }

    public class EditAdvancedConfigurationViewModel : BaseConfigurationRowListViewModel<EditAdvancedConfigurationParam, EditAdvancedConfigurationResult>
	{
        protected Model.Manager.DeviceSettings.ConfigurationTemplateModel Configuration;
        private IMvxCommand _saveCommand;

		public EditAdvancedConfigurationViewModel(IMvxNavigationService navigationService, IConfigurationManager configurationManager,
			IUserDialogs userDialogs, IMvxMessenger messenger)
			: base(navigationService, configurationManager, userDialogs, messenger)
		{
            PageTitle = StringRes.ConfigurationDetails;
		}

        public IMvxCommand SaveCommand
        {
            get
            {
                return _saveCommand ?? (_saveCommand = new MvxCommand(() =>
                {
                    NavigationService.Close(this, new EditAdvancedConfigurationResult { ConfigurationTemplate = Configuration, AnySettingChanged = AnySettingChanged });
                }));
            }
        }

        public override async Task<bool> OnBackPressed()
        {
            // Back closes with the same result as Save, so edits are returned either way rather
            // than discarded.
            await NavigationService.Close(this, new EditAdvancedConfigurationResult { ConfigurationTemplate = Configuration, AnySettingChanged = AnySettingChanged });
            return true;
        }

        public async override Task Initialize()
		{
            // Fields and title come from the template before base initialization runs, and edit
            // mode is applied only after it finishes.
            Configuration = _parameter.ConfigurationTemplate;
            Fields = Configuration.Fields;
            PageTitle = Configuration.Title;

            await base.Initialize();

            IsEditMode = _parameter.Editable;
		}

        protected override void SaveStateToBundle(IMvxBundle bundle)
        {
            base.SaveStateToBundle(bundle);
            // The parameter is stored as a JSON string under the key "_parameter", and
            // ReloadFromBundle reads the same key. Renaming the field changes both sides together
            // through nameof.
            bundle.Data[nameof(_parameter)] = JsonConvert.SerializeObject(_parameter);
        }

        protected override void ReloadFromBundle(IMvxBundle state)
        {
            base.ReloadFromBundle(state);
            _parameter = JsonConvert.DeserializeObject<EditAdvancedConfigurationParam>(state.Data[nameof(_parameter)]);
        }
    }
}
