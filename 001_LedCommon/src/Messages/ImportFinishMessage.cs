using MvvmCross.Plugin.Messenger;

namespace Led.Common.Messages
{
    /// <summary>
    /// Shared devices and configurations were imported.
    /// </summary>
    public class ImportFinishMessage : MvxMessage
    {
        public ImportFinishMessage(object sender) : base(sender)
        {
        }
    }
}
