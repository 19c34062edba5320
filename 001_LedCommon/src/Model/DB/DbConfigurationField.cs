using System;
using Led.Common.Enums;
using Realms;

namespace Led.Common.Model.DB
{
    /// <summary>
    /// One field of a stored configuration, its value kept as the command string. It has no
    /// primary key because the same field Id appears in every configuration. IsChanged is marked
    /// Ignored, so Realm never persists it.
    /// </summary>
    public class DbConfigurationField : RealmObject
    {
        public string Id { get; set; }

        public string MessageId { get; set; }

        public string CommandValue { get; set; }

        [Ignored]
        public bool IsChanged { get; set; }
    }
}
