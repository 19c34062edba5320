using Led.Common.ViewModels.ConfigurationTemplateList;
using MvvmCross.Plugin.Messenger;

namespace Led.Common.Messages
{
    /// <summary>
    /// An action picked on a configuration row; the row is the sender.
    /// </summary>
    public class EditConfigurationMessage : MvxMessage
    {
        public enum EditConfigurationAction
        {
            Edit,
            Delete,
            View,
            ViewDevices
        }

        public EditConfigurationMessage(ConfigurationItemViewModel configuration, EditConfigurationAction action) : base(configuration)
        {
            Configuration = configuration;
            Action = action;
        }

        public ConfigurationItemViewModel Configuration { get; }
        public EditConfigurationAction Action { get; }
    }
}
