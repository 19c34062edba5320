using System.Collections.Generic;
using Realms;

namespace Led.Common.Model.DB
{
    /// <summary>
    /// A stored configuration, keyed by Id, with its field values and settings.
    /// </summary>
    public class DbConfiguration : RealmObject
    {
        [PrimaryKey]
        public string Id { get; set; }

        public IEnumerable<DbConfigurationField> Fields { get; set; }

        public DbSettings Settings { get; set; }
    }
}
