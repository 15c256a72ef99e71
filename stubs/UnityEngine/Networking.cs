// Stand-in for the Unity engine: web requests, written from the game's call sites. They do real
// HTTP through .NET's HttpClient. The setting OBDALIA_URL_MAP ("from-prefix=to-prefix") points an
// address the game names at another one, such as the replacement update server on this machine.
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.StandIn;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        internal readonly MemoryStream Buffer = new MemoryStream();

        public string text => System.Text.Encoding.UTF8.GetString(Buffer.ToArray());

        internal virtual Stream Open() => Buffer;

        internal virtual void Abort()
        {
        }
    }

    public class DownloadHandlerFile : DownloadHandler
    {
        readonly string _path;

        public DownloadHandlerFile(string path)
        {
            _path = path;
        }

        public bool removeFileOnAbort { internal get; set; }

        internal override Stream Open()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            return new FileStream(_path, FileMode.Create, FileAccess.Write);
        }

        internal override void Abort()
        {
            if (removeFileOnAbort && File.Exists(_path)) File.Delete(_path);
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public class UnityWebRequest : IDisposable
    {
        /// <summary>
        /// Unlike Unity's enum, this one has no DataProcessingError member, so a failing download
        /// here ends only as ConnectionError or ProtocolError.
        /// </summary>
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError
        }

        static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        readonly string _uri;
        readonly CancellationTokenSource _cancel = new CancellationTokenSource();
        Task _running;
        long _length = -1;
        long _received;

        UnityWebRequest(string uri)
        {
            _uri = uri;
            downloadHandler = new DownloadHandler();
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri);

        public DownloadHandler downloadHandler { get; set; }
        public int timeout { internal get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public ulong downloadedBytes => (ulong)Interlocked.Read(ref _received);

        public float downloadProgress
        {
            get
            {
                if (result == Result.Success) return 1f;
                long length = Interlocked.Read(ref _length);
                return length > 0 ? (float)downloadedBytes / length : 0f;
            }
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (timeout > 0) _cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            _running = Task.Run(Fetch);
            return new UnityWebRequestAsyncOperation { Done = () => _running.IsCompleted };
        }

        async Task Fetch()
        {
            Result outcome = Result.ConnectionError;
            try
            {
                using (HttpResponseMessage response = await Client.GetAsync(Mapped(_uri), HttpCompletionOption.ResponseHeadersRead, _cancel.Token))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        outcome = Result.ProtocolError;
                        return;
                    }
                    Interlocked.Exchange(ref _length, response.Content.Headers.ContentLength ?? -1);
                    using (Stream body = await response.Content.ReadAsStreamAsync(_cancel.Token))
                    using (Stream target = downloadHandler.Open())
                    {
                        var chunk = new byte[16384];
                        int read;
                        while ((read = await body.ReadAsync(chunk, 0, chunk.Length, _cancel.Token)) > 0)
                        {
                            await target.WriteAsync(chunk, 0, read, _cancel.Token);
                            Interlocked.Add(ref _received, read);
                        }
                    }
                    outcome = Result.Success;
                }
            }
            catch (Exception)
            {
                outcome = Result.ConnectionError;
            }
            finally
            {
                if (outcome != Result.Success) downloadHandler.Abort();
                result = outcome;
            }
        }

        /// <summary>
        /// Not a Unity behaviour. Only the first '=' splits the setting, and a setting that is
        /// empty or starts with '=' changes nothing. For example, "p=q" turns "p/file" into
        /// "q/file", because the text after the prefix's length is kept.
        /// </summary>
        static string Mapped(string uri)
        {
            string map = Settings.Get("OBDALIA_URL_MAP", "");
            int split = map.IndexOf('=');
            if (split > 0 && uri.StartsWith(map.Substring(0, split), StringComparison.Ordinal))
                return map.Substring(split + 1) + uri.Substring(split);
            return uri;
        }

        public void Dispose()
        {
            if (_running != null && !_running.IsCompleted) _cancel.Cancel();
        }
    }
}
