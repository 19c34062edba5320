// Stand-in for MvvmCross (application and app start): the application object the host initializes
// and the app start it resolves to navigate to the first view model.
using System.Threading.Tasks;
using MvvmCross.Navigation;

namespace MvvmCross.ViewModels
{
    public interface IMvxApplication
    {
        void Initialize();
    }

    public abstract class MvxApplication : IMvxApplication
    {
        public virtual void Initialize()
        {
        }

        /// <summary>
        /// Registers IMvxAppStart as a singleton built with constructor injection on first resolve.
        /// </summary>
        protected void RegisterCustomAppStart<TAppStart>() where TAppStart : class, IMvxAppStart
        {
            var ioc = Mvx.IoCProvider;
            ioc.RegisterSingleton<IMvxAppStart>(() => ioc.IoCConstruct<TAppStart>());
        }
    }

    public interface IMvxAppStart
    {
        void Start(object hint = null);
        Task StartAsync(object hint = null);
        bool IsStarted { get; }
    }

    public abstract class MvxAppStart : IMvxAppStart
    {
        protected readonly IMvxNavigationService NavigationService;

        protected MvxAppStart(IMvxApplication application, IMvxNavigationService navigationService)
        {
            NavigationService = navigationService;
        }

        public bool IsStarted { get; private set; }

        public void Start(object hint = null)
        {
            StartAsync(hint).GetAwaiter().GetResult();
        }

        public async Task StartAsync(object hint = null)
        {
            await NavigateToFirstViewModel(hint);
            IsStarted = true;
        }

        protected abstract Task NavigateToFirstViewModel(object hint = null);
    }
}
