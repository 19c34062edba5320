/*
 * Navigation parameter for the list-value picker: the possible values, the current selection
 * matched by display text, a title, and the firmware version used to disable values that need a
 * newer version.
 */
using Led.Common.Model;
using Led.Common.Model.Ble;
using System.Collections.Generic;

namespace Led.Common.ViewModels.EditConfiguration
{
    public class EditListConfigurationRowParameters : IChild
    {
        public List<PossibleValueModel> Values { get; set; }
        public string SelectedValue { get; set; }
        public bool IsChild { get; set; }
        public string Name { get; set; }

        public  FirmwareVersion FirmwareVersion { get; set; }
    }
}
