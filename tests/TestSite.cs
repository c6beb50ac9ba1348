/*
 * Runs a local HTTP server for tests, with canned responses keyed by URL path. The constructor
 * picks a free loopback port and starts a background loop that accepts connections. Each request
 * is logged and then answered on its own task, so a slow response does not hold up other requests.
 * Dispose cancels any pending delays and closes the listener, which ends the accept loop.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ImageDownloader.Tests
{
    /// <summary>
    /// A web site on 127.0.0.1 at a free port, serving what the test adds (anything else is 404),
    /// and recording each request's path, User-Agent and client port.
    /// </summary>
    public sealed class TestSite : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly ConcurrentDictionary<string, (string Type, byte[] Body, int Status, int Delay)> files =
            new ConcurrentDictionary<string, (string, byte[], int, int)>();
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        public readonly ConcurrentQueue<(string Path, string UserAgent, int Port)> Requests = new ConcurrentQueue<(string, string, int)>();
        public readonly string Root;

        public TestSite()
        {
            // Binding to port 0 makes the OS choose a free port. The probe is then stopped so that
            // the HttpListener can claim the port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Root = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(Root);
            listener.Start();
            Task.Run(Serve);
        }

        public string[] Fetched
        {
            // This is a snapshot of requested paths in the order they arrived, including paths
            // that got a 404.
            get { return Requests.Select(r => r.Path).ToArray(); }
        }

        public void Add(string path, string type, byte[] body, int status = 200, int delay = 0)
        {
            // Adding the same path again replaces the earlier response.
            files[path] = (type, body, status, delay);
        }

        public void Page(string path, string html, int delay = 0)
        {
            Add(path, "text/html", Encoding.UTF8.GetBytes("<html><body>" + html + "</body></html>"), 200, delay);
        }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    // Throws once the listener is closed, which is how Dispose stops this loop.
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Answer(context));
            }
        }

        private async Task Answer(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            // The request is logged before its response is looked up, so requests that are
            // delayed, cancelled or unknown are still recorded.
            Requests.Enqueue((path, context.Request.UserAgent, context.Request.RemoteEndPoint.Port));
            try
            {
                if (!files.TryGetValue(path, out var file))
                    file = ("text/plain", Encoding.ASCII.GetBytes("not found"), 404, 0);
                // Dispose cancels this delay. The exception is caught below, and the connection is
                // aborted instead of answered.
                await Task.Delay(file.Delay, stop.Token);
                context.Response.StatusCode = file.Status;
                context.Response.ContentType = file.Type;
                context.Response.ContentLength64 = file.Body.Length;
                await context.Response.OutputStream.WriteAsync(file.Body, stop.Token);
                context.Response.Close();
            }
            catch (Exception)
            {
                context.Response.Abort();
            }
        }

        public void Dispose()
        {
            stop.Cancel();
            listener.Close();
        }
    }
}
