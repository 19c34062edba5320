using System;
using Led.Common.Enums;
using Realms;

namespace Led.Common.Model.DB
{
    /// <summary>
    /// One field value, stored as a string. IsChanged is marked Ignored, so Realm never persists
    /// it.
    /// </summary>
    public class DbConfigurationField : RealmObject
    {
        [PrimaryKey]
        public string Id { get; set; }

        public byte Index { get; set; }

        public string Value { get; set; }

        [Ignored]
        public bool IsChanged { get; set; }
    }
}
