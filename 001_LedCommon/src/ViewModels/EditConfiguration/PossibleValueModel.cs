/*
 * Data holder pairing a command value with display text, availability, an error description and a
 * firmware version.
 */
using Led.Common.Model.Ble;

namespace Led.Common.ViewModels.EditConfiguration
{
    public class PossibleValueModel
    {
        public string CommandValue { get; set; }

        public string DisplayValue { get; set; }

        /// <summary>
        /// Starts as true, so an instance counts as enabled unless code sets this to false.
        /// </summary>
        public bool Enabled { get; set; } = true;

        public string ErrorDescription { get; set; }

        public FirmwareVersion Firmware { get; set; }
    }
}
