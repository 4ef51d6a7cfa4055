// Stand-in for Unity's UnityEngine.Networking web requests, doing real HTTP with System.Net.Http. The
// client honours the http_proxy and https_proxy settings, as Unity's player does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";

        private static readonly HttpClient s_client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        private readonly string url;
        private readonly string method;
        private readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        private volatile bool done;
        private volatile bool aborted;
        private long expectedBytes;
        private long receivedBytes;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string url)
        {
            return new UnityWebRequest(url, kHttpVerbGET) { downloadHandler = new DownloadHandlerBuffer() };
        }

        /// <summary>
        /// Seconds the whole request may take; 0 for no limit.
        /// </summary>
        public int timeout { get; set; }

        public DownloadHandler downloadHandler { get; set; }

        public bool isDone => done;

        /// <summary>
        /// No connection, a timeout or an abort.
        /// </summary>
        public bool isNetworkError { get; private set; }

        public bool isHttpError => responseCode >= 400;

        public long responseCode { get; private set; }

        public string error { get; private set; }

        public ulong downloadedBytes => (ulong) Interlocked.Read(ref receivedBytes);

        public float downloadProgress
        {
            get
            {
                var expected = Interlocked.Read(ref expectedBytes);
                return done ? 1f : expected > 0 ? (float) downloadedBytes / expected : 0f;
            }
        }

        public void SetRequestHeader(string name, string value)
        {
            headers.Add(new KeyValuePair<string, string>(name, value));
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // Each call here starts another transfer and returns a new operation, unlike Unity,
            // which throws InvalidOperationException when a request is sent a second time.
            Task.Run(Send);
            return new UnityWebRequestAsyncOperation(this);
        }

        public void Abort()
        {
            aborted = true;
            cancellation.Cancel();
        }

        public void Dispose()
        {
            // This only disposes the download handler and leaves a transfer in flight running,
            // unlike Unity, whose Dispose also aborts a request still in progress.
            downloadHandler?.Dispose();
        }

        private async Task Send()
        {
            try
            {
                using var request = new HttpRequestMessage(new HttpMethod(method), url);
                foreach (var header in headers)
                {
                    if (request.Headers.TryAddWithoutValidation(header.Key, header.Value))
                        continue;
                    request.Content ??= new ByteArrayContent(Array.Empty<byte>());
                    request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }

                if (timeout > 0)
                    cancellation.CancelAfter(TimeSpan.FromSeconds(timeout));

                using var response = await s_client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation.Token);
                responseCode = (long) response.StatusCode;
                if (isHttpError)
                    error = $"HTTP/1.1 {responseCode} {response.ReasonPhrase}";

                if (downloadHandler != null)
                {
                    Interlocked.Exchange(ref expectedBytes, response.Content.Headers.ContentLength ?? 0);
                    await using var body = await response.Content.ReadAsStreamAsync(cancellation.Token);
                    var buffer = new byte[64 * 1024];
                    int read;
                    while ((read = await body.ReadAsync(buffer, cancellation.Token)) > 0)
                    {
                        downloadHandler.ReceiveData(buffer, read);
                        Interlocked.Add(ref receivedBytes, read);
                    }
                    downloadHandler.Complete();
                }
            }
            catch (Exception e)
            {
                isNetworkError = true;
                responseCode = 0;
                error = aborted ? "Request aborted"
                    : cancellation.IsCancellationRequested ? "Request timeout"
                    : "Cannot connect to destination host (" + e.Message + ")";
                downloadHandler?.Abort();
            }
            finally
            {
                done = true;
            }
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequestAsyncOperation(UnityWebRequest request) : base(() => request.isDone)
        {
        }
    }

    public abstract class DownloadHandler : IDisposable
    {
        public virtual string text => null;

        internal abstract void ReceiveData(byte[] data, int length);

        internal virtual void Complete()
        {
        }

        internal virtual void Abort()
        {
        }

        public virtual void Dispose()
        {
        }
    }

    public class DownloadHandlerBuffer : DownloadHandler
    {
        private readonly MemoryStream data = new MemoryStream();

        /// <summary>
        /// This always decodes as UTF-8, unlike Unity, which takes the charset from the response's
        /// Content-Type header and falls back to UTF-8 only when none is given.
        /// </summary>
        public override string text => Encoding.UTF8.GetString(data.ToArray());

        internal override void ReceiveData(byte[] bytes, int length) => data.Write(bytes, 0, length);
    }

    /// <summary>
    /// Streams the body to a file.
    /// </summary>
    public class DownloadHandlerFile : DownloadHandler
    {
        private readonly string path;
        private readonly FileStream file;

        public DownloadHandlerFile(string path)
        {
            this.path = path;
            file = File.Create(path);
        }

        public bool removeFileOnAbort { get; set; }

        internal override void ReceiveData(byte[] data, int length) => file.Write(data, 0, length);

        internal override void Complete() => file.Dispose();

        internal override void Abort()
        {
            file.Dispose();
            if (removeFileOnAbort)
                File.Delete(path);
        }

        public override void Dispose() => file.Dispose();
    }
}
