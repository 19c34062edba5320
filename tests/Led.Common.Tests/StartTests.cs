using System.Linq;
using System.Threading.Tasks;
using Led.Common.Interfaces;
using Led.Common.ViewModels;
using Led.Common.ViewModels.Devices;
using Led.Example;
using MvvmCross;
using Xunit;

namespace Led.Common.Tests
{
    public class StartTests
    {
        [Fact]
        public async Task First_start_asks_for_the_terms_and_a_restart_goes_to_my_devices()
        {
            var dataFolder = TestHost.NewDataFolder();

            var first = new HostSetup(dataFolder);
            await first.Start();
            var terms = Assert.IsType<TermsOfUseViewModel>(first.Presenter.Top);
            terms.ConnectCommand.Execute();
            Assert.IsType<MyDevicesViewModel>(first.Presenter.Top);
            Assert.DoesNotContain(first.Presenter.Stack, vm => vm is TermsOfUseViewModel);
            var settings = Mvx.IoCProvider.Resolve<ICommonDbService>().GetSettings();
            Assert.True(settings.TermsOfUseShown);
            Assert.Contains(settings.CurrentCulture, new[] { "en", "ru", "fr", "es" });

            var second = new HostSetup(dataFolder);
            await second.Start();
            Assert.Equal(new[] { typeof(MenuViewModel), typeof(MyDevicesViewModel) }, second.Presenter.Stack.Select(vm => vm.GetType()));
        }
    }
}
