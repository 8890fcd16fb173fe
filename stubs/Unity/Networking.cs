// Stand-in for the Unity engine: UnityWebRequest handing on to System.Net.Http.HttpClient.
// Completion is raised on the main thread by the frame loop, as the engine does.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class AsyncOperation
    {
        Action<AsyncOperation> _completed;
        public bool isDone { get; internal set; }
        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value(this); else _completed += value; }
            remove => _completed -= value;
        }
        internal void Finish() { isDone = true; _completed?.Invoke(this); _completed = null; }
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UploadHandler : IDisposable { public byte[] data { get; protected set; } public void Dispose() { } }
    public class UploadHandlerRaw : UploadHandler { public UploadHandlerRaw(byte[] data) { this.data = data; } }

    public class DownloadHandler : IDisposable
    {
        public byte[] data { get; internal set; }
        public string text => data == null ? null : System.Text.Encoding.UTF8.GetString(data);
        public void Dispose() { }
    }
    public class DownloadHandlerBuffer : DownloadHandler { }

    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET", kHttpVerbPOST = "POST";
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        static readonly ConcurrentQueue<Action> Done = new ConcurrentQueue<Action>();
        static bool _hooked;
        readonly Dictionary<string, string> _headers = new Dictionary<string, string>();
        readonly CancellationTokenSource _abort = new CancellationTokenSource();

        public string url { get; set; }
        public string method { get; set; }
        public int timeout { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isDone { get; private set; }

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public static UnityWebRequest Get(string url) => new UnityWebRequest(url, kHttpVerbGET) { downloadHandler = new DownloadHandlerBuffer() };
        public void SetRequestHeader(string name, string value) => _headers[name] = value;
        public void Abort() => _abort.Cancel();
        /// <summary>
        /// Only the abort source is disposed here; the upload and download handlers are left alone,
        /// unlike Unity, which by default disposes both handlers along with the request.
        /// </summary>
        public void Dispose() => _abort.Dispose();

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (!_hooked) { _hooked = true; PlayerLoop.AfterUpdate += () => { while (Done.TryDequeue(out var a)) a(); }; }
            var op = new UnityWebRequestAsyncOperation { webRequest = this };
            Task.Run(Send).ContinueWith(_ => Done.Enqueue(() => { isDone = true; op.Finish(); }));
            return op;
        }

        async Task Send()
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(_abort.Token);
            if (timeout > 0) cts.CancelAfter(TimeSpan.FromSeconds(timeout));
            try
            {
                var req = new HttpRequestMessage(new HttpMethod(method), url);
                string contentType = null;
                if (uploadHandler != null) req.Content = new ByteArrayContent(uploadHandler.data ?? new byte[0]);
                foreach (var h in _headers)
                {
                    if (h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) contentType = h.Value;
                    else req.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
                if (req.Content != null && contentType != null) req.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
                using var resp = await Client.SendAsync(req, cts.Token);
                responseCode = (long)resp.StatusCode;
                var body = await resp.Content.ReadAsByteArrayAsync(cts.Token);
                if (downloadHandler != null) downloadHandler.data = body;
                result = resp.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                if (!resp.IsSuccessStatusCode) error = "HTTP/1.1 " + responseCode;
            }
            catch (Exception e)
            {
                result = Result.ConnectionError;
                // A timeout also ends here, with ConnectionError and the exception's own message,
                // unlike Unity, which reports a timeout with its own "Request timeout" error text.
                error = _abort.IsCancellationRequested ? "Request aborted" : e.Message;
            }
        }
    }
}
