using MvvmCross.Plugin.Messenger;

namespace Led.Common.Messages
{
    /// <summary>
    /// A guide page's Back: the guide drops its top page.
    /// </summary>
    public class BackFromPageMessage : MvxMessage
    {
        public BackFromPageMessage(object sender) : base(sender)
        {
        }
    }
}
