using System;
using System.IO;
using System.Threading.Tasks;
using Led.Common.ViewModels;

namespace Led.Example
{
    /// <summary>
    /// Starts the app on this machine and prints each screen it shows. Usage:
    /// Led.Example [data folder] [--accept-terms]
    /// </summary>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            var dataDirectory = args.Length > 0 && !args[0].StartsWith("--")
                ? args[0]
                : Path.Combine(Path.GetTempPath(), "led-example");
            Console.WriteLine($"data folder {dataDirectory}");

            var host = new HostSetup(dataDirectory);
            await host.Start();

            if (host.Presenter.Top is TermsOfUseViewModel terms && Array.IndexOf(args, "--accept-terms") >= 0)
            {
                terms.ConnectCommand.Execute();
            }
        }
    }
}
