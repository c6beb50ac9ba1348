// Stand-in for Windows Phone's Microsoft.Phone.BackgroundTransfer: real HTTP downloads into isolated storage.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Microsoft.Phone.BackgroundTransfer
{
    public enum TransferStatus { None, Transferring, Waiting, WaitingForWiFi, WaitingForExternalPower, WaitingForExternalPowerDueToBatterySaverMode, WaitingForNonVoiceBlockingNetwork, Paused, Completed, Unknown }

    public enum TransferPreferences { None, AllowCellular, AllowBattery, AllowCellularAndBattery }

    public sealed class BackgroundTransferEventArgs : EventArgs
    {
        public BackgroundTransferEventArgs(BackgroundTransferRequest request) { Request = request; }
        public BackgroundTransferRequest Request { get; }
    }

    public sealed class BackgroundTransferRequest : IDisposable
    {
        internal CancellationTokenSource Cancel;
        public BackgroundTransferRequest(Uri requestUri) { RequestUri = requestUri; }
        public Uri RequestUri { get; }
        public string RequestId { get; internal set; } = Guid.NewGuid().ToString();
        public string Method { get; set; } = "GET";
        public Uri DownloadLocation { get; set; }
        public TransferPreferences TransferPreferences { get; set; }
        public TransferStatus TransferStatus { get; internal set; }
        public Exception TransferError { get; internal set; }
        public long BytesReceived { get; internal set; }
        public long TotalBytesToReceive { get; internal set; }
        public event EventHandler<BackgroundTransferEventArgs> TransferStatusChanged;
        public event EventHandler<BackgroundTransferEventArgs> TransferProgressChanged;

        public void Dispose()
        {
            TransferStatusChanged = TransferProgressChanged = null;
        }

        /// <summary>On the UI thread, which reads the handlers when it runs.</summary>
        internal void Raise(bool status)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
                (status ? TransferStatusChanged : TransferProgressChanged)?.Invoke(this, new BackgroundTransferEventArgs(this)));
        }
    }

    /// <summary>
    /// Refusals throw InvalidOperationException. The phone is on Wi-Fi and external power: nothing waits. Requests
    /// are kept in BackgroundTransfers.dat, a line each: id, uri, method, location, preferences, status, error
    /// message, URI-escaped and tab-separated.
    /// </summary>
    public static class BackgroundTransferService
    {
        private const string ListFile = "BackgroundTransfers.dat", TempDir = "BackgroundTransfers.tmp/";
        private static readonly object gate = new object();
        private static readonly HttpClient http = new HttpClient();
        private static List<BackgroundTransferRequest> requests;

        public static IEnumerable<BackgroundTransferRequest> Requests
        {
            get { lock (gate) { return Load().ToArray(); } }
        }

        public static BackgroundTransferRequest Find(string requestId)
        {
            lock (gate) { return Load().FirstOrDefault(r => r.RequestId == requestId); }
        }

        public static void Add(BackgroundTransferRequest request)
        {
            string path = Local(request.DownloadLocation);
            lock (gate)
            {
                var list = Load();
                if (path == null || !path.StartsWith("shared/transfers/", StringComparison.OrdinalIgnoreCase) || path.Split('/').Contains(".."))
                {
                    throw new InvalidOperationException("DownloadLocation must lie under /shared/transfers.");
                }
                if (list.Any(r => r.RequestUri == request.RequestUri) || list.Count >= 25)
                {
                    throw new InvalidOperationException("The URI is already queued, or 25 requests are.");
                }
                list.Add(request);
                Start(request);
                Save();
            }
        }

        public static void Remove(BackgroundTransferRequest request)
        {
            lock (gate)
            {
                if (!Load().Remove(request))
                {
                    throw new InvalidOperationException("The request is not in the transfer service.");
                }
                request.Cancel?.Cancel();
                Save();
            }
        }

        /// <summary>As if the app's process ended: downloads stop, and the next use reloads the list from the file.</summary>
        internal static void Restart()
        {
            lock (gate)
            {
                requests?.ForEach(r => r.Cancel?.Cancel());
                requests = null;
            }
        }

        private static string Local(Uri location) => location?.OriginalString.Replace('\\', '/').TrimStart('/');

        private static List<BackgroundTransferRequest> Load()
        {
            if (requests == null)
            {
                requests = new List<BackgroundTransferRequest>();
                try
                {
                    using var store = IsolatedStorageFile.GetUserStoreForApplication();
                    using var reader = new StreamReader(store.OpenFile(ListFile, FileMode.OpenOrCreate, FileAccess.Read));
                    for (string line; (line = reader.ReadLine()) != null; )
                    {
                        string[] f = line.Split('\t').Select(Uri.UnescapeDataString).ToArray();
                        requests.Add(new BackgroundTransferRequest(new Uri(f[1])) { RequestId = f[0], Method = f[2],
                            DownloadLocation = new Uri(f[3], UriKind.RelativeOrAbsolute), TransferPreferences = Enum.Parse<TransferPreferences>(f[4]),
                            TransferStatus = Enum.Parse<TransferStatus>(f[5]), TransferError = f[6].Length > 0 ? new Exception(f[6]) : null });
                    }
                }
                catch (Exception)
                {
                }
                // Unfinished requests are begun afresh here, with BytesReceived reset to zero. On
                // the phone a transfer keeps running while the application is not; here Restart
                // stopped it, and it only continues once the list is loaded again.
                requests.Where(r => r.TransferStatus != TransferStatus.Completed).ToList().ForEach(Start);
            }
            return requests;
        }

        private static void Save()
        {
            try
            {
                using var store = IsolatedStorageFile.GetUserStoreForApplication();
                using var w = new StreamWriter(store.CreateFile(ListFile));
                foreach (var r in requests)
                {
                    w.WriteLine(string.Join("\t", new[] { r.RequestId, r.RequestUri.OriginalString, r.Method, r.DownloadLocation.OriginalString,
                        r.TransferPreferences.ToString(), r.TransferStatus.ToString(), r.TransferError?.Message ?? "" }.Select(Uri.EscapeDataString)));
                }
            }
            catch (Exception)
            {
            }
        }

        private static void Start(BackgroundTransferRequest r)
        {
            r.Cancel = new CancellationTokenSource();
            r.TransferStatus = TransferStatus.Transferring;
            r.TransferError = null;
            r.BytesReceived = r.TotalBytesToReceive = 0;
            CancellationToken ct = r.Cancel.Token;
            Task.Run(() => Download(r, ct));
        }

        private static async Task Download(BackgroundTransferRequest r, CancellationToken ct)
        {
            string temp = TempDir + Guid.NewGuid().ToString("N"), dest = Local(r.DownloadLocation);
            Exception error = null;
            bool done = false;
            using var store = IsolatedStorageFile.GetUserStoreForApplication();
            try
            {
                r.Raise(true);
                store.CreateDirectory(TempDir);
                using var message = new HttpRequestMessage(new HttpMethod(r.Method), r.RequestUri);
                using var response = await http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, ct);
                response.EnsureSuccessStatusCode();
                r.TotalBytesToReceive = response.Content.Headers.ContentLength ?? -1;
                using (var src = await response.Content.ReadAsStreamAsync(ct))
                using (var dst = store.CreateFile(temp))
                {
                    var buffer = new byte[65536];
                    for (int n; (n = await src.ReadAsync(buffer, ct)) > 0; r.Raise(false))
                    {
                        await dst.WriteAsync(buffer.AsMemory(0, n), ct);
                        r.BytesReceived += n;
                    }
                }
                r.TotalBytesToReceive = r.BytesReceived;
            }
            catch (Exception e)
            {
                error = e;
            }
            lock (gate)
            {
                // Remove and Restart cancel under this lock, so an uncancelled request is still in the service.
                if (!ct.IsCancellationRequested)
                {
                    try
                    {
                        if (error == null)
                        {
                            store.CreateDirectory(Path.GetDirectoryName(dest));
                            store.DeleteFile(dest);
                            store.MoveFile(temp, dest);
                        }
                    }
                    catch (Exception e)
                    {
                        error = e;
                    }
                    r.TransferError = error;
                    r.TransferStatus = TransferStatus.Completed;
                    Save();
                    done = true;
                }
            }
            store.DeleteFile(temp);
            if (done)
            {
                r.Raise(true);
            }
        }
    }
}
