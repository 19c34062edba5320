/*
 * Drives a device's event-log diagnostics tab, where Prepare or ReloadFromBundle supplies the
 * device id and address. Initialize runs once: it loads the device record, creates the chips model
 * that holds the date and type filters, and binds Events to an observed database query. Update
 * reads events over BLE, with progress reporting and cancellation, for index ranges taken from the
 * database; it saves what arrives, re-queries, and posts the new events to a usage service in
 * batches. Filter, RemoveFilterCommand and ClearCommand change the chips model or the stored
 * events and then re-query. ShowEvents, SelectedFilters and NoEventsMessage are derived from
 * EventExists, IsFiltered and the current Events collection, and ViewDestroy ends the observation.
 */
using Acr.UserDialogs;
using AutoMapper;
using CsvHelper;
using CsvHelper.Configuration;
using Led.Common.Enums;
using Led.Common.Interfaces;
using Led.Common.Messages;
using Led.Common.Model.Ble;
using Led.Common.Model.Diagnostics;
using Led.Common.Model.DB;
using Led.Common.Model.Manager;
using Led.Common.Resources;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using Realms;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace Led.Common.ViewModels.Logs
{
    public class EventLogsViewModel : BaseViewModel<DiagnosticsTabEventLogsParameter>, IDiagnosticsViewModel, IBackNavigation
    {
        private readonly IDeviceService _deviceService;
        private IBleDeviceInfoService _deviceInfoService;
        private IDiagnosticsDbService _diagnosticsDbService;
        private IDeviceDbService _deviceDbService;
        private IUserDialogs _userDialogs;
        private IMvxMessenger _messenger;
        private Guid _deviceId;
        /// <summary>
        /// Set only while Update is running; CancelCommand cancels it and Update's finally block
        /// clears it, so outside a download it is null.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private DeviceModel _device;
        /// <summary>
        /// Guards Initialize so the device lookup and the first query run only on the first call.
        /// </summary>
        private bool _isFirstInvoke = true;
        private bool _eventExists;
        private bool _isFiltered = true;
        private string _noEventsMessage;
        private int _progress;

        private IMvxCommand _updateCommand;
        public IMvxCommand UpdateCommand
        {
            get
            {
                // Created on first access and cached; executing it publishes an UpdateEventMessage
                // that carries this view model, rather than calling Update itself.
                _updateCommand = _updateCommand ?? new MvxCommand(() => _messenger.Publish(new UpdateEventMessage(this)));
                return _updateCommand;
            }
        }

        private IMvxAsyncCommand _cancelCommand;
        public IMvxAsyncCommand CancelCommand
        {
            get
            {
                _cancelCommand = _cancelCommand ?? new MvxAsyncCommand(async () =>
                {
                    // The token source is checked only after the dialog closes, so a download that
                    // finished while the user was deciding leaves nothing to cancel and the
                    // command does nothing.
                    if (await _userDialogs.ConfirmAsync(new ConfirmConfig
                    {
                        Message = StringRes.AreYouSureCancelEventDownload,
                        OkText = StringRes.Yes,
                        CancelText = StringRes.No
                    }) && (_cancellationTokenSource != null && !_cancellationTokenSource.IsCancellationRequested))
                    {
                        _cancellationTokenSource.Cancel();
                        // Nulling it right after Cancel means a second confirmation cannot cancel
                        // the same source again.
                        _cancellationTokenSource = null;
                    }
                });
                return _cancelCommand;
            }
        }

        private IMvxAsyncCommand _сlearCommand;
        public IMvxAsyncCommand ClearCommand
        {
            get
            {
                _сlearCommand = _сlearCommand ?? new MvxAsyncCommand(async () =>
                {
                    if (await _userDialogs.ConfirmAsync(new ConfirmConfig
                    {
                        Message = StringRes.DoYouWantClearEvents,
                        OkText = StringRes.Yes,
                        CancelText = StringRes.No
                    }))
                    {
                        // Deletes every stored event for this device address, then resets the
                        // bindings so that NoEventsMessage falls back to the prompt to update.
                        _diagnosticsDbService.ClearEvents(_deviceAddress);
                        EventExists = false;
                        IsFiltered = _eventLogsChipsModel.IsFiltersApplied;
                        await RaisePropertyChanged(() => Events);
                        await RaisePropertyChanged(() => ShowEvents);
                        UpdateNoEventsMessage();
                    }
                });
                return _сlearCommand;
            }
        }

        private IMvxAsyncCommand<BaseFilterItemViewModel> _removeFilterCommand;
        public IMvxAsyncCommand<BaseFilterItemViewModel> RemoveFilterCommand
        {
            get
            {
                _removeFilterCommand = _removeFilterCommand ?? new MvxAsyncCommand<BaseFilterItemViewModel>(async (item) =>
                {
                    switch (item)
                    {
                        // A date chip resets the range to its defaults, and an event chip drops
                        // only its own type; any other item type changes nothing but still
                        // triggers the re-query below.
                        case DateRangeFilterItemViewModel dateItem: _eventLogsChipsModel.SetDefaultDates(); break;
                        case EventFilterItemViewModel eventFilterItem: _eventLogsChipsModel.RemoveType(eventFilterItem.Type); break;
                    }
                    ReadAndFilter();
                    IsFiltered = _eventLogsChipsModel.IsFiltersApplied;
                });
                return _removeFilterCommand;
            }
        }

        public bool EventExists
        {
            get => _eventExists;
            set
            {
                SetProperty(ref _eventExists, value);
                // ShowEvents depends on this flag, so it is re-raised on every set.
                RaisePropertyChanged(() => ShowEvents);
            }
        }

        public List<BaseFilterItemViewModel> SelectedFilters
        {
            get
            {
                var items = new List<BaseFilterItemViewModel>();
                // The list is rebuilt on each get: it is empty unless filtering is on and events
                // exist, and otherwise holds one date-range chip plus one chip per selected event
                // type.
                if (IsFiltered && EventExists)
                {
                    if (_eventLogsChipsModel.IsDateFilterApplied)
                    {
                        items.Add(new DateRangeFilterItemViewModel(new WeakReference(this))
                        {
                            MinDate = _eventLogsChipsModel.StartDate,
                            MaxDate = _eventLogsChipsModel.EndDate
                        });
                    }
                    if (_eventLogsChipsModel.IsTypedFilterApplied)
                    {
                        foreach (var type in _eventLogsChipsModel.EventTypes)
                        {
                            items.Add(new EventFilterItemViewModel()
                            {
                                Type = type
                            });
                        }
                    }
                }
                return items;
            }
        }

        /// <summary>
        /// The &amp;&amp; short-circuits, so Events is only enumerated once EventExists is true.
        /// </summary>
        public bool ShowEvents => EventExists && Events.Any();

        public bool IsFiltered
        {
            get => _isFiltered;
            set
            {
                // There is no equality check, so every assignment raises both IsFiltered and
                // SelectedFilters, whose contents depend on it.
                _isFiltered = value;
                RaisePropertyChanged(() => IsFiltered);
                RaisePropertyChanged(() => SelectedFilters);
            }
        }

        /// <summary>
        /// Sharing exports all stored events, so it is enabled whenever any exist, whatever the
        /// current filters.
        /// </summary>
        public bool ShareEnable => EventExists;

        public string NoEventsMessage
        {
            get => _noEventsMessage;
            set => SetProperty(ref _noEventsMessage, value);
        }

        /// <summary>
        /// A live Realm collection returned by ObserveEvents; each ReadAndFilter call replaces it
        /// with a new query.
        /// </summary>
        public IRealmCollection<DbDeviceEvent> Events { get; set; }
        private EventLogsChipsModel _eventLogsChipsModel;
        private string _deviceAddress;

        /// <summary>
        /// Starts as the device record's last event update converted to local time, and becomes
        /// local DateTime.Now after an Update that saved events.
        /// </summary>
        public DateTime LastUpdated { get; private set; }

        public int Progress
        {
            get => _progress;
            set => SetProperty(ref _progress, value);
        }

        /// <summary>
        /// Only the device service is injected; every other dependency is resolved from the
        /// MvvmCross container.
        /// </summary>
        public EventLogsViewModel(IDeviceService deviceService) : base(Mvx.IoCProvider.Resolve<IMvxNavigationService>())
        {
            _deviceService = deviceService;
            _deviceInfoService = Mvx.IoCProvider.Resolve<IBleDeviceInfoService>();
            _diagnosticsDbService = Mvx.IoCProvider.Resolve<IDiagnosticsDbService>();
            _deviceDbService = Mvx.IoCProvider.Resolve<IDeviceDbService>();
            _userDialogs = Mvx.IoCProvider.Resolve<IUserDialogs>();
            _messenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();
        }

        public override void Prepare(DiagnosticsTabEventLogsParameter parameter)
        {
            _deviceId = parameter.DeviceId;
            _deviceAddress = parameter.DeviceAddress;

        }

        private const string DeviceIdBundleKey = "_deviceId";
        private const string DeviceAddressBundleKey = "_deviceAddress";

        protected override void SaveStateToBundle(IMvxBundle bundle)
        {
            base.SaveStateToBundle(bundle);
            // The Guid is stored as text and is parsed back with Guid.Parse in ReloadFromBundle.
            bundle.Data[DeviceIdBundleKey] = _deviceId.ToString();
            bundle.Data[DeviceAddressBundleKey] = _deviceAddress;
        }

        protected override void ReloadFromBundle(IMvxBundle state)
        {
            base.ReloadFromBundle(state);
            // Prepare is not called again after a restore, so the device id and address come from
            // here.
            _deviceId = Guid.Parse(state.Data[DeviceIdBundleKey]);
            _deviceAddress = state.Data[DeviceAddressBundleKey];
        }

        public async override Task Initialize()
        {
            if (_isFirstInvoke)
            {
                // GetDevice uses the address set by Prepare or ReloadFromBundle, so one of them
                // must run first.
                _device = _deviceDbService.GetDevice(_deviceAddress);
                LastUpdated = _device.EventLastUpdate.DateTime.ToLocalTime();

                // The chips model exists only from here on; Filter, RemoveFilterCommand and
                // ClearCommand all read it, so they depend on Initialize having run.
                _eventLogsChipsModel = new EventLogsChipsModel();

                if (_diagnosticsDbService.AreAnyEventsExist(_deviceAddress))
                {
                    EventExists = true;
                }
                // ReadAndFilterAsync contains no await, so its whole body runs synchronously
                // before the next line.
                ReadAndFilterAsync();

                // ReadAndFilter has just assigned IsFiltered from the chips model; this assignment
                // leaves it true regardless.
                IsFiltered = true;
                _isFirstInvoke = false;
            }
        }

        public override void ViewDestroy(bool viewFinishing = true)
        {
            base.ViewDestroy(viewFinishing);
            // Stops the database observation started by ReadAndFilter.
            _diagnosticsDbService.EndObserveEvents();
        }

        public override async Task<bool> OnBackPressed()
        {
            // Returns true and does nothing else.
            return true;
        }

        public async Task Clear()
        {
            // Runs the full command, including its confirmation dialog.
            await ClearCommand.ExecuteAsync();
        }

        public async Task<bool> Update()
        {
            try
            {
                // The token source is disposed when this block ends, and the finally block then
                // clears the field, so CancelCommand cannot reach a disposed source.
                using (_cancellationTokenSource = new CancellationTokenSource())
                {
                    IsLoading = true;

                    // The refresh is counted before the read starts, so cancelled or failed reads
                    // are counted too.
                    Mvx.IoCProvider.Resolve<IDataUsageDbService>().EventLogRefreshCount(1);

                    // Получаем список запрашиваемых событий
                    var indexRanges = _diagnosticsDbService.GetEventIndexes(_deviceAddress);

                    var newEvents = await _deviceInfoService.ReadEvents(_deviceService, indexRanges, ProgressChanged, _cancellationTokenSource.Token);
                    // Events that arrived are saved and shown even when the status is not OK. For
                    // example, if 120 events arrive and the connection then drops, all 120 are
                    // stored, the alert reads the connection-lost text plus the not-all-downloaded
                    // suffix, and the method returns false.
                    if (newEvents.Result != null && newEvents.Result.Events.Any())
                    {
                        EventExists = true;
                        // Сохраняем новые события
                        _diagnosticsDbService.SaveEvents(_deviceAddress, newEvents.Result.Events, newEvents.Result.IndexRanges);
                        await ReadAndFilterAsync();
                        LastUpdated = DateTime.Now;
                        SendLastEventsToServer(newEvents.Result.Events);
                    }

                    if (newEvents.Status == CommandResponseStatus.OK)
                    {
                        return true;
                    }

                    var additionalStr = string.Empty;
                    if (newEvents.Result != null && newEvents.Result.Events.Any())
                    {
                        additionalStr = ". " + StringRes.NotAllEventsDownloaded;
                    }

                    // A user cancellation shows no alert; it returns false like any other error.
                    switch (newEvents.ErrorType)
                    {
                        case CommandErrorType.ConnectionLost:
                            _userDialogs.Alert(StringRes.DeviceConnectionLost + additionalStr, null, StringRes.OK);
                            break;
                        case CommandErrorType.OperationCancelled:
                            break;
                        default:
                            _userDialogs.Alert(StringRes.ReadEventsFailed + additionalStr, null, StringRes.OK);
                            break;
                    }
                    return false;
                }
            }
            finally
            {
                _cancellationTokenSource = null;
                IsLoading = false;
            }
        }

        private async Task SendLastEventsToServer(List<DeviceEventModel> events)
        {
            // Batches of at most 5000 events: 12001 events give Ceiling(2.4002) = 3 batches of
            // 5000, 5000 and 2001, and an empty list gives 0 batches, so nothing is sent.
            var part = (int)Math.Ceiling(events.Count() / 5000d);

            for (int i = 0; i < part; i++)
            {
                var sending = events.Skip(i * 5000).Take(5000).ToList();

            var usageDataRemoteService = Mvx.IoCProvider.Resolve<IUsageDataRemoteService>();
            var history = new UsageDataHistoryModel();
            // The id is the text after the last '-' in the BleId string; Share builds the same
            // suffix for its file name.
            history.Id = _device.BleId.ToString().Split('-').Last();
            history.DeviceName = _device.Name;
            history.Firmware = _device.FirmwareVersion;
            history.MobileDeviceId = Mvx.IoCProvider.Resolve<IUserDeviceInfoService>().DeviceId;

                // Keys are AbsoluteIndex values as strings, so a duplicate index within one batch
                // makes ToDictionary throw. Timestamps use the day-first format shown.
                history.Events = sending
                .ToDictionary(x => x.AbsoluteIndex.ToString(),
                    k => new EventNetModel
                    {
                        Id = k.EventId,
                        EventParam = k.LogValue,
                        EventTimeStamp = k.DateTime.ToString("dd-MM-yyyy HH:mm:ss")
                    });
            // Each batch is sent in its own history model, with the device fields repeated.
            usageDataRemoteService.SendOrSave(history);
        }
        }

        private void ProgressChanged(int progress)
        {
            // Receives the progress callback from ReadEvents and republishes it as the bindable
            // Progress value.
            Progress = progress;
        }

        public async Task Share()
        {
            var deviceId = _device.BleId.ToString().Split('-').Last();
            // The name combines the device name, the BleId suffix and a local timestamp to the
            // second, so repeated shares write separate cache files.
            var fileName = $"Events_{_device.Name}_{deviceId}_{DateTime.Now.ToString("yyyyMMddHHmmss")}.csv";
            var file = Path.Combine(FileSystem.CacheDirectory, fileName);

            _userDialogs.ShowLoading(StringRes.ShareEventsInProgress);
            try
            {
                await Task.Run(() =>
                {
                    // The database read, the AutoMapper mapping and the CSV write all run on a
                    // background thread. They export every stored event, not just the filtered
                    // view, with columns defined by EventItemMap.
                    var events = _diagnosticsDbService.GetAllEvents(_deviceAddress).Select(x => Mapper.Map<EventItemViewModel>(x)).ToList();

                    using (var writer = new StreamWriter(file))
                    using (var csv = new CsvWriter(writer, new Configuration { Delimiter = "," }))
                    {
                        csv.Configuration.RegisterClassMap<EventItemMap>();
                        csv.WriteRecords(events);
                    }
                });
            }
            finally
            {
                // The loading overlay is hidden even if the export throws; in that case the
                // exception propagates and the share sheet never opens.
                _userDialogs.HideLoading();
            }

            // Turns on the Xamarin.Essentials experimental flag for file share requests before the
            // request is made.
            ExperimentalFeatures.Enable("ShareFileRequest_Experimental");
            await Xamarin.Essentials.Share.RequestAsync(new ShareFileRequest
            {
                Title = fileName,
                File = new ShareFile(file)
            });
        }

        public async Task Filter()
        {
            // No filter screen is opened until at least one event is stored.
            if (!EventExists)
            {
                return;
            }

            DateTime minDate;
            DateTime maxDate;
            if (_eventLogsChipsModel.IsDateFilterApplied)
            {
                minDate = _eventLogsChipsModel.StartDate;
                maxDate = _eventLogsChipsModel.EndDate;
            }
            else
            {
                // With no date filter, the screen proposes the last month up to today's UTC date;
                // AddMonths clamps to the last day of a shorter month.
                minDate = DateTime.UtcNow.Date.AddMonths(-1);
                maxDate = DateTime.UtcNow.Date;
            }

            var result = await NavigationService.Navigate<EventFilterViewModel, EventFilterParameter, EventFilterParameter>(new EventFilterParameter()
            {
                EventTypes = _eventLogsChipsModel.EventTypes,
                StartDate = minDate,
                EndDate = maxDate
            });
            // A null result, such as a dismissed filter screen, leaves the filters and Events
            // unchanged.
            if (result != null)
            {
                _eventLogsChipsModel.Apply(result);
                IsFiltered = true;
                await ReadAndFilterAsync();
            }
        }

        private async Task ReadAndFilterAsync()
        {
            // ReadAndFilter is synchronous, so the busy flag covers exactly that work and is reset
            // even if the query throws.
            IsLoading = true;
            try
            {
                ReadAndFilter();
            }
            finally
            {
                IsLoading = false;
            }
        }

        private void ReadAndFilter()
        {
            Events = _diagnosticsDbService.ObserveEvents(_deviceAddress, IsFiltered, _eventLogsChipsModel.StartDate, _eventLogsChipsModel.EndDate, _eventLogsChipsModel.EventTypes);
            RaisePropertyChanged(() => Events);
            RaisePropertyChanged(() => ShowEvents);
            IsFiltered = _eventLogsChipsModel.IsFiltersApplied;
            // Runs last because the message depends on ShowEvents, which depends on the Events
            // just assigned.
            UpdateNoEventsMessage();
        }

        public void UpdateNoEventsMessage()
        {
            var messageResource = string.Empty;
            // There are three outcomes: nothing stored asks the user to update, stored events with
            // an empty query mean nothing matches the criteria, and otherwise the message is
            // empty.
            if (!EventExists)
            {
                messageResource = StringRes.PleaseUpdateDeviceEvents;
            }
            else if (!ShowEvents)
            {
                messageResource = StringRes.NoRecordsOnCriteria;
            }

            NoEventsMessage = messageResource;
        }
    }
}
