/*
 * Contract for sending a piece of text content under a title.
 */
namespace Led.Common.Interfaces
{
    public interface IShareFileService
    {
        void Send(string title, string content);
    }
}
