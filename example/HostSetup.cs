using System.Threading.Tasks;
using Acr.UserDialogs;
using Led.Common;
using Led.Common.Interfaces;
using MvvmCross;
using MvvmCross.IoC;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Stubs;

namespace Led.Example
{
    /// <summary>
    /// Does on this machine what Android, MvvmCross's Android setup and Led.Droid's Setup do on the
    /// phone: a fresh IoC container, log, messenger, navigation with the host presenter, the
    /// registrations of Setup.InitializeFirstChance, then App.Initialize and the app start.
    /// </summary>
    public class HostSetup
    {
        public HostSetup(string dataDirectory)
        {
            StubSettings.DataDirectory = dataDirectory;
        }

        public HostPresenter Presenter { get; } = new HostPresenter();

        public StubUserDialogs Dialogs { get; } = new StubUserDialogs();

        public App App { get; private set; }

        static HostSetup _running;
        ProcessBluetoothLE _bluetooth;

        /// <summary>The end of this run's process: its screens are gone and its links drop.</summary>
        void End()
        {
            Presenter.EndProcess();
            _bluetooth?.End();
        }

        public async Task Start()
        {
            // A new process on the phone keeps nothing of an earlier start but what is on disk.
            _running?.End();
            _running = this;
            Realms.Realm.ForgetOpenStores();
            AutoMapper.Mapper.Reset();
            var ioc = MvxIoCProvider.Initialize();
            ioc.RegisterSingleton<IMvxLog>(new ConsoleLog());
            ioc.RegisterSingleton<IMvxMessenger>(new MvxMessengerHub());
            ioc.RegisterSingleton<IMvxNavigationService>(new MvxNavigationService(Presenter));

            var ble = _bluetooth = new ProcessBluetoothLE((StubBluetoothLE)CrossBluetoothLE.Current);
            ioc.RegisterSingleton<IBluetoothLE>(() => ble);
            ioc.RegisterSingleton<IAdapter>(() => ble);
            ioc.RegisterType<IPermissions, PermissionsImplementation>();
            ioc.RegisterSingleton<IUserDialogs>(Dialogs);
            ioc.RegisterType<IDateTimeFormatter, DateTimeFormatter>();
            ioc.RegisterType<IUserDeviceInfoService, UserDeviceInfoService>();
            ioc.RegisterType<IAnalyticsService, AnalyticsService>();
            ioc.RegisterType<IShareFileService, ShareFileService>();

            App = new App();
            ioc.RegisterSingleton<IMvxApplication>(App);
            App.Initialize();

            await ioc.Resolve<IMvxAppStart>().StartAsync();
        }
    }
}
