/*
 * Asks the user for a four-digit PIN for one device and checks it through the BLE info service. On
 * success the page closes and returns the PIN; going back closes it with null. Prepare takes the
 * device service and description from EnterPinParameter, and the bundle methods save and rebuild
 * those same two values. Each edit of PinCode clears the error text and re-checks whether the
 * confirm command may run.
 */
using System;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Led.Common.Interfaces;
using Led.Common.Resources;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;

namespace Led.Common.ViewModels.Devices
{
    public class EnterPinViewModel : BaseViewModel<EnterPinParameter, string>
    {
        private readonly IBleDeviceInfoService _bleService;
        private readonly IUserDialogs _userDialogs;
        private IDeviceService _deviceService;
        private string _pinCode;
        private IMvxCommand _confirmPinCommand;
        private string _errorText;

        public EnterPinViewModel(IMvxNavigationService navigationService, IBleDeviceInfoService bleService, IUserDialogs userDialogs) : base(navigationService)
        {
            _bleService = bleService;
            _userDialogs = userDialogs;

            PageTitle = StringRes.EnterPin;
        }

        public override void Prepare(EnterPinParameter parameter)
        {
            Description = parameter.Description;
            _deviceService = parameter.DeviceService;
        }

        protected override void SaveStateToBundle(IMvxBundle bundle)
        {
            base.SaveStateToBundle(bundle);

            // The device's id is saved so the page can be rebuilt after the process is restored;
            // ReloadFromBundle reads this same key back.
            bundle.Data["_deviceService"] = _deviceService.DeviceId.ToString();
            bundle.Data["Description"] = Description;
        }

        protected override void ReloadFromBundle(IMvxBundle state)
        {
            base.ReloadFromBundle(state);

            // Reads back the key written in SaveStateToBundle, so both must change together. The
            // link is made anew, and connects on the first command.
            _deviceService = Mvx.IoCProvider.Resolve<IBleService>().CreateOfflineDevice(Guid.Parse(state.Data["_deviceService"]));
            Description = state.Data["Description"];
        }

        public string PinCode
        {
            get { return _pinCode; }
            set
            {
                SetProperty(ref _pinCode, value);
                ErrorText = string.Empty;
                // Re-evaluating here lets the confirm button enable as soon as the fourth digit is
                // typed.
                ConfirmPinCommand.RaiseCanExecuteChanged();
            }
        }

        public string Description { get; set; }

        /// <summary>
        /// Created once on first access. It can run only when PinCode is exactly four characters
        /// that int.TryParse accepts: "1234" enables it, while "123" or "12a4" do not.
        /// </summary>
        public IMvxCommand ConfirmPinCommand =>
            _confirmPinCommand ?? (_confirmPinCommand = new MvxAsyncCommand(async () =>
            {
                try
                {
                    _userDialogs.ShowLoading(StringRes.ValidatePin);

                    // The token cancels after 7000 ms and is handed to ValidatePin, so a device
                    // that does not answer does not block the page indefinitely.
                    using (var cts = new System.Threading.CancellationTokenSource(7000))
                    {
                        if (!await _bleService.ValidatePin(_deviceService, PinCode, cts.Token))
                        {
                            ErrorText = StringRes.PinInvalid;
                            // On an invalid PIN the page stays open with the error shown, and the
                            // finally block still hides the loading dialog.
                            return;
                        }
                    }

                    // The validated PIN becomes this view model's result for the page that
                    // navigated here.
                    await NavigationService.Close(this, PinCode);
                }
                finally
                {
                    _userDialogs.HideLoading();
                }
            }, () => !string.IsNullOrEmpty(PinCode) && PinCode.Length == 4 && int.TryParse(PinCode, out _)));

        public string ErrorText
        {
            get => _errorText;
            set => SetProperty(ref _errorText, value);
        }

        public override async Task<bool> OnBackPressed()
        {
            // A null result lets the caller tell a cancelled entry apart from a validated PIN.
            return await NavigationService.Close(this, (string)null);
        }
    }
}
