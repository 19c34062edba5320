/*
 * Collects a configuration name, and a device name when the caller asks for one, then closes the
 * page with both as its result. Prepare stores the navigation parameter and Initialize reads
 * ShowDeviceName from it. The bundle overrides save that parameter as JSON so it is still there
 * after the view model is restored. DoneCommand runs the validators and only closes when every
 * shown field passes. Editing a field marks it valid again, which clears its error until the next
 * Done.
 */
using Acr.UserDialogs;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using Led.Common.Helper;
using Led.Common.Interfaces;
using System;
using System.Threading.Tasks;
using Led.Common.Resources;
using Newtonsoft.Json;

namespace Led.Common.ViewModels.Guide
{
    /// <summary>
    /// Returned to the caller through NavigationService.Close. DeviceName holds whatever was typed,
    /// or null if it was never set, even when the device field is hidden.
    /// </summary>
    public class CompleteConfigurationGuideResult
    {
        public string DeviceName { get; set; }
        public string ConfigurationName { get; set; }
    }

    public class CompleteConfigurationGuideViewModel : BaseViewModel<ConfigurationGuideParameter, CompleteConfigurationGuideResult>
    {
        private readonly IUserDialogs _userDialogs;
        private readonly IConfigurationDbService _configurationDbService;

        public CompleteConfigurationGuideViewModel(IMvxNavigationService navigationService, IUserDialogs userDialogs, IConfigurationDbService configurationDbService) : base(navigationService)
        {
            _userDialogs = userDialogs;
            _configurationDbService = configurationDbService;
            PageTitle = StringRes.CompleteConfiguration;
        }

        private IMvxAsyncCommand _doneCommand;
        private string _configurationName;
        private string _deviceName;
        private string _deviceNameError;
        private string _configurationNameError;
        /// <summary>
        /// Both flags start true, so no error is shown before the first Done.
        /// </summary>
        private bool _deviceNameIsValid = true;
        private bool _configurationNameIsValid = true;
        private ConfigurationGuideParameter _parameter;

        public string DeviceName
        {
            get => _deviceName;

            set
            {
                SetProperty(ref _deviceName, value);
                // Editing resets the flag to true, which through the DeviceNameIsValid setter
                // clears any earlier error message.
                DeviceNameIsValid = true;
            }
        }

        public string DeviceNameLabelUpper
        {
            get { return StringRes.DeviceName.ToUpper(); }
        }

        public string DeviceNameError
        {
            get => _deviceNameError;

            set
            {
                SetProperty(ref _deviceNameError, value);
            }
        }

        /// <summary>
        /// Plain auto-property with no change notification, set once in Initialize.
        /// </summary>
        public bool ShowDeviceName { get; set; }

        public bool DeviceNameIsValid
        {
            get
            {
                return _deviceNameIsValid;
            }
            set
            {
                SetProperty(ref _deviceNameIsValid, value);

                // Only a true value clears the error. On false the message already written by
                // ValidateDeviceName stays in place.
                if (value)
                {
                    DeviceNameError = string.Empty;
                }
            }
        }

        public string ConfigurationName
        {
            get => _configurationName;
            set
            {
                SetProperty(ref _configurationName, value);

                // As with DeviceName, editing clears the previous validation error.
                ConfigurationNameIsValid = true;
            }
        }

        public string ConfigurationNameLabelUpper
        {
            get { return StringRes.ConfigurationName.ToUpper(); }
        }

        public string ConfigurationNameError
        {
            get => _configurationNameError;

            set
            {
                SetProperty(ref _configurationNameError, value);
            }
        }

        public bool ConfigurationNameIsValid
        {
            get
            {
                return _configurationNameIsValid;
            }
            set
            {
                SetProperty(ref _configurationNameIsValid, value);

                if (value)
                {
                    ConfigurationNameError = string.Empty;
                }
            }
        }

        /// <summary>
        /// Created lazily once. If the device field is hidden, DeviceNameIsValid is not
        /// re-evaluated and keeps its current value, which starts as true.
        /// </summary>
        public IMvxAsyncCommand DoneCommand => _doneCommand ?? (_doneCommand = new MvxAsyncCommand(async () =>
        {
            ConfigurationNameIsValid = ValidateConfigurationName();

            if (ShowDeviceName)
                DeviceNameIsValid = ValidateDeviceName();
            
            // If either check fails, the page stays open and the error properties show why.
            if (ConfigurationNameIsValid && DeviceNameIsValid)
                await NavigationService.Close(this, new CompleteConfigurationGuideResult
                {
                    ConfigurationName = ConfigurationName,
                    DeviceName = DeviceName
                });
        }));

        /// <summary>
        /// Runs before Initialize, which reads _parameter, so the parameter must not be null.
        /// </summary>
        public override void Prepare(ConfigurationGuideParameter parameter)
        {
            _parameter = parameter;
        }

        public override async Task Initialize()
        {
            ShowDeviceName = _parameter.ShowDeviceName;
        }

        protected override void SaveStateToBundle(IMvxBundle bundle)
        {
            base.SaveStateToBundle(bundle);

            // The "_parameter" key must match the one read in ReloadFromBundle.
            bundle.Data["_parameter"] = JsonConvert.SerializeObject(_parameter);
        }

        protected override void ReloadFromBundle(IMvxBundle state)
        {
            base.ReloadFromBundle(state);

            _parameter = JsonConvert.DeserializeObject<ConfigurationGuideParameter>(state.Data["_parameter"]);
        }

        /// <summary>
        /// The format error from NameValidator wins. The database uniqueness check, with Guid.Empty
        /// as its first argument, is only queried when the format passes, and a clash reports
        /// StringRes.FieldUnique.
        /// </summary>
        private bool ValidateConfigurationName()
        {
            var error = NameValidator.ValidateConfigurationName(ConfigurationName);
            if (error != null)
            {
                ConfigurationNameError = error;
                return false;
            }

            if (_configurationDbService.ConfigurationNameWithNameExists(Guid.Empty, ConfigurationName))
            {
                ConfigurationNameError = StringRes.FieldUnique;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks only the format. Unlike the configuration name, there is no uniqueness lookup.
        /// </summary>
        private bool ValidateDeviceName()
        {
            var error = NameValidator.ValidateDeviceName(DeviceName);
            if (error != null)
            {
                DeviceNameError = error;
                return false;
            }

            return true;
        }
    }
}
