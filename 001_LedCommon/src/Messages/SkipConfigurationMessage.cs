using MvvmCross.Plugin.Messenger;

namespace Led.Common.Messages
{
    /// <summary>
    /// A guide page's Skip: the guide ends with the configuration entered so far.
    /// </summary>
    public class SkipConfigurationMessage : MvxMessage
    {
        public SkipConfigurationMessage(object sender) : base(sender)
        {
        }
    }
}
