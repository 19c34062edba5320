/*
 * Plain data for one row of a configuration list: id, name, start and end text, and a device
 * count.
 */
using System;

namespace Led.Common.Model.Manager
{
    public class ConfigurationListItemModel
    {
        public Guid Id { get; set; }
        public string ConfigurationName { get; set; }
        public string End { get; set; }
        public string Start { get; set; }
        public int DeviceCount { get; set; }
    }
}
