/*
 * Stores device records, shortcut configurations, settings, a firmware image, diagnostics events
 * and metrics, and usage statistics in one encrypted Realm database, and converts between stored
 * objects and app models with AutoMapper. The constructor starts Initialize on a background task,
 * which gets the storage key and builds the configuration with its migration. Every database call
 * goes through the Realm property, which blocks until that task ends and then opens a fresh
 * instance. Methods work inside a using block and map results to models before disposing, because
 * managed objects are unusable once their instance closes. ObserveEvents is the exception: it
 * keeps an instance open in _eventRealm until EndObserveEvents or the next ObserveEvents call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using Led.Common.Helper;
using Led.Common.Interfaces;
using Led.Common.Model.Ble;
using Led.Common.Model.DB;
using Led.Common.Model.Diagnostics;
using Led.Common.Model.Manager;
using Led.Common.ViewModels.Logs;
using Newtonsoft.Json;
using Realms;

namespace Led.Common.Service
{
    /// <summary>
    /// One class serves all five database interfaces, so every consumer shares the same
    /// configuration, file and initialization task.
    /// </summary>
    class DbService : IDeviceDbService, IConfigurationDbService, ICommonDbService, IDiagnosticsDbService,
        IDataUsageDbService
    {
        /// <summary>
        /// Null until Initialize assigns it on the background task; it is read only after the Realm
        /// property has waited on _initialization.
        /// </summary>
        RealmConfiguration _config;

        /// <summary>
        /// Name under which SecureStorageService creates or looks up the storage key.
        /// </summary>
        const string EncryptionKey = "EncryptionKey";

        /// <summary>
        /// Holds the running Initialize task. If Initialize throws, each later Wait in the Realm
        /// property rethrows the failure wrapped in an AggregateException, so every database call
        /// fails.
        /// </summary>
        readonly Task _initialization;

        /// <summary>
        /// Every read of this property opens a new Realm instance, so each caller must dispose what
        /// it gets, and objects read from it are only usable while that instance is open. It waits
        /// until Initialize has set the configuration.
        /// </summary>
        Realm Realm
        {
            get
            {
                _initialization.Wait();
                return Realm.GetInstance(_config);
            }
        }

        public DbService()
        {
            // Task.Run lets the constructor return at once while the secure storage lookup is
            // awaited in the background.
            _initialization = Task.Run(Initialize);
        }

        /// <summary>
        /// Runs off the calling thread from the constructor; database calls wait for it through the
        /// Realm property, so none is made before the storage key has set _config.
        /// </summary>
        async Task Initialize()
        {
            // The key's RealmCode becomes the database encryption key, so a different key makes
            // the existing file unreadable.
            var storageKey = await SecureStorageService.CreateOrGetStorageKey(EncryptionKey);

            // The migration callback runs only when a file's stored schema version is lower than
            // the SchemaVersion set here, once, on the first open with this configuration.
            _config = new RealmConfiguration("galbenix_led2")
            {
                SchemaVersion = 4,
                EncryptionKey = storageKey.RealmCode,
                MigrationCallback = (migration, version) =>
                {
                    // The callback receives the old schema version, so a file runs every step
                    // from its own version on; a file on version 2 gets both steps.
                    foreach (var it in migration.NewRealm.All<DbDevice>())
                    {
                        if (version <= 2)
                        {
                            it.IsRemember = true;
                        }
                        if (version <= 3)
                        {
                            // The new key is the text after the last hyphen of the old id; for
                            // example an id of "x-y-ABC" becomes "ABC".
                            var id = it.Id.Split('-').Last();
                            //schema has changed from uuid to computed address
                            UpdateDeviceAddress(migration.NewRealm, it.Id, id, deviceAddressUpdated: false);
                        }
                    }
                }
            };
            // Called at the end of Initialize, before the task completes, so this first open also
            // runs any pending migration.
            CheckIfCanAccessDatabase();
        }
        
        /// <summary>
        /// Opens with _config directly rather than through the Realm property. The property waits
        /// on _initialization, and this method runs inside that same task, so going through the
        /// property would block forever.
        /// </summary>
        void CheckIfCanAccessDatabase()
        {
            try
            {
                using (Realm.GetInstance(_config))
                {
                    
                }
            }
            catch (Exception)
            {
                // Any failure to open, whether from the key, the schema or the file, deletes the
                // database file, so the next open starts empty and all stored devices,
                // configurations and history are lost.
                Realm.DeleteRealm(_config);
            }
        }

        public IList<DeviceModel> GetKnownDevices()
        {
            using (var realm = Realm)
            {
                // AsEnumerable switches to in-memory LINQ so the mapper runs on each managed
                // object, and ToList completes the mapping before the instance is disposed.
                var devices = realm.All<DbDevice>().Where(x => x.IsRemember).AsEnumerable().Select(Mapper.Map<DbDevice, DeviceModel>).ToList();
                return devices;
            }
        }

        public void SaveOrUpdateDevice(DeviceModel device)
        {
            DbDevice dbDevice;
            using (var realm = Realm)
            {
                // Mapping happens outside the write and produces an unmanaged object; it becomes
                // managed only at the Add below.
                dbDevice = Mapper.Map<DbDevice>(device);

                realm.Write(() =>
                {
                    var dbConfiguration = Mapper.Map<DbConfiguration>(device.Configuration);
                    dbDevice.Configuration = dbConfiguration;
                    // Fields are copied one by one into the mapped configuration's list. A null
                    // mapped configuration is still assigned, which clears the device's
                    // configuration link.
                    if (dbConfiguration != null)
                    {
                        foreach (var field in device.Configuration.Fields)
                        {
                            dbDevice.Configuration.Fields.Add(Mapper.Map<DbConfigurationField>(field));
                        }
                    }

                    var dbDeviceStatus = Mapper.Map<DbDeviceStatus>(device.DeviceStatus);
                    if (dbDeviceStatus != null)
                    {
                        // The status row is keyed by the device address, as UpdateDeviceStatus
                        // keys it, so one device keeps one status row.
                        dbDeviceStatus.Id = dbDevice.Id;
                        dbDevice.DeviceStatus = dbDeviceStatus;
                    }

                    // update: true makes the add an upsert on the device key: an existing row with
                    // the same address is overwritten, and a new address inserts a row.
                    realm.Add(dbDevice, update: true);
                });
            }
        }

        /// <summary>
        /// Public entry point that wraps the shared re-keying logic in its own write transaction.
        /// The migration calls the private overload directly because it already runs inside the
        /// migration's write.
        /// </summary>
        public void UpdateDeviceAddress(string bleId, string deviceAddress)
        {
            using (var realm = Realm)
            {
                realm.Write(() => {
                    UpdateDeviceAddress(realm, bleId, deviceAddress);
                });
            }
        }

        /// <summary>
        /// Must run inside a write transaction. It moves the row keyed by id to a new row keyed by
        /// deviceAddress, copying the scalar fields from the old row. The configuration is taken
        /// from the target row when one already exists, otherwise from the old row. For example,
        /// with rows "X" and "A" and a call of (X, A), the new "A" row keeps A's configuration and
        /// everything else from X. The flag is stored on the new row; the migration passes false.
        /// </summary>
        void UpdateDeviceAddress(Realm realm, string id, string deviceAddress, bool deviceAddressUpdated = true)
        {
            var oldItem = realm.Find<DbDevice>(id);
            var oldConfiguration = oldItem.Configuration;
            var newItem = realm.Find<DbDevice>(deviceAddress);
            if (newItem != null)
            {
                oldConfiguration = newItem.Configuration;
            }

            var dbDevice = new DbDevice
            {
                Id = deviceAddress,
                Name = oldItem.Name,
                BleId = oldItem.BleId ?? id,
                FirmwareVersion = oldItem.FirmwareVersion,
                IsRemember = oldItem.IsRemember,
                PinCode = oldItem.PinCode,
                ConfigurationUpdateTime = oldItem.ConfigurationUpdateTime,
                DeviceAddressUpdated = deviceAddressUpdated,
                EventLastUpdate = oldItem.EventLastUpdate,
                LastConnectedTime = oldItem.LastConnectedTime,
                MetricLastUpdate = oldItem.MetricLastUpdate,
                Configuration = oldConfiguration,
                DeviceStatus = oldItem.DeviceStatus
            };

            // The old row's events, index ranges, metrics and latest logs are moved to the new row.
            var events = oldItem.Events.ToList();
            // The child collections are copied into plain lists before the old row is removed,
            // because a removed object's lists can no longer be read.
            var eventIndexes = oldItem.EventIndexes.ToList();
            var metricCounters = oldItem.MetricCounters.ToList();
            var metricHistograms = oldItem.MetricHistograms.ToList();
            var latestLogs = oldItem.LatestLogs.ToList();

            // Both rows are removed before the add, because adding with update: false throws when
            // the key is already taken; when the new key is the old id they are the same row.
            if (newItem != null && deviceAddress != id)
            {
                realm.Remove(newItem);
            }
            // When deviceAddress equals id, newItem and oldItem are the same row, so it is removed
            // only here.
            realm.Remove(oldItem);

            realm.Add(dbDevice, update: false);
            // Each child object is relinked to the new row after that row is added, so none keeps
            // pointing at the removed device.
            events.ForEach(x => x.Device = dbDevice);
            eventIndexes.ForEach(x => x.Device = dbDevice);
            metricCounters.ForEach(x => x.Device = dbDevice);
            metricHistograms.ForEach(x => x.Device = dbDevice);
            latestLogs.ForEach(x => x.Device = dbDevice);
        }

        /// <summary>
        /// The status is written with the device address as its key, so repeated calls overwrite
        /// the device's single status row. The device's LastConnectedTime is also stamped with the
        /// current UTC time.
        /// </summary>
        public void UpdateDeviceStatus(string deviceAddress, DeviceStatusModel deviceStatus)
        {
            DbDeviceStatus status;
            DbDevice device;
            using (var realm = Realm)
            {
                device = realm.Find<DbDevice>(deviceAddress.ToString());
                status = Mapper.Map<DbDeviceStatus>(deviceStatus);
                realm.Write(() =>
                {
                    status.Id = deviceAddress.ToString();
                    status.Device = device;
                    device.LastConnectedTime = DateTimeOffset.UtcNow;
                    // realm.Add returns the managed status object, and that object is what the
                    // device's link is set to.
                    device.DeviceStatus = realm.Add(status, update: true);
                });
            }
        }

        /// <summary>
        /// Forgetting only clears IsRemember, so the device row, its events and its metrics stay
        /// stored. The device drops out of GetKnownDevices and GetDevicesForConfiguration, but
        /// GetDevice and the event and metric readers still find it. An unknown address does
        /// nothing.
        /// </summary>
        public void ForgetDevice(string deviceAddress)
        {
            using (var realm = Realm)
            {
                var device = realm.Find<DbDevice>(deviceAddress.ToString());
                if (device != null)
                {
                    realm.Write(() =>
                    {
                        device.IsRemember = false;
                    });
                }
            }
        }

        public List<DeviceModel> GetDevicesForConfiguration(Guid configurationId)
        {
            using (var realm = Realm)
            {
                // Configurations are keyed by the Guid's string form, so the lookup matches only
                // keys stored in that same format.
                var configuration = realm.Find<DbConfiguration>(configurationId.ToString());
                if (configuration != null)
                {
                    // Only remembered devices are returned; an unknown configuration id yields an
                    // empty list rather than null.
                    var devices = configuration.Devices.Where(x => x.IsRemember).ToList().Select(Mapper.Map<DbDevice, DeviceModel>).ToList();
                    return devices;
                }
                return new List<DeviceModel>();
            }
        }

        public DeviceModel GetDevice(string deviceId)
        {
            using (var realm = Realm)
            {
                var dbDevice = realm.Find<DbDevice>(deviceId);
                if (dbDevice != null)
                {
                    return Mapper.Map<DbDevice, DeviceModel>(dbDevice);
                }
                // Unlike FindDeviceByBleId, which returns null, a missing device here is reported
                // by throwing KeyNotFoundException.
                throw new KeyNotFoundException();
            }
        }

        public DeviceModel FindDeviceByBleId(Guid bleId)
        {
            using (var realm = Realm)
            {
                var id = bleId.ToString();
                // BleId is compared as an exact string against Guid.ToString(), the lowercase
                // hyphenated form, so stored BleIds in any other text form are not matched.
                var dbDevice = realm.All<DbDevice>().FirstOrDefault(x => x.BleId == id);
                if (dbDevice != null)
                {
                    return Mapper.Map<DbDevice, DeviceModel>(dbDevice);
                }
                return null;
            }
        }

        /// <summary>
        /// This and the next three updaters share one pattern: find the device by address, change
        /// one field in a write, and do nothing when the address is unknown.
        /// </summary>
        public void UpdatePin(string deviceAddress, string pinCode)
        {
            using (var realm = Realm)
            {
                var device = realm.Find<DbDevice>(deviceAddress);
                if (device != null)
                {
                    realm.Write(() =>
                    {
                        device.PinCode = pinCode;
                    });
                }
            }
        }

        public void UpdateFriendlyName(string deviceAddress, string name)
        {
            using (var realm = Realm)
            {
                var device = realm.Find<DbDevice>(deviceAddress);
                if (device != null)
                {
                    realm.Write(() =>
                    {
                        device.Name = name;
                    });
                }
            }
        }

        public void UpdateFirmwareVersion(string deviceAddress, FirmwareVersion firmwareVersion)
        {
            using (var realm = Realm)
            {
                var device = realm.Find<DbDevice>(deviceAddress);
                if (device != null)
                {
                    // The version is formatted before the write so that only the field assignment
                    // runs inside the transaction; GetFirmwareVersion parses it back with
                    // FirmwareVersion.FromString.
                    var firmware = firmwareVersion.ToString();
                    realm.Write(() =>
                    {
                        device.FirmwareVersion = firmware;
                    });
                }
            }
        }

        public void UpdateDeviceConfigurationChanged(string deviceAddress, string configurationChangeTime)
        {
            using (var realm = Realm)
            {
                var device = realm.Find<DbDevice>(deviceAddress);
                if (device != null)
                {
                    realm.Write(() =>
                    {
                        device.ConfigurationUpdateTime = configurationChangeTime;
                    });
                }
            }
        }

        public ShortcutConfigurationModel GetDeviceConfiguration(string deviceAddress)
        {
            using (var realm = Realm)
            {
                var device = realm.Find<DbDevice>(deviceAddress);
                if (device != null)
                {
                    // Returns the mapping of the device's linked configuration; null is returned
                    // when the device itself is missing.
                    return Mapper.Map<DbConfiguration, ShortcutConfigurationModel>(device.Configuration);
                }
                return null;
            }
        }

        public List<ShortcutConfigurationModel> ListConfigurations()
        {
            using (var realm = Realm)
            {
                // Sorting is done in memory after AsEnumerable, ordinal by the default string
                // comparer on ConfigurationName, and mapping completes before dispose.
                return realm.All<DbConfiguration>().AsEnumerable().OrderBy(x => x.ConfigurationName).ToList().Select(Mapper.Map<ShortcutConfigurationModel>).ToList();
            }
        }

        public bool AnyConfigurationExists()
        {
            using (var realm = Realm)
            {
                return realm.All<DbConfiguration>().Any();
            }
        }

        public ShortcutConfigurationModel GetConfiguration(string id)
        {
            using (var realm = Realm)
            {
                return Mapper.Map<ShortcutConfigurationModel>(realm.Find<DbConfiguration>(id));
            }
        }

        /// <summary>
        /// Without update, adding a configuration whose key already exists throws; with update set,
        /// the existing row is overwritten.
        /// </summary>
        public void SaveConfiguration(ShortcutConfigurationModel configuration, bool update = false)
        {
            using (var realm = Realm)
            {
                realm.Write(() =>
                {
                    var dbConfiguration = Mapper.Map<DbConfiguration>(configuration);
                    realm.Add(dbConfiguration, update: update);

                    // Fields are appended to the now-managed configuration inside the same
                    // transaction, so the configuration and its fields are saved together or not
                    // at all.
                    foreach (var field in configuration.Fields)
                    {
                        dbConfiguration.Fields.Add(Mapper.Map<DbConfigurationField>(field));
                    }
                });
            }
        }

        /// <summary>
        /// The lookup and the removal run in the same write; an unknown id does nothing.
        /// </summary>
        public void DeleteConfiguration(string id)
        {
            using (var realm = Realm)
            {
                realm.Write(() =>
                {
                    var configuration = realm.Find<DbConfiguration>(id);
                    if (configuration != null)
                    {
                        realm.Remove(configuration);
                    }
                });
            }
        }

        /// <summary>
        /// Checks whether any other configuration already uses the name, ignoring letter case and
        /// the surrounding spaces of the input. The configuration with the given id is excluded, so
        /// keeping one's own name while editing is not a clash. For example, " Home " against a
        /// stored "home" returns true. The ToList moves the lowercase comparison into memory, and
        /// stored names are lowercased but not trimmed.
        /// </summary>
        public bool ConfigurationNameWithNameExists(Guid id, string configurationName)
        {
            using (var realm = Realm)
            {
                string configurationId = id.ToString();
                var trimmedConfigurationName = configurationName.Trim().ToLower();
                return realm.All<DbConfiguration>().Where(x => x.ConfigurationId != configurationId).ToList().Any(x => x.ConfigurationName.ToLower() == trimmedConfigurationName);
            }
        }

        public SettingsModel GetSettings()
        {
            using (var realm = Realm)
            {
                // Settings live in a single row with key 1; when it is absent the defaults come
                // from SettingsModel.GetDefault and are not written back.
                var settings = realm.Find<DbSettings>(1);
                if (settings != null)
                {
                    return Mapper.Map<SettingsModel>(settings);
                }
                return SettingsModel.GetDefault();
            }
        }

        public void SaveSettings(SettingsModel settings)
        {
            DbSettings dbSettings;
            using (var realm = Realm)
            {
                dbSettings = Mapper.Map<DbSettings>(settings);

                realm.Write(() =>
                {
                    // An upsert, so the next GetSettings sees this data only if the mapped object
                    // carries key 1.
                    realm.Add(dbSettings, update: true);
                });
            }
        }

        public FirmwareVersion GetFirmwareVersion()
        {
            using (var realm = Realm)
            {
                var firmware = realm.Find<DbFirmwareUpdate>(1);
                // With no stored image this returns a default-constructed FirmwareVersion instead
                // of null.
                return firmware != null ? FirmwareVersion.FromString(firmware.Version) : new FirmwareVersion();
            }
        }

        /// <summary>
        /// The single firmware row always has key 1, so each call replaces the stored version and
        /// image; the bool argument is the update flag.
        /// </summary>
        public void UpdateFirmware(FirmwareVersion version, byte[] firmware)
        {
            DbFirmwareUpdate dbFirmware;
            using (var realm = Realm)
            {
                dbFirmware = new DbFirmwareUpdate
                {
                    Id = 1,
                    Version = version.ToString(),
                    FirmwareUpdate = firmware,
                };

                realm.Write(() =>
                {
                    realm.Add(dbFirmware, true);
                });
            }
        }

        public byte[] GetFirmware()
        {
            using (var realm = Realm)
            {
                // Returns null when no firmware has been stored.
                return realm.Find<DbFirmwareUpdate>(1)?.FirmwareUpdate;
            }
        }

        /// <summary>
        /// Unlike the device updaters, this and the event and metric readers below dereference the
        /// found device directly, so an unknown address throws instead of returning an empty
        /// result.
        /// </summary>
        public bool AreAnyEventsExist(string deviceAddress)
        {
            using (var realm = Realm)
            {
                var device = realm.Find<DbDevice>(deviceAddress);
                return device.Events.Any();
            }
        }

        /// <summary>
        /// Instance kept open by ObserveEvents so the live collection it returns stays valid; only
        /// EndObserveEvents disposes it.
        /// </summary>
        Realm _eventRealm;

        public List<DeviceEventModel> GetAllEvents(string deviceAddress)
        {
            using (var realm = Realm)
            {
                var device = realm.Find<DbDevice>(deviceAddress);
                // Materialising to a list before mapping keeps the mapper on in-memory objects;
                // the result runs newest first.
                return device.Events.OrderByDescending(x => x.DateTime).ToList()
                    .Select(Mapper.Map<DbDeviceEvent, DeviceEventModel>).ToList();
            }
        }

        public List<DeviceEventModel> GetAllLastEvents(string deviceAddress, int count)
        {
            using (var realm = Realm)
            {
                var result = new List<DeviceEventModel>();
                var device = realm.Find<DbDevice>(deviceAddress);
                var orderedEvents = device.Events.OrderByDescending(x => x.DateTime);
                int counter = 0;
                // Maps events newest first and stops once 400 models have been collected, so at
                // most 400 are returned.
                foreach (var item in orderedEvents)
                {
                    result.Add(Mapper.Map<DbDeviceEvent, DeviceEventModel>(item));
                    counter++;
                    if (counter >= 400)
                    {
                        break;
                    }
                }

                return result;
            }
        }
        
        /// <summary>
        /// Returns a live, newest-first collection that the caller can watch for changes. It stays
        /// valid only while _eventRealm is open, so a new call disposes the previous instance and
        /// with it any collection handed out before.
        /// </summary>
        public IRealmCollection<DbDeviceEvent> ObserveEvents(string deviceAddress, bool isFiltered, DateTime startDate,
            DateTime endDate, List<DiagnosticsEventType> types)
        {
            EndObserveEvents();
            _eventRealm = Realm;
            // Enum values are cast to their integer codes because the In filter matches against
            // the stored integer Type property.
            var list = types.Cast<int>().ToList();
            var device = _eventRealm.Find<DbDevice>(deviceAddress);

            var result = (IQueryable<DbDeviceEvent>)(device.Events);
            if (isFiltered)
            {
                result = result.In("Type", list);
                // The date filter applies only when both bounds are set. Adding one day makes the
                // end inclusive of the whole end day: an end of midnight on a given day moves the
                // cut-off to the next midnight.
                if (startDate != DateTime.MinValue && endDate != DateTime.MaxValue)
                {
                    endDate = endDate.AddDays(1);
                    result = result.Where(x => x.DateTime >= startDate && x.DateTime < endDate);
                }
            }
            // The as cast yields the ordered query as Realm's collection type.
            return result.OrderByDescending(x => x.DateTime) as IRealmCollection<DbDeviceEvent>;
        }

        public void ClearEvents(string deviceAddress)
        {
            using (var realm = Realm)
            {
                // Events and index ranges are removed in one transaction, so the stored events and
                // the stored ranges of received indexes are cleared together.
                realm.Write(() =>
                {
                    var events = realm.Find<DbDevice>(deviceAddress).Events;
                    realm.RemoveRange(events);
                    var eventIndexes = realm.Find<DbDevice>(deviceAddress).EventIndexes;
                    realm.RemoveRange(eventIndexes);
                });
            }
        }

        public void EndObserveEvents()
        {
            _eventRealm?.Dispose();
            _eventRealm = null;
        }

        /// <summary>
        /// Adds only events whose AbsoluteIndex is not already stored and returns all stored events
        /// plus the added ones as models. Each new event is added to existingEvents at once, so
        /// duplicates within the same batch are skipped too. For example, stored indexes 1 and 2
        /// with incoming 2, 3, 3 save a single event 3. With an empty batch it returns the stored
        /// events without touching EventLastUpdate or the index ranges.
        /// </summary>
        public List<DeviceEventModel> SaveEvents(string deviceAddress, List<DeviceEventModel> events, List<Range> indexes)
        {
            // The timestamp is taken before the database work starts and stamped on
            // EventLastUpdate inside the write.
            var dateTime = DateTimeOffset.UtcNow;
            DbDevice device;
            List<DeviceEventModel> existingEvents;
            using (var realm = Realm)
            {
                device = realm.Find<DbDevice>(deviceAddress);
                existingEvents = device.Events.ToList().Select(Mapper.Map<DeviceEventModel>).ToList();

                if (!events.Any())
                {
                    return existingEvents;
                }

                realm.Write(() =>
                {
                    foreach (var newDeviceEvent in events)
                    {
                        if (!existingEvents.Any(x => newDeviceEvent.AbsoluteIndex == x.AbsoluteIndex))
                        {
                            existingEvents.Add(newDeviceEvent);
                            var realmEvent = Mapper.Map<DbDeviceEvent>(newDeviceEvent);
                            realmEvent.Device = device;
                            realm.Add(realmEvent, update: false);
                        }
                        //else - all event already exist, so no need to record them!
                    }
                    device.EventLastUpdate = dateTime;
                });

                // The index ranges are merged after the events have been committed, in a separate
                // instance and transaction of their own.
                SaveEventIndexes(deviceAddress, indexes);

                return existingEvents;
            }
        }

        /// <summary>
        /// Combines the stored ranges with the new ones through IndexRangeHelper.Join, then
        /// replaces every stored range row with the joined result under new random keys. Any
        /// exception is written to the console and rethrown to the caller.
        /// </summary>
        public void SaveEventIndexes(string deviceAddress, List<Range> indexes)
        {
            try
            {
                IQueryable<DbEventIndexRange> dbRanges;
                List<Range> newRanges;
                DbDevice device;
                using (var realm = Realm)
                {
                    device = realm.Find<DbDevice>(deviceAddress);
                    dbRanges = device.EventIndexes;
                    // The stored ranges are copied into plain Range values before the write,
                    // because RemoveRange below deletes the objects the query returns.
                    var ranges = new List<Range>(dbRanges.ToList().Select(x => new Range(x.StartIndex, x.EndIndex)));
                    ranges.AddRange(indexes);
                    newRanges = IndexRangeHelper.Join(ranges);

                    realm.Write(() =>
                    {
                        realm.RemoveRange(dbRanges);
                        foreach (var newIndex in newRanges)
                        {
                            var id = System.Guid.NewGuid().ToString();
                            var dbIndex = new DbEventIndexRange()
                            {
                                Device = device,
                                StartIndex = newIndex.StartIndex,
                                EndIndex = newIndex.EndIndex,
                                Id = id
                            };
                            realm.Add(dbIndex, update: false);
                        }
                    });
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }
        }

        public List<Range> GetEventIndexes(string deviceAddress)
        {
            using (var realm = Realm)
            {
                var device = realm.Find<DbDevice>(deviceAddress);
                var dbRanges = device.EventIndexes;
                return dbRanges.ToList().Select(x => new Range(x.StartIndex, x.EndIndex)).ToList();
            }
        }

        public List<DeviceMetricCounterModel> GetMetricCounters(string deviceAddress)
        {
            using (var realm = Realm)
            {
                var device = realm.Find<DbDevice>(deviceAddress);
                // Counters are returned in stored order without sorting.
                return device.MetricCounters.ToList().Select(x => Mapper.Map<DeviceMetricCounterModel>(x)).ToList();
            }
        }

        /// <summary>
        /// Replaces the device's whole counter set: existing counters are removed and the mapped
        /// ones are added in one transaction, then MetricLastUpdate is stamped with the time taken
        /// at entry.
        /// </summary>
        public void SaveMetricCounters(string deviceAddress, List<DeviceMetricCounterModel> metricCounters)
        {
            var dateTime = DateTimeOffset.UtcNow;
            DbDevice device;
            IEnumerable<DbMetricCounter> dbMetricCounters;
            using (var realm = Realm)
            {
                device = realm.Find<DbDevice>(deviceAddress);
                // A lazy Select, so mapping runs during the foreach inside the write, and the
                // sequence is enumerated only once.
                dbMetricCounters = metricCounters.Select(x => Mapper.Map<DbMetricCounter>(x));

                realm.Write(() =>
                {
                    if(device.MetricCounters != null && device.MetricCounters.Any())
                    {
                        realm.RemoveRange(device.MetricCounters);
                    }

                    foreach (var metricCounter in dbMetricCounters)
                    {
                        metricCounter.Device = device;
                        // update: true lets a counter whose key is still present overwrite it
                        // instead of throwing.
                        realm.Add(metricCounter, update: true);
                    }
                    device.MetricLastUpdate = dateTime;
                });
            }
        }

        public List<DeviceHistogramItemModel> GetMetricHistogram(string deviceAddress)
        {
            using (var realm = Realm)
            {
                var device = realm.Find<DbDevice>(deviceAddress);
                return device.MetricHistograms.ToList().Select(x => Mapper.Map<DeviceHistogramItemModel>(x)).ToList();
            }
        }

        /// <summary>
        /// Replaces the device's histogram items the same way SaveMetricCounters replaces counters,
        /// but without stamping an update time.
        /// </summary>
        public void SaveMetricHistogram(string deviceAddress, List<DeviceHistogramItemModel> metricHistogram)
        {
            DbDevice device;
            IEnumerable<DbMetricHistogram> dbMetricHistogram;
            using (var realm = Realm)
            {
                device = realm.Find<DbDevice>(deviceAddress);
                dbMetricHistogram = metricHistogram.Select(x => Mapper.Map<DbMetricHistogram>(x));

                realm.Write(() =>
                {
                    if (device.MetricHistograms != null && device.MetricHistograms.Any())
                    {
                        realm.RemoveRange(device.MetricHistograms);
                    }

                    foreach (var metricHist in dbMetricHistogram)
                    {
                        metricHist.Device = device;
                        realm.Add(metricHist, update: true);
                    }
                });
            }
        }

        public List<LatestLogEntryModel> GetLatestEvents(string deviceAddress)
        {
            using (var realm = Realm)
            {
                var device = realm.Find<DbDevice>(deviceAddress);
                return device.LatestLogs.ToList().Select(Mapper.Map<LatestLogEntryModel>).ToList();
            }
        }
        /// <summary>
        /// Replaces the device's latest log entries. They are added with update: false, so two
        /// entries with the same key in one batch make the add throw and roll back the whole write.
        /// </summary>
        public void SaveLatestEvents(string deviceAddress, List<LatestLogEntryModel> latestEvents)
        {
            DbDevice device;
            IEnumerable<DbLatestLogEntry> dbLatestLogs;
            using (var realm = Realm)
            {
                device = realm.Find<DbDevice>(deviceAddress);
                dbLatestLogs = latestEvents.Select(Mapper.Map<DbLatestLogEntry>);

                realm.Write(() =>
                {
                    if (device.LatestLogs != null && device.LatestLogs.Any())
                    {
                        realm.RemoveRange(device.LatestLogs);
                    }

                    foreach (var dbLatestLog in dbLatestLogs)
                    {
                        dbLatestLog.Device = device;
                        realm.Add(dbLatestLog, update: false);
                    }
                });
            }
        }

        /// <summary>
        /// This and the six counters below each add value to one field of the single usage row,
        /// which GetUsageData creates on first use. A negative value subtracts.
        /// </summary>
        public void AddConnectionsToDevicesCount(int value)
        {
            DbUsageData usageData;
            using (var realm = Realm)
            {
                usageData = GetUsageData(realm);
                realm.Write(() =>
                {
                    usageData.ConnectionsToDevicesCount += value;
                });
            }
        }

        public void BluetoothConnectionTime(int value)
        {
            DbUsageData usageData;
            using (var realm = Realm)
            {
                usageData = GetUsageData(realm);
                realm.Write(() =>
                {
                    usageData.BluetoothConnectionTime += value;
                });
            }
        }

        public void ConfigurationScreensTimeSpent(int value)
        {
            DbUsageData usageData;
            using (var realm = Realm)
            {
                usageData = GetUsageData(realm);
                realm.Write(() =>
                {
                    usageData.ConfigurationScreensTimeSpent += value;
                });
            }
        }

        public void DeviceDetailsScreenTimeSpent(int value)
        {
            DbUsageData usageData;
            using (var realm = Realm)
            {
                usageData = GetUsageData(realm);
                realm.Write(() =>
                {
                    usageData.DeviceDetailsScreenTimeSpent += value;
                });
            }
        }

        public void EventLogRefreshCount(int value)
        {
            DbUsageData usageData;
            using (var realm = Realm)
            {
                usageData = GetUsageData(realm);
                realm.Write(() =>
                {
                    usageData.EventLogRefreshCount += value;
                });
            }
        }

        public void MetricsRefreshCount(int value)
        {
            DbUsageData usageData;
            using (var realm = Realm)
            {
                usageData = GetUsageData(realm);
                realm.Write(() =>
                {
                    usageData.MetricsRefreshCount += value;
                });
            }
        }

        public void AppLaunchCount(int value)
        {
            DbUsageData usageData;
            using (var realm = Realm)
            {
                usageData = GetUsageData(realm);
                realm.Write(() =>
                {
                    usageData.AppLaunchCount += value;
                });
            }
        }

        /// <summary>
        /// Maps the first usage row without creating one, so before any counter has been recorded
        /// it maps null.
        /// </summary>
        public UsageDataModel GetUsageData()
        {
            using (var realm = Realm)
            {
                return Mapper.Map<UsageDataModel>(realm.All<DbUsageData>().FirstOrDefault());
            }
        }

        /// <summary>
        /// Returns the one usage row in the given instance, creating it in its own write when
        /// missing. It must therefore be called outside a write transaction, which is why callers
        /// invoke it before opening theirs.
        /// </summary>
        private DbUsageData GetUsageData(Realm realm)
        {
            var data = realm.All<DbUsageData>().FirstOrDefault();
            if (data == null)
            {
                data = new DbUsageData();
                realm.Write(() =>
                {
                    realm.Add(data);
                });
            }
            return data;
        }

        /// <summary>
        /// Resets every counter to zero in place and keeps the row; the history rows are not
        /// touched.
        /// </summary>
        public void Clear()
        {
            using (var realm = Realm)
            {
                var usageData = GetUsageData(realm);

                realm.Write(() =>
                {
                    usageData.ConnectionsToDevicesCount = 0;
                    usageData.BluetoothConnectionTime = 0;
                    usageData.ConfigurationScreensTimeSpent = 0;
                    usageData.DeviceDetailsScreenTimeSpent = 0;
                    usageData.EventLogRefreshCount = 0;
                    usageData.MetricsRefreshCount = 0;
                    usageData.AppLaunchCount = 0;
                });
            }
        }

        /// <summary>
        /// Stores the whole model as JSON under a new random key. For every history type except
        /// Events, the device's earlier rows of the same type are removed in the same transaction,
        /// so at most one such row remains per device and type while event history accumulates.
        /// </summary>
        public void AddUsageDataHistory(UsageDataHistoryModel model)
        {
            string deviceId = model.Id.ToString();
            var dataHistory = new DbUsageDataHistory
            {
                Id = System.Guid.NewGuid().ToString(),
                DataToSend = JsonConvert.SerializeObject(model),
                DeviceId = deviceId,
                Firmware = model.Firmware,
                DataHistoryType = (int)model.HistoryType,
            };

            using (var realm = Realm)
            {
                var existingItems = new List<DbUsageDataHistory>();
                //for non-event history data, delete all of the previous data
                if (model.HistoryType != DataHistoryType.Events)
                {
                    existingItems = realm.All<DbUsageDataHistory>().Where(x =>
                        x.DeviceId == deviceId && x.DataHistoryType == dataHistory.DataHistoryType).ToList();
                }
                realm.Write(() =>
                {
                    foreach (var existingItem in existingItems)
                    {
                        realm.Remove(existingItem);
                    }
                    realm.Add(dataHistory, update: false);
                });
            }
        }

        /// <summary>
        /// The dictionary keys are the row keys, which is the id DeleteUsageDataHistory expects;
        /// the values are rebuilt from the stored JSON.
        /// </summary>
        public Dictionary<string, UsageDataHistoryModel> GetUsageDataHistory()
        {
            using (var realm = Realm)
            {
                return realm.All<DbUsageDataHistory>().ToList()
                    .ToDictionary(k => k.Id, x => JsonConvert.DeserializeObject<UsageDataHistoryModel>(x.DataToSend));
            }
        }

        public void DeleteUsageDataHistory(string id)
        {
            using (var realm = Realm)
            {
                var item = realm.Find<DbUsageDataHistory>(id);
                realm.Write(() =>
                {
                    realm.Remove(item);
                });
            }
        }

        /// <summary>
        /// Removes every history row for the device and type, including event history, in a single
        /// transaction.
        /// </summary>
        public void ClearDataHistory(string deviceId, DataHistoryType dataHistoryType)
        {
            using (var realm = Realm)
            {
                var type = (int)dataHistoryType;
                var existingItems = realm.All<DbUsageDataHistory>().Where(x =>
                    x.DeviceId == deviceId && x.DataHistoryType == type).ToList();
                realm.Write(() =>
                {
                    foreach (var existingItem in existingItems)
                    {
                        realm.Remove(existingItem);
                    }
                });
            }
        }
    }
}
