using System.Collections.Generic;
using Led.Common.Model.Manager.DeviceSettings;
using MvvmCross.Plugin.Messenger;

namespace Led.Common.Messages
{
    /// <summary>
    /// A guide page's Next: the fields of the page and the template section it showed.
    /// </summary>
    public class ConfigurationMessage : MvxMessage
    {
        public ConfigurationMessage(object sender, List<ConfigurationFieldModel> configuration, int section) : base(sender)
        {
            Configuration = configuration;
            Section = section;
        }

        public List<ConfigurationFieldModel> Configuration { get; }
        public int Section { get; }
    }
}
