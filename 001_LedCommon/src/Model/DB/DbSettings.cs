using Realms;

namespace Led.Common.Model.DB
{
    /// <summary>
    /// App-wide settings. A null byte means the setting was never chosen.
    /// </summary>
    public class DbSettings : RealmObject
    {
        [PrimaryKey]
        public string Id { get; set; }

        public byte? LanguageID { get; set; }

        public byte? MeasurementSystem { get; set; }

        public byte? TemperatureUnit { get; set; }

        public string SelectedConfiguration { get; set; }
    }
}
