using System.IO;
using Led.Common.Interfaces;
using Xamarin.Essentials;

namespace Led.Droid.Services
{
    /// <summary>
    /// Writes the content to a file named by the title in the cache folder and opens the share sheet on
    /// it; SplashScreen opens such a file again.
    /// </summary>
    public class ShareFileService : IShareFileService
    {
        public void Send(string title, string content)
        {
            var path = Path.Combine(FileSystem.CacheDirectory, title);
            File.WriteAllText(path, content);
            // Not awaited: the interface returns at once, and the share sheet follows.
            Share.RequestAsync(new ShareFileRequest
            {
                Title = title,
                File = new ShareFile(path, "application/galc")
            });
        }
    }
}
