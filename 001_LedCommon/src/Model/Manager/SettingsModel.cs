/*
 * User app settings, with a factory method for the first-run defaults.
 */
using Led.Common.Enums;

namespace Led.Common.Model.Manager
{
    public class SettingsModel
    {
        public bool ConfigurationGuideShown { get; set; }
        public string CurrentCulture { get; set; }
        public bool AutoUpdateOn { get; set; }
        public MeasurementSystem MeasurementSystem { get; set; }
        public bool TermsOfUseShown { get; set; }

        /// <summary>
        /// Defaults are an empty culture string, auto update on and US measurement; both shown
        /// flags stay false.
        /// </summary>
        public static SettingsModel GetDefault()
        {
            return new SettingsModel()
            {
                CurrentCulture = string.Empty,
                AutoUpdateOn = true,
                MeasurementSystem = MeasurementSystem.US
            };
        }
    }
}
