using MvvmCross.Plugin.Messenger;

namespace Led.Common.Messages
{
    /// <summary>
    /// A switch row was toggled; the sender is that row.
    /// </summary>
    public class SwitchChangedMessage : MvxMessage
    {
        public SwitchChangedMessage(object sender) : base(sender)
        {
        }

        public object Item => Sender;
    }
}
