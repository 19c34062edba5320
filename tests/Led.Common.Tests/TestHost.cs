using System;
using System.IO;
using System.Threading.Tasks;
using Led.Common.ViewModels;
using Led.Example;
using Xunit;

// The app keeps process-wide state (IoC, the device command queue, the mapper), as on the phone.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Led.Common.Tests
{
    static class TestHost
    {
        public static string NewDataFolder()
        {
            var dir = Path.Combine(Path.GetTempPath(), "led-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>The app started over a new data folder, past the terms of use, on My devices.</summary>
        public static async Task<HostSetup> StartOnMyDevices(string dataFolder = null)
        {
            var host = new HostSetup(dataFolder ?? NewDataFolder());
            await host.Start();
            (host.Presenter.Top as TermsOfUseViewModel)?.ConnectCommand.Execute();
            return host;
        }
    }
}
