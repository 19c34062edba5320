/*
 * JSON record for one device history upload, mapped to short property keys. Which kind of data it
 * carries (configuration, metrics or events) is inferred from which dictionary is non-null.
 */
using System;
using System.Collections.Generic;
using Led.Common.Service;
using Newtonsoft.Json;

namespace Led.Common.Model.Manager
{
    public class UsageDataHistoryModel
    {
        [JsonProperty("uid")]
        public string Id { get; set; }
        [JsonProperty("name")]
        public string DeviceName { get; set; }
        [JsonProperty("fw")]
        public string Firmware { get; set; }
        
        [JsonProperty("metrics")]
        public Dictionary<int, MetricNetModel> Metrics { get; set; }
        [JsonProperty("configs")]
        public Dictionary<string, string> Configs { get; set; }
        [JsonProperty("events")]
        public Dictionary<string, EventNetModel> Events { get; set; }
       
        [JsonProperty("did")]
        public String MobileDeviceId { get; set; }

        /// <summary>
        /// Skipped by JSON. Configs takes priority over Metrics, so a record with both counts as
        /// Configuration. A record with neither counts as Events, even when Events is null too.
        /// </summary>
        [JsonIgnore]
        public DataHistoryType HistoryType
        {
            get
            {
                if (Configs != null)
                    return DataHistoryType.Configuration;
                if (Metrics != null)
                    return DataHistoryType.Metrics;
                else
                    return DataHistoryType.Events;
            }
        }

    }

    /// <summary>
    /// One metric's user and factory values, both kept as strings.
    /// </summary>
    public class MetricNetModel
    {
        [JsonProperty("user")]
        public string UserValue { get; set; }
        [JsonProperty("factory")]
        public string FactoryValue { get; set; }
    }

    /// <summary>
    /// One logged event: a numeric id, a parameter and a timestamp, the last two as strings.
    /// </summary>
    public class EventNetModel
    {
        [JsonProperty("id")]
        public int Id { get; set; }
        [JsonProperty("param")]
        public string EventParam { get; set; }
        [JsonProperty("timestamp")]
        public string EventTimeStamp { get; set; }
    }
}
