/*
 * Compact configuration form that keeps only each field's id, message id and command value,
 * without the display and template data of the full field model.
 */
using System;
using System.Collections.Generic;

namespace Led.Common.Model.Manager
{
    public class ShortcutConfigurationField
    {
        public string Id { get; set; }
        public string MessageId { get; set; }
        public string CommandValue { get; set; }
    }
    public class ShortcutConfigurationModel
    {
        public Guid ConfigurationId { get; set; }
        public string ConfigurationName { get; set; }
        public List<ShortcutConfigurationField> Fields { get; set; }
        public int DeviceCount { get; set; }
    }
}
