using Led.Common.Model.Diagnostics;
using Realms;

namespace Led.Common.Model.DB
{
    /// <summary>
    /// A stored span of a device's event indexes, from StartIndex to EndIndex.
    /// </summary>
    public class DbEventIndexRange : RealmObject
    {
        [PrimaryKey]
        public string Id { get; set; }

        public int StartIndex { get; set; }

        public int EndIndex { get; set; }

        public DbDevice Device { get; set; }
    }
}
