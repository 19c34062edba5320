/*
 * Sets up the shared app: it builds object mappings, fills the MvvmCross container, starts a
 * firmware check, installs the custom start that picks the first screen, applies the stored
 * culture and reports usage. IocRegister has to run before the later steps, because each of them
 * resolves services from the container. UpdateFirmware and SendUsageData are not awaited, and each
 * catches and logs its own errors.
 */
using Led.Common.Helper;
using Led.Common.Interfaces;
using Led.Common.Model.Ble;
using Led.Common.Model.Manager;
using Led.Common.Service;
using Led.Common.Resources;
using MvvmCross;
using MvvmCross.Logging;
using MvvmCross.Localization;
using MvvmCross.Plugin.ResxLocalization;
using MvvmCross.ViewModels;
using System;
using System.Threading.Tasks;

namespace Led.Common
{
    public class App : MvxApplication
    {
        /// <summary>
        /// LedAppStart reads this and logs whether it is set when it chooses the first screen.
        /// </summary>
        public static ShareAppInfoModel AppShareInfo { get; set; }
        public static bool OpenedFromFileOnActiveApp { get; set; }

        public override void Initialize()
        {
            base.Initialize();

            MapperService.CreateMaps();
            // This must come before UpdateFirmware, the culture setup and SendUsageData, because
            // they all resolve services that are registered here.
            IocRegister();

            UpdateFirmware();
            RegisterCustomAppStart<LedAppStart>();

            CultureHelper.SetCurrentCulture(Mvx.IoCProvider.Resolve<ICommonDbService>());

            SendUsageData();
        }

        private void IocRegister()
        {
            // One DbService instance backs all five database interfaces and the configuration
            // manager, so data written through one of them is seen through the others.
            var dbService = new DbService();

            Mvx.IoCProvider.RegisterSingleton<IDeviceDbService>(dbService);
            Mvx.IoCProvider.RegisterSingleton<IConfigurationDbService>(dbService);
            Mvx.IoCProvider.RegisterSingleton<ICommonDbService>(dbService);
            Mvx.IoCProvider.RegisterSingleton<IDiagnosticsDbService>(dbService);
            Mvx.IoCProvider.RegisterSingleton<IDataUsageDbService>(dbService);
            Mvx.IoCProvider.RegisterSingleton<IConfigurationManager>(new ConfigurationManager(dbService));
            // RegisterType creates a new AwsS3Service on each resolve, unlike the singletons
            // around it.
            Mvx.IoCProvider.RegisterType<IRemoteStorageService, AwsS3Service>();
            // The factory runs once, on first resolve, so this SettingsModel holds the settings
            // that are stored at that moment.
            Mvx.IoCProvider.RegisterSingleton<SettingsModel>(() => dbService.GetSettings());

            Mvx.IoCProvider.RegisterSingleton<IMvxTextProvider>(new MvxResxTextProvider(StringRes.ResourceManager));

            Mvx.IoCProvider.RegisterType<IUsageDataRemoteService, UsageDataRemoveService>();

            // The adapter, BLE radio, permissions and logger are resolved right away, so they must
            // already be registered. The single BleService then serves both BLE interfaces.
            var bleService = new BleService(Mvx.IoCProvider.Resolve<Plugin.BLE.Abstractions.Contracts.IAdapter>(),
            Mvx.IoCProvider.Resolve<Plugin.BLE.Abstractions.Contracts.IBluetoothLE>(),
            Mvx.IoCProvider.Resolve<Plugin.Permissions.Abstractions.IPermissions>(),
            Mvx.IoCProvider.Resolve<IMvxLog>());
            Mvx.IoCProvider.RegisterSingleton<IBleService>(() => bleService);
            Mvx.IoCProvider.RegisterSingleton<IBleDeviceInfoService>(() => bleService);
            Mvx.IoCProvider.RegisterType<IBleHelper, BleHelper>();
        }

        private async void UpdateFirmware()
        {
            var logger = Mvx.IoCProvider.Resolve<IMvxLog>();
            try
            {
                var storageService = Mvx.IoCProvider.Resolve<IRemoteStorageService>();
                var dbService = Mvx.IoCProvider.Resolve<ICommonDbService>();
                var version = dbService.GetFirmwareVersion();
                var remoteFirmwareVersion = await storageService.ReadFirmwareVersion();
                // The download runs only when the bucket has an object and the version parsed from
                // its key is above the stored one. An empty bucket yields null and leaves the
                // stored firmware unchanged.
                if ((remoteFirmwareVersion != null) && (remoteFirmwareVersion.Item1 > version))
                {
                    byte[] data = await storageService.DownloadLastUpdate(remoteFirmwareVersion.Item2);
                    dbService.UpdateFirmware(remoteFirmwareVersion.Item1, data);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged rather than rethrown, because an exception escaping an async
                // void method is raised on the synchronization context instead of reaching a
                // caller.
                logger.Error("UpdateFirmware " + ex.Message);
                if (ex.InnerException != null)
                    logger.Error("UpdateFirmware " + ex.InnerException.Message);
            }
        }

        async Task SendUsageData()
        {
            var dataUsageDbService = Mvx.IoCProvider.Resolve<IDataUsageDbService>();
            var deviceDbService = Mvx.IoCProvider.Resolve<IDeviceDbService>();
            var userDeviceInfoService = Mvx.IoCProvider.Resolve<IUserDeviceInfoService>();
            var logger = Mvx.IoCProvider.Resolve<IMvxLog>();

            // Nothing awaits this method, so a failed send is logged here and the launch still
            // counted.
            try
            {
                var usageData = dataUsageDbService.GetUsageData();
                if (usageData != null)
                {
                    usageData.KnownControllersCount = deviceDbService.GetKnownDevices().Count;
                    usageData.Locale = userDeviceInfoService.Locale;
                    usageData.OSVersion = userDeviceInfoService.OsVersion;
                    usageData.DeviceId = userDeviceInfoService.DeviceId;

                    var usageDataRemoteService = Mvx.IoCProvider.Resolve<IUsageDataRemoteService>();
                    // The local record is cleared only after a successful send. If Send returns
                    // false, the record stays for a later launch.
                    if (await usageDataRemoteService.Send(usageData).ConfigureAwait(false))
                    {
                        dataUsageDbService.Clear();
                    }

                    await usageDataRemoteService.SendAll().ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                logger.Error("SendUsageData " + ex.Message);
            }
            dataUsageDbService.AppLaunchCount(1);
        }
    }
}
