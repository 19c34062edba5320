// Stand-in for Xamarin.Essentials: secure storage in a file and the cache folder, both under
// Stubs.StubSettings.DataDirectory; share, e-mail, dialer and browser record what they would open
// (in public lists) and log it; app version from the entry assembly.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Stubs;

namespace Xamarin.Essentials
{
    public class FeatureNotSupportedException : NotSupportedException
    {
    }

    public static class SecureStorage
    {
        static readonly object _lock = new object();

        static string StoreFile => Path.Combine(StubSettings.DataDirectory, "secure-storage.json");

        /// <summary>Null when the key was never set.</summary>
        public static Task<string> GetAsync(string key)
        {
            lock (_lock)
            {
                Load().TryGetValue(key, out var value);
                return Task.FromResult(value);
            }
        }

        public static Task SetAsync(string key, string value)
        {
            lock (_lock)
            {
                var values = Load();
                values[key] = value;
                File.WriteAllText(StoreFile, JsonConvert.SerializeObject(values));
            }
            return Task.CompletedTask;
        }

        static Dictionary<string, string> Load()
        {
            return File.Exists(StoreFile)
                ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(StoreFile))
                : new Dictionary<string, string>();
        }
    }

    public static class FileSystem
    {
        public static string CacheDirectory => Directory.CreateDirectory(Path.Combine(StubSettings.DataDirectory, "cache")).FullName;
    }

    public static class ExperimentalFeatures
    {
        public static HashSet<string> Enabled { get; } = new HashSet<string>();

        public static void Enable(params string[] featureNames)
        {
            lock (Enabled)
            {
                Enabled.UnionWith(featureNames);
            }
        }
    }

    public class ShareFile
    {
        public ShareFile(string fullPath)
        {
            FullPath = fullPath;
        }

        public string FullPath { get; }
    }

    public class ShareFileRequest
    {
        public string Title { get; set; }
        public ShareFile File { get; set; }
    }

    public static class Share
    {
        /// <summary>Each share sheet opened; the shared file stays on disk.</summary>
        public static List<ShareFileRequest> Requests { get; } = new List<ShareFileRequest>();

        public static Task RequestAsync(ShareFileRequest request)
        {
            Opened.Record(Requests, request, $"Share: {request.Title} ({request.File.FullPath})");
            return Task.CompletedTask;
        }
    }

    public class EmailMessage
    {
        public string Subject { get; set; }
        public string Body { get; set; }
        public List<string> To { get; set; }
    }

    public static class Email
    {
        public static List<EmailMessage> Messages { get; } = new List<EmailMessage>();

        public static Task ComposeAsync(EmailMessage message)
        {
            Opened.Record(Messages, message, $"Email to {string.Join(", ", message.To)}: {message.Subject}");
            return Task.CompletedTask;
        }
    }

    public static class PhoneDialer
    {
        public static List<string> Numbers { get; } = new List<string>();

        public static void Open(string number)
        {
            if (string.IsNullOrWhiteSpace(number))
            {
                throw new ArgumentNullException(nameof(number));
            }
            Opened.Record(Numbers, number, $"Dial {number}");
        }
    }

    public static class Browser
    {
        public static List<string> Uris { get; } = new List<string>();

        public static Task OpenAsync(string uri)
        {
            Opened.Record(Uris, uri, $"Browse {uri}");
            return Task.CompletedTask;
        }
    }

    public static class VersionTracking
    {
        static Version AppVersion => (Assembly.GetEntryAssembly() ?? typeof(VersionTracking).Assembly).GetName().Version;

        public static string CurrentVersion => AppVersion.ToString(3);
        public static string CurrentBuild => AppVersion.Revision.ToString();
    }

    static class Opened
    {
        public static void Record<T>(List<T> list, T item, string text)
        {
            lock (list)
            {
                list.Add(item);
            }
            Console.WriteLine($"[Essentials] {text}");
        }
    }
}
