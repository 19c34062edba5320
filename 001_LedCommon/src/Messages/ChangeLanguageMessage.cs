using MvvmCross.Plugin.Messenger;

namespace Led.Common.Messages
{
    /// <summary>
    /// The app language changed; screens rebuild their texts.
    /// </summary>
    public class ChangeLanguageMessage : MvxMessage
    {
        public ChangeLanguageMessage(object sender) : base(sender)
        {
        }
    }
}
