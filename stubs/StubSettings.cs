// Stand-in support: the one folder where the stand-ins of this machine keep what a phone keeps in
// its app sandbox (Realm files, secure storage, cache). The example and each test point it at a
// folder of their own; LED_DATA_DIR sets it for a run of the example.
using System;
using System.IO;

namespace Stubs
{
    public static class StubSettings
    {
        static string _dataDirectory;

        public static string DataDirectory
        {
            get
            {
                var dir = _dataDirectory
                    ?? Environment.GetEnvironmentVariable("LED_DATA_DIR")
                    ?? Path.Combine(Path.GetTempPath(), "led-data");
                Directory.CreateDirectory(dir);
                return dir;
            }
            set => _dataDirectory = value;
        }
    }
}
