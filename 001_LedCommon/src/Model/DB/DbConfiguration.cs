using System.Collections.Generic;
using System.Linq;
using Realms;

namespace Led.Common.Model.DB
{
    /// <summary>
    /// A stored configuration, keyed by ConfigurationId, with its field values. Devices is the
    /// backlink to every device whose Configuration points here.
    /// </summary>
    public class DbConfiguration : RealmObject
    {
        [PrimaryKey]
        public string ConfigurationId { get; set; }

        public string ConfigurationName { get; set; }

        public IList<DbConfigurationField> Fields { get; }

        [Backlink(nameof(DbDevice.Configuration))]
        public IQueryable<DbDevice> Devices { get; }
    }
}
