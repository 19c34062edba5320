// Stand-ins for the phone services that Led.Droid's Setup registers (date formatting, device info,
// analytics, share), in plain versions for this machine, and the log that MvvmCross's setup registers.
using System;
using System.Collections.Generic;
using System.Globalization;
using Led.Common.Interfaces;
using MvvmCross.Logging;

namespace Led.Example
{
    /// <summary>
    /// Plain versions, for this machine, of the phone services that the Android Setup registers
    /// from Led.Droid.
    /// </summary>
    public class DateTimeFormatter : IDateTimeFormatter
    {
        public string ToDateTime(DateTime dateTime) => dateTime.ToString("g", CultureInfo.CurrentCulture);

        public string ToDate(DateTime dateTime) => dateTime.ToString("d", CultureInfo.CurrentCulture);
    }

    public class UserDeviceInfoService : IUserDeviceInfoService
    {
        public string Locale => CultureInfo.CurrentCulture.Name;

        public string DeviceId => Environment.MachineName;

        public string OsVersion => Environment.OSVersion.VersionString;
    }

    public class AnalyticsService : IAnalyticsService
    {
        public static List<(string Category, Dictionary<string, string> Parameters)> Events { get; } = new List<(string, Dictionary<string, string>)>();

        public void LogEvent(string category, Dictionary<string, string> parameters)
        {
            Events.Add((category, parameters));
        }

        public void LogNonFatalCrash(Exception exception)
        {
            Console.Error.WriteLine($"[crash] {exception}");
        }
    }

    public class ShareFileService : IShareFileService
    {
        public static List<(string Title, string Content)> Sent { get; } = new List<(string, string)>();

        public void Send(string title, string content)
        {
            Sent.Add((title, content));
        }
    }

    /// <summary>
    /// The log that MvvmCross's setup registers; it writes to the console.
    /// </summary>
    public class ConsoleLog : IMvxLog
    {
        public static MvxLogLevel MinimumLevel { get; set; } = MvxLogLevel.Warn;

        public bool Log(MvxLogLevel logLevel, Func<string> messageFunc, Exception exception = null, params object[] formatParameters)
        {
            if (messageFunc != null && logLevel >= MinimumLevel)
            {
                Console.Error.WriteLine($"[{logLevel}] {messageFunc()}{(exception == null ? "" : " " + exception.Message)}");
            }
            return true;
        }
    }
}
