// Stand-in for the GA4 collect endpoint, which can't be reached here: an HttpListener on a
// loopback prefix that prints each hit and answers 204 to a hit with v=2 and a tid, 400 otherwise.
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Threading.Tasks;

namespace Ga4Collect
{
    public class Ga4CollectListener : IDisposable
    {
        private readonly HttpListener _listener = new();

        public Ga4CollectListener(string prefix)
        {
            _listener.Prefixes.Add(prefix);
        }

        /// <summary>
        /// The query string of each hit received, in order.
        /// </summary>
        public ConcurrentQueue<string> Hits { get; } = new();

        public void Start()
        {
            _listener.Start();
            _ = ServeAsync();
        }

        private async Task ServeAsync()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }

                var query = context.Request.QueryString;
                var status = query["v"] == "2" && !string.IsNullOrEmpty(query["tid"]) ? 204 : 400;
                var hit = context.Request.Url?.Query.TrimStart('?') ?? string.Empty;
                Hits.Enqueue(hit);
                Console.WriteLine($"{status} {hit}");
                context.Response.StatusCode = status;
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
