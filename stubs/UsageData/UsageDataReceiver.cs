// Stand-in for the usage-data server that UsageDataRemoveService posts to: an HTTP receiver on
// 127.0.0.1 at a free port that keeps each body it is posted, with its headers, and answers 200.
// Point the app at it with LED_USAGE_DATA_URL (Url); Stop and Start again keep the same port.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Stubs
{
    public class UsageDataReceiver
    {
        readonly List<(NameValueCollection Headers, string Body)> _posts = new List<(NameValueCollection, string)>();
        HttpListener _listener;

        public UsageDataReceiver()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        public int Port { get; }

        public string Url => $"http://127.0.0.1:{Port}/Prod/data";

        public List<(NameValueCollection Headers, string Body)> Posts
        {
            get { lock (_posts) return new List<(NameValueCollection, string)>(_posts); }
        }

        public void Start()
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            _listener.Start();
            Task.Run(() => Serve(_listener));
        }

        public void Stop()
        {
            _listener?.Close();
            _listener = null;
        }

        async Task Serve(HttpListener listener)
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    return; // stopped
                }
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                lock (_posts)
                {
                    _posts.Add((new NameValueCollection(context.Request.Headers), body));
                }
                context.Response.StatusCode = 200;
                context.Response.Close();
            }
        }
    }
}
