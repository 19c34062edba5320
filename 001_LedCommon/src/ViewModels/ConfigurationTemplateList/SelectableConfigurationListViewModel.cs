/*
 * Picker version of the configuration list that returns a configuration instead of editing it. It
 * reacts only to View messages from rows while visible, and selecting a row closes the screen with
 * that row as the navigation result.
 */
using System;
using Acr.UserDialogs;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using MvvmCross.Navigation;
using Led.Common.Interfaces;
using MvvmCross.Plugin.Messenger;
using Led.Common.Messages;

namespace Led.Common.ViewModels.ConfigurationTemplateList
{
    public class SelectableConfigurationListViewModel : BaseConfigurationListViewModel
    {
        private readonly IMvxMessenger _messenger;
        private IMvxCommand<ConfigurationItemViewModel> _configurationSelectCommand;
        private MvxSubscriptionToken _messageToken;

        public SelectableConfigurationListViewModel(IMvxNavigationService navigationService, IConfigurationDbService configurationDbService, IConfigurationManager configurationManager,
            IUserDialogs userDialogs,
            IMvxMessenger messenger)
            : base(navigationService, configurationDbService, configurationManager, userDialogs)
        {
            _messenger = messenger;
            PageTitle = Resources.StringRes.Configurations;
        }

        /// <summary>
        /// Subscribes on appear and unsubscribes on disappear. Edit, Delete and ViewDevices
        /// messages are ignored here, so those row actions have no effect on this screen.
        /// </summary>
        public override void ViewAppeared()
        {
            base.ViewAppeared();
            _messageToken = _messenger.Subscribe<EditConfigurationMessage>(message =>
            {
                if (message.Action == EditConfigurationMessage.EditConfigurationAction.View)
                {
                    ConfigurationSelectCommand.Execute(message.Configuration);
                }
            });
        }

        public override void ViewDisappeared()
        {
            base.ViewDisappeared();
            _messenger.Unsubscribe<EditConfigurationMessage>(_messageToken);
        }

        /// <summary>
        /// Closes this view model and passes the selected row back to whoever navigated here
        /// awaiting a ConfigurationItemViewModel result.
        /// </summary>
        public override IMvxCommand<ConfigurationItemViewModel> ConfigurationSelectCommand => _configurationSelectCommand ?? (_configurationSelectCommand = new MvxCommand<ConfigurationItemViewModel>(item =>
        {
            NavigationService.Close(this, item);
        }));
    }
}
