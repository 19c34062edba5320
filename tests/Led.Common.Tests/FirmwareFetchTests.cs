using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Led.Common.Interfaces;
using MvvmCross;
using Xunit;

namespace Led.Common.Tests
{
    /// <summary>
    /// The S3 server for these tests: moto_server on 127.0.0.1 and a free port, the app pointed at it
    /// through its settings for as long as the tests run. Its request log tells when the app listed.
    /// </summary>
    public sealed class MotoS3 : IDisposable
    {
        static readonly string[] Settings = { "LED_S3_SERVICE_URL", "LED_S3_ACCESS_KEY", "LED_S3_SECRET_KEY" };
        readonly Dictionary<string, string> _saved = Settings.ToDictionary(name => name, Environment.GetEnvironmentVariable);
        readonly Process _server;
        readonly List<string> _log = new List<string>();

        public MotoS3()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var start = new ProcessStartInfo("moto_server", $"-H 127.0.0.1 -p {port}")
            {
                RedirectStandardError = true,
                RedirectStandardOutput = true,
            };
            _server = Process.Start(start);
            _server.ErrorDataReceived += (sender, e) => { lock (_log) _log.Add(e.Data ?? string.Empty); };
            _server.OutputDataReceived += (sender, e) => { lock (_log) _log.Add(e.Data ?? string.Empty); };
            _server.BeginErrorReadLine();
            _server.BeginOutputReadLine();

            Url = $"http://127.0.0.1:{port}";
            Environment.SetEnvironmentVariable("LED_S3_SERVICE_URL", Url);
            Environment.SetEnvironmentVariable("LED_S3_ACCESS_KEY", "testing");
            Environment.SetEnvironmentVariable("LED_S3_SECRET_KEY", "testing");
            if (!WaitFor(() => Logged("Running on"), 20000))
                throw new InvalidOperationException("moto_server did not start (it needs flask-cors): " + string.Join("\n", _log));
        }

        public string Url { get; }

        public HttpClient Http { get; } = new HttpClient();

        public bool Logged(string text)
        {
            lock (_log) return _log.Any(line => line.Contains(text));
        }

        /// <summary>The server emptied, then the bucket the app names, given these images in this order.</summary>
        public async Task Bucket(params (string Key, byte[] Image)[] images)
        {
            (await Http.PostAsync(Url + "/moto-api/reset", null)).EnsureSuccessStatusCode();
            lock (_log) _log.Clear();
            (await Http.PutAsync(Url + "/sample-firmware-bucket", null)).EnsureSuccessStatusCode();
            foreach (var (key, image) in images)
            {
                // S3 keeps LastModified to the second: each next image goes in a second later.
                if (key != images[0].Key)
                    await Task.Delay(1001 - DateTime.UtcNow.Millisecond);
                (await Http.PutAsync($"{Url}/sample-firmware-bucket/{key}", new ByteArrayContent(image))).EnsureSuccessStatusCode();
            }
        }

        public static bool WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                    return false;
                Task.Delay(20).Wait();
            }
            return true;
        }

        public void Dispose()
        {
            _server.Kill(true);
            _server.WaitForExit();
            foreach (var setting in _saved)
                Environment.SetEnvironmentVariable(setting.Key, setting.Value);
        }
    }

    public class FirmwareFetchTests : IClassFixture<MotoS3>
    {
        static readonly byte[] Older = { 1, 3, 4 }, Newer = { 1, 3, 5, 0xFF };
        readonly MotoS3 _s3;

        public FirmwareFetchTests(MotoS3 s3)
        {
            _s3 = s3;
        }

        [Fact]
        public async Task At_start_the_newest_image_in_the_bucket_is_stored_with_its_version()
        {
            await _s3.Bucket(("1.03.004", Older), ("1.03.005", Newer));

            await TestHost.StartOnMyDevices();

            var db = Mvx.IoCProvider.Resolve<ICommonDbService>();
            Assert.True(MotoS3.WaitFor(() => db.GetFirmwareVersion().ToString() == "1.03.005"), db.GetFirmwareVersion().ToString());
            Assert.Equal(Newer, db.GetFirmware());
        }

        [Fact]
        public async Task An_older_image_in_the_bucket_leaves_the_stored_one_alone()
        {
            var dataFolder = TestHost.NewDataFolder();
            await _s3.Bucket(("1.03.005", Newer));
            await TestHost.StartOnMyDevices(dataFolder);
            var db = Mvx.IoCProvider.Resolve<ICommonDbService>();
            Assert.True(MotoS3.WaitFor(() => db.GetFirmware() != null));

            await _s3.Bucket(("1.03.004", Older));
            await TestHost.StartOnMyDevices(dataFolder);

            Assert.True(MotoS3.WaitFor(() => _s3.Logged("GET /sample-firmware-bucket/?list-type=2")));
            Assert.False(MotoS3.WaitFor(() => _s3.Logged("GET /sample-firmware-bucket/1.03.004"), 1000));
            db = Mvx.IoCProvider.Resolve<ICommonDbService>();
            Assert.Equal("1.03.005", db.GetFirmwareVersion().ToString());
            Assert.Equal(Newer, db.GetFirmware());
        }
    }
}
