using Realms;

namespace Led.Common.Model.DB
{
    /// <summary>
    /// App-wide settings, kept in one row with Id 1. MeasurementSystem holds the MeasurementSystem
    /// value as a number.
    /// </summary>
    public class DbSettings : RealmObject
    {
        [PrimaryKey]
        public int Id { get; set; } = 1;

        public string CurrentCulture { get; set; }

        public int MeasurementSystem { get; set; }

        public bool ConfigurationGuideShown { get; set; }

        public bool AutoUpdateOn { get; set; }

        public bool TermsOfUseShown { get; set; }

        public string SelectedConfiguration { get; set; }
    }
}
