/*
 * Screen for settling a difference between configurations, either by closing directly or by
 * picking an existing configuration from a selectable list. The screen closes once a configuration
 * is picked. The picked item is only checked for null and is not passed back from here. The two
 * edit commands run no action.
 */
using System;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using Led.Common.Model.Manager.DeviceSettings;

namespace Led.Common.ViewModels.ConfigurationDiff
{
	public class ConfigurationsDiffViewModel : BaseViewModel
	{
		private IMvxCommand _resolveCommand;
		private IMvxCommand _selectFromExistingCommand;
		private IMvxCommand _editRemoteExistingCommand;
		private IMvxCommand _editLocalExistingCommand;

		public ConfigurationsDiffViewModel(IMvxNavigationService navigationService) : base(navigationService)
		{
		}

		#region Commands

		/// <summary>
		/// Closes the screen with no other step.
		/// </summary>
		public IMvxCommand ResolveCommand => _resolveCommand ?? (_resolveCommand = new MvxAsyncCommand(async () =>
		{
			await NavigationService.Close(this);
		}));

		/// <summary>
		/// Closes this screen only when a configuration was picked; a cancelled selection returns null
		/// and leaves the diff screen open.
		/// </summary>
		public IMvxCommand SelectFromExistingCommand => _selectFromExistingCommand ?? (_selectFromExistingCommand = new MvxAsyncCommand(async () =>
		{
			// Opens the list screen and waits for the ConfigurationItemViewModel it returns.
			var result = await NavigationService.Navigate<ConfigurationTemplateList.SelectableConfigurationListViewModel, ConfigurationTemplateList.ConfigurationItemViewModel>();
			if (result != null)
			{
				await NavigationService.Close(this);
			}
		}));

		public IMvxCommand EditRemoteExistingCommand => _editRemoteExistingCommand ?? (_editRemoteExistingCommand = new MvxAsyncCommand(async () =>
		{
		}));

		public IMvxCommand EditLocalExistingCommand => _editLocalExistingCommand ?? (_editLocalExistingCommand = new MvxAsyncCommand(async () =>
		{
		}));


		#endregion
	}
}
