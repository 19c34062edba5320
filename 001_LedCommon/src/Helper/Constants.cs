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
        /// Address of an S3-compatible server to fetch the firmware from instead of AWS (path-style
        /// requests); empty: AWS.
        /// </summary>
        public static string S3ServiceUrl => Environment.GetEnvironmentVariable("LED_S3_SERVICE_URL") ?? string.Empty;

        /// <summary>
        /// Address and API key of the usage-data server; the environment may set others.
        /// </summary>
        public static string UsageDataUrl => Environment.GetEnvironmentVariable("LED_USAGE_DATA_URL") ?? "https://usage-api.example/Prod/data";
        public static string UsageDataApiKey => Environment.GetEnvironmentVariable("LED_USAGE_DATA_KEY") ?? "YOUR_API_KEY";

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
