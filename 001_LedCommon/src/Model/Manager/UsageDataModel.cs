using System.Collections.Generic;
using System.Reflection;

namespace Led.Common.Model.Manager
{
    /// <summary>
    /// App usage counters that are sent as flat key/value pairs.
    /// </summary>
    public class UsageDataModel
    {
        public int KnownControllersCount { get; set; }
        public int ConnectionsToDevicesCount { get; set; }
        //Bluetooth connection duration
        public int BluetoothConnectionTime { get; set; }
        //Configuration setup time (= time spent in configuration section, from configuration selection to save action)
        public int ConfigurationScreensTimeSpent { get; set; }
        //Device events screen (time spent in device event screen)
        public int DeviceDetailsScreenTimeSpent { get; set; }
        //Refresh device events (count)
        public int EventLogRefreshCount { get; set; }
        //Refresh device metrics (count)
        public int MetricsRefreshCount { get; set; }
        //Mobile app running (count)
        public int AppLaunchCount { get; set; }
        public string Locale { get; set; }
        public string OSVersion { get; set; }
        public string DeviceId { get; set; }

       
        /// <summary>
        /// Every public property becomes a string entry keyed by the property name. A null string
        /// property such as Locale gives a null entry.
        /// </summary>
        public Dictionary<string, string> ToDictionary()
        {
            var result = new Dictionary<string, string>();
            foreach (var propertyInfo in GetType().GetProperties())
            {
                var propName = propertyInfo.Name;
                var propValue = propertyInfo.GetValue(this)?.ToString();
                result[propName] = propValue;
            }

            return result;
        }
    }
}
