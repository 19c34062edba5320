using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Led.Common;
using Led.Common.Model.Manager;
using Led.Common.ViewModels;
using Led.Common.ViewModels.Devices;
using Newtonsoft.Json;
using Plugin.BLE;
using Stubs;

namespace Led.Example
{
    /// <summary>
    /// Starts the app on this machine and prints each screen it shows. Usage:
    /// Led.Example [data folder] [--accept-terms] [--controllers N] [--open FILE]
    /// --controllers N puts N simulated controllers in range and, on My devices, lists what its
    /// first scan found. --open FILE opens a shared .galc file with the app, as SplashScreen does.
    /// </summary>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            var dataDirectory = args.Length > 0 && !args[0].StartsWith("--")
                ? args[0]
                : Path.Combine(Path.GetTempPath(), "led-example");
            Console.WriteLine($"data folder {dataDirectory}");

            var controllers = Array.IndexOf(args, "--controllers") >= 0 ? int.Parse(args[Array.IndexOf(args, "--controllers") + 1]) : 0;
            for (var number = 1; number <= controllers; number++)
            {
                ((StubBluetoothLE)CrossBluetoothLE.Current).Adapter.AddDevice(new SimulatedController(number));
            }

            if (Array.IndexOf(args, "--open") >= 0)
            {
                App.AppShareInfo = JsonConvert.DeserializeObject<ShareAppInfoModel>(File.ReadAllText(args[Array.IndexOf(args, "--open") + 1]));
            }

            var host = new HostSetup(dataDirectory);
            await host.Start();

            if (host.Presenter.Top is TermsOfUseViewModel terms && Array.IndexOf(args, "--accept-terms") >= 0)
            {
                terms.ConnectCommand.Execute();
            }

            // The import starts when My devices appears; its first dialog is printed as it is shown.
            for (var wait = 0; wait < 20 && App.AppShareInfo != null && host.Presenter.Top is MyDevicesViewModel; wait++)
            {
                await Task.Delay(250);
            }

            if (controllers > 0 && host.Presenter.Top is MyDevicesViewModel myDevices)
            {
                // The first scan takes 9 s, then each new controller is read.
                for (var wait = 0; wait < 60 && myDevices.NewDevices.Count(x => x.DisplayName != null) + myDevices.OnlineDevices.Devices.Count < controllers; wait++)
                {
                    await Task.Delay(500);
                }
                Console.WriteLine($"new: {string.Join(", ", myDevices.NewDevices.Select(x => x.Name))}");
                Console.WriteLine($"online: {string.Join(", ", myDevices.OnlineDevices.Devices.Select(x => x.Name))}");
                Console.WriteLine($"offline: {string.Join(", ", myDevices.OfflineDevices.Devices.Select(x => x.Name))}");
            }
        }
    }
}
