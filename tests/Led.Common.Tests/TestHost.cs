using System;
using System.IO;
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
    }
}
