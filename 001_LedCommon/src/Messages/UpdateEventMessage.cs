using MvvmCross.Plugin.Messenger;

namespace Led.Common.Messages
{
    /// <summary>
    /// A diagnostics tab asks the host to run its update.
    /// </summary>
    public class UpdateEventMessage : MvxMessage
    {
        public UpdateEventMessage(object sender) : base(sender)
        {
        }
    }
}
