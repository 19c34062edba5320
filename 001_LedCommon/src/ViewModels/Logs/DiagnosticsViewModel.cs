/*
 * Diagnostics screen for one device, with metrics at tab index 0 and event logs at tab index 1.
 * Prepare takes the parameter and device service, Initialize builds the tabs and subscribes to
 * update messages, and ShowInitialViewModels then navigates both tabs with the device id and
 * address. ItemIndex chooses the tab that share, clear, update and filter act on, and whose last
 * update time is shown. While an update runs, AnyActionEnabled is false, which disables share and
 * clear and makes a back press return early.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Led.Common.Converters;

using Led.Common.Interfaces;
using Led.Common.Messages;
using Led.Common.Resources;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using Newtonsoft.Json;

namespace Led.Common.ViewModels.Logs
{
	public class DiagnosticsViewModel : BaseViewModel<DiagnosticsParameter>
	{
		#region Variables

		private readonly IMvxMessenger _messenger;

		private IDeviceService _deviceService;

		private DiagnosticsParameter _parameter;

		private IMvxCommand _shareCommand;

		private IMvxCommand _clearCommand;

		private IMvxAsyncCommand _updateCommand;

		private IMvxAsyncCommand _filterCommand;

		/// <summary>
		/// Index into Tabs. Every command reads Tabs[ItemIndex], so the value has to stay at 0 or
		/// 1.
		/// </summary>
		private int _itemIndex;

		private bool _anyActionEnabled = true;

		private DateTime _lastUpdate;
		private MvxSubscriptionToken _messageToken;

		#endregion

		#region Constructors

		public DiagnosticsViewModel(IMvxNavigationService navigationService, IMvxMessenger messenger) : base(navigationService)
		{
			_messenger = messenger;
			PageTitle = StringRes.Diagnostics;
		}

		#endregion

		#region Properties

		public string DeviceName { get; set; }

		public MvxObservableCollection<IDiagnosticsViewModel> Tabs { get; set; }

		public DateTime LastUpdate
		{
			get => _lastUpdate;
			set
			{
				_lastUpdate = value;
				RaisePropertyChanged(() => LastUpdateString);
			}
		}

		/// <summary>
		/// A DateTime with year 1 or less, such as the default before any update, shows the Never
		/// text after the label.
		/// </summary>
		public string LastUpdateString => $"{StringRes.LastUpdate}  {(LastUpdate.Year <= 1 ? StringRes.Never : DateTimeToLocalStringHelper.ConvertToLocalString(LastUpdate))}";
		#endregion

		#region Methods

		public override void Prepare(DiagnosticsParameter parameter)
		{
			_parameter = parameter;
			_deviceService = parameter.DeviceService;
		}

		/// <summary>
		/// Inits view model
		/// </summary>
		public override async Task Initialize()
		{
			DeviceName = _parameter.DeviceName;

			// ShowInitialViewModels casts Tabs[0] and Tabs[1] by position, so this order has to
			// match it.
			Tabs = new MvxObservableCollection<IDiagnosticsViewModel>
			{
				new MetricsViewModel(_deviceService),
				new EventLogsViewModel(_deviceService)
			};

			// The handler starts UpdateCommand without awaiting it. The token is kept so that
			// OnBackPressed can unsubscribe.
			_messageToken = _messenger.Subscribe<UpdateEventMessage>(message => { UpdateCommand.ExecuteAsync(); });
		}

		protected override void SaveStateToBundle(IMvxBundle bundle)
		{
			base.SaveStateToBundle(bundle);
			// DeviceService carries JsonIgnore, so only the id, address and name are written.
			bundle.Data[nameof(_parameter)] = JsonConvert.SerializeObject(_parameter);
		}

		protected override void ReloadFromBundle(IMvxBundle state)
		{
			base.ReloadFromBundle(state);
			// The live device service is not saved; an offline one for the same device is made again
			// and connects on its first command.
			_parameter = JsonConvert.DeserializeObject<DiagnosticsParameter>(state.Data[nameof(_parameter)]);
			_deviceService = Mvx.IoCProvider.Resolve<IBleService>().CreateOfflineDevice(_parameter.DeviceId);
		}

		public async Task ShowInitialViewModels()
		{
			// Both tabs are navigated at the same time, and the method continues only when both
			// have finished.
			await Task.WhenAll(new List<Task>
			{
				NavigationService.Navigate<DiagnosticsTabEventLogsParameter>((Tabs[0] as MetricsViewModel), new DiagnosticsTabEventLogsParameter
				{
					DeviceId = _parameter.DeviceId,
					DeviceAddress = _parameter.DeviceAddress
				}),
				NavigationService.Navigate<DiagnosticsTabEventLogsParameter>((Tabs[1] as EventLogsViewModel), new DiagnosticsTabEventLogsParameter
				{
					DeviceId = _parameter.DeviceId,
					DeviceAddress = _parameter.DeviceAddress
				})
			});

			// Once both tabs have loaded, refreshes the shown time and the command states for the
			// current tab.
			LastUpdate = Tabs[ItemIndex].LastUpdated;
			ShareCommand.RaiseCanExecuteChanged();
			ClearCommand.RaiseCanExecuteChanged();
		}

		#endregion

		#region Properties

		public int ItemIndex
		{
			get => _itemIndex;
			set
			{
				// Setting the same index returns early, with no notification or refresh.
				if (_itemIndex == value)
					return;

				_itemIndex = value;
				RaisePropertyChanged(() => ItemIndex);

				// Each tab keeps its own LastUpdated, so switching tabs swaps the shown time and
				// re-checks share and clear.
				LastUpdate = Tabs[value].LastUpdated;
				ShareCommand.RaiseCanExecuteChanged();
				ClearCommand.RaiseCanExecuteChanged();
			}
		}

		public bool AnyActionEnabled
		{
			get => _anyActionEnabled;
			set => SetProperty(ref _anyActionEnabled, value);
		}

		#endregion

		#region Commands

		/// <summary>
		/// Clear and share are enabled only when the current tab reports ShareEnable and no update
		/// is running.
		/// </summary>
		public IMvxCommand ClearCommand => _clearCommand ?? (_clearCommand = new MvxCommand(() =>
		{
			Tabs[ItemIndex].Clear();
		}, () => Tabs[ItemIndex].ShareEnable && AnyActionEnabled));

		public IMvxCommand ShareCommand => _shareCommand ?? (_shareCommand = new MvxCommand(() =>
		{
			Tabs[ItemIndex].Share();
		}, () => Tabs[ItemIndex].ShareEnable && AnyActionEnabled));

		public IMvxAsyncCommand UpdateCommand => _updateCommand ?? (_updateCommand = new MvxAsyncCommand(async () => {
			try
			{
				// Actions are disabled first, so share and clear cannot run on the tab while it
				// updates.
				AnyActionEnabled = false;
				ShareCommand.RaiseCanExecuteChanged();
				ClearCommand.RaiseCanExecuteChanged();
				// The shown time moves only when Update reports success. A false result keeps the
				// previous time.
				if (await Tabs[ItemIndex].Update())
				{
					LastUpdate = Tabs[ItemIndex].LastUpdated;
				}
			}
			finally
			{
				// Runs even if Update throws, so the actions are not left disabled.
				AnyActionEnabled = true;
				ShareCommand.RaiseCanExecuteChanged();
				ClearCommand.RaiseCanExecuteChanged();
			}
		}));

		public IMvxAsyncCommand FilterCommand => _filterCommand ?? (_filterCommand = new MvxAsyncCommand(async type =>
		{
			// On the metrics tab the command does nothing.
			if (Tabs[ItemIndex] is EventLogsViewModel vm)
			{
				await vm.Filter();
			}
		}));

		#endregion

		#region Methods

		public override async Task<bool> OnBackPressed()
		{
			// During an update a back press returns true at once, without notifying the tabs or
			// unsubscribing.
			if (!AnyActionEnabled)
				return true;

			foreach(var tab in Tabs)
			{
				// Each tab must implement IBackNavigation or this cast throws. The tabs are
				// awaited one after another.
				await ((IBackNavigation) tab).OnBackPressed();
			}

			// Unsubscribing here stops later update messages from reaching this screen once it has
			// left.
			_messenger.Unsubscribe<UpdateEventMessage>(_messageToken);

			return await base.OnBackPressed();
		}

		#endregion
	}
}
