/*
 * Navigation parameter shared by the number and string row editors. It carries float bounds, the
 * current value as text, the field type, a title, and a dependency type that decides which bound
 * is exclusive.
 */
using Led.Common.Enums;
using Led.Common.Model.Manager.DeviceSettings;
using MvvmCross.ViewModels;

namespace Led.Common.ViewModels.EditConfiguration
{
    public class EditNumberConfigurationRowParameters: IChild
    {
        public float Min { get; set; }

        public float Max { get; set; }

        public string SelectedValue { get; set; }

        public TemplateFieldType TemplateFieldType { get; internal set; }
        public bool IsChild { get; set; }
        public string Title { get; set; }
        public DependencyType DependencyType { get; set; }
    }
}
