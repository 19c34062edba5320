/*
 * Supplies the version, contact and privacy texts for an about page, plus commands that open the
 * email composer, phone dialer and browser through Xamarin.Essentials. Every command catches all
 * exceptions, so a missing platform feature or any other failure leaves the page unchanged instead
 * of throwing.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MvvmCross.Navigation;
using Xamarin.Essentials;
using MvvmCross.Commands;
using Led.Common.Resources;
using Led.Common.ViewModels.Guide;

namespace Led.Common.ViewModels.Info
{
    public class AboutViewModel : BaseViewModel
    {
        public string VersionText { get; set; }


        public AboutViewModel(IMvxNavigationService navigationService) : base(navigationService)
        {
            PageTitle = StringRes.About;
        }

        /// <summary>
        /// Initializers run at construction and take their text from the string resources.
        /// </summary>
        public string EmailHelpText { get; set; } = StringRes.ForHelpEmail + " " + StringRes.HelpEmail;

        public string Privacy { get { return StringRes.Privacy; } }

        public string PrivacyPolicyUrl { get { return StringRes.PrivacyPolicyUrl; } }

        public string PhoneNumberText { get; set; } = StringRes.GalbenixPhone;

        public string LinkText { get; set; } = StringRes.GalbenixUrl;

        public override async Task Initialize()
        {
            // Joins version and build with a dot: version "2.1" and build "45" give "2.1.45".
            // VersionText raises no change notification when set here.
            VersionText = VersionTracking.CurrentVersion + "." + VersionTracking.CurrentBuild;
        }

        private IMvxAsyncCommand _composeEmailCommand;
        public IMvxAsyncCommand ComposeEmailCommand => _composeEmailCommand ?? (_composeEmailCommand = new MvxAsyncCommand(async () =>
        {
            try
            {
                // Opens a blank message with a single recipient, the help address from the
                // resources.
                var message = new EmailMessage
                {
                    Subject = string.Empty,
                    Body = string.Empty,
                    To = new[] { StringRes.HelpEmail }.ToList()
                };

                await Email.ComposeAsync(message);
            }
            catch (FeatureNotSupportedException)
            {
                // Email is not supported on this device
            }
            catch (Exception)
            {
            }
        }));

        private IMvxAsyncCommand _openDialerCommand;
        public IMvxAsyncCommand OpenDialerCommand => _openDialerCommand ?? (_openDialerCommand = new MvxAsyncCommand(async () =>
        {
            try
            {
                // PhoneDialer.Open is synchronous; the async wrapper only satisfies
                // MvxAsyncCommand.
                PhoneDialer.Open(PhoneNumberText);
            }
            catch (ArgumentNullException)
            {
                // Number was null or white space
            }
            catch (FeatureNotSupportedException)
            {
                // PhoneDialer is not supported on this device.
            }
            catch (Exception)
            {
                // Other error has occurred.
            }
        }));

        private IMvxAsyncCommand _openLinkCommand;
        public IMvxAsyncCommand OpenLinkCommand => _openLinkCommand ?? (_openLinkCommand = new MvxAsyncCommand(async () =>
        {
            try
            {
                await Browser.OpenAsync("http://" + LinkText);
            }
            catch (Exception)
            {
            }
        }));

        private IMvxAsyncCommand _openPrivacyCommand;
        public IMvxAsyncCommand OpenPrivacyCommand => _openPrivacyCommand ?? (_openPrivacyCommand = new MvxAsyncCommand(async () =>
        {
            try
            {
                // The privacy URL from the resources is used as it stands, without a prefix.
                await Browser.OpenAsync(PrivacyPolicyUrl);
            }
            catch (Exception)
            {
            }
        }));
    }
}
