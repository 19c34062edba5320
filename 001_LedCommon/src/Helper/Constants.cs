using System;
using System.Collections.Generic;

namespace Led.Common.Helper
{
    public static class Constants
    {
        /// <summary>
        /// Credentials of the firmware storage; the app holds none, they come from the environment.
        /// </summary>
        public static string AccessKey => Environment.GetEnvironmentVariable("LED_S3_ACCESS_KEY") ?? string.Empty;
        public static string SecretKey => Environment.GetEnvironmentVariable("LED_S3_SECRET_KEY") ?? string.Empty;

        /// <summary>
        /// Advertised names, upper case, by which a scanned device is taken for a controller.
        /// </summary>
        public static readonly List<string> ControllersPossibleNames = new List<string>
        {
            "LED-LUBE",
            "LED LUBE",
            "LED LUBE CONTROLLER"
        };

        /// <summary>
        /// Edges of the temperature histogram buckets in °C; the device reports one bucket more
        /// than there are edges (below the first, between neighbours, above the last).
        /// </summary>
        public static readonly List<int> CelsiusTemperatures = new List<int> { -20, 0, 20, 40, 60, 80 };
    }
}
