// Stand-in for the Unity engine: UnityWebRequest, sending real HTTP with System.Net.Http. A request sent
// in one frame is done by the next frame that asks (the runner waits for it, up to its timeout), so runs
// stay deterministic. One setting: UNITY_WEBREQUEST_REDIRECT="host=http://127.0.0.1:PORT[;host2=...]"
// sends requests for that host to the given local address instead.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>
    /// Performs the HTTP requests behind UnityWebRequest with one shared HttpClient. SendWebRequest
    /// records the frame and starts Send, which fills in the response code, headers, handler data,
    /// result and error. Once a later frame asks, isDone on the request or on its operation blocks
    /// on that task and then completes the operation. Redirected rewrites the URL from an
    /// environment variable before sending.
    /// </summary>
    public abstract class DownloadHandler : IDisposable
    {
        internal byte[] m_data;
        public byte[] data => m_data;
        public string text => m_data == null ? "" : Encoding.UTF8.GetString(m_data);
        public bool isDone { get; internal set; }
        public string error { get; internal set; }
        public void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public abstract class UploadHandler : IDisposable
    {
        internal byte[] m_data;
        public byte[] data => m_data;
        public string contentType { get; set; }
        public void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { m_data = data; }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
        public override bool isDone
        {
            get
            {
                if (!m_done && webRequest != null && Time.frameCount > webRequest.sentFrame) webRequest.WaitForResponse();
                return m_done;
            }
        }
    }

    public partial class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }

        public const string kHttpVerbGET = "GET", kHttpVerbPOST = "POST", kHttpVerbPUT = "PUT", kHttpVerbDELETE = "DELETE", kHttpVerbHEAD = "HEAD";
        /// <summary>
        /// Redirects are never followed here, so a 3xx reply ends the request as Success with that
        /// code and the redirect's own body, or as ProtocolError when redirectLimit is 0; Unity
        /// follows redirects itself up to redirectLimit.
        /// </summary>
        static readonly HttpClient client = new(new SocketsHttpHandler { AllowAutoRedirect = false }) { Timeout = Timeout.InfiniteTimeSpan };

        readonly Dictionary<string, string> requestHeaders = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> responseHeaders;
        Task task;
        UnityWebRequestAsyncOperation operation;
        internal int sentFrame;

        public string url { get; set; }
        public string method { get; set; } = kHttpVerbGET;
        public int timeout { get; set; }
        public int redirectLimit { get; set; } = 32;
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool disposeUploadHandlerOnDispose { get; set; } = true;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        bool done;
        public bool isDone
        {
            get { if (!done && task != null && Time.frameCount > sentFrame) WaitForResponse(); return done; }
            private set => done = value;
        }

        public UnityWebRequest() { }
        public UnityWebRequest(string url) { this.url = url; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url; this.method = method; this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler;
        }

        public static UnityWebRequest Get(string uri) => new(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Delete(string uri) => new(uri, kHttpVerbDELETE);
        public static UnityWebRequest Put(string uri, string bodyData) => Put(uri, Encoding.UTF8.GetBytes(bodyData ?? ""));
        public static UnityWebRequest Put(string uri, byte[] bodyData) => new(uri, kHttpVerbPUT, new DownloadHandlerBuffer(), new UploadHandlerRaw(bodyData));

        public void SetRequestHeader(string name, string value) => requestHeaders[name] = value;

        // UNITY_WEBREQUEST_REDIRECT: requests for a named host go to its local address.
        internal static string Redirected(string url)
        {
            string setting = Environment.GetEnvironmentVariable("UNITY_WEBREQUEST_REDIRECT");
            if (string.IsNullOrEmpty(setting) || !Uri.TryCreate(url, UriKind.Absolute, out Uri uri)) return url;
            foreach (string entry in setting.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                int eq = entry.IndexOf('=');
                if (eq <= 0 || !string.Equals(entry.Substring(0, eq), uri.Host, StringComparison.OrdinalIgnoreCase)) continue;
                return entry.Substring(eq + 1).TrimEnd('/') + uri.PathAndQuery;
            }
            return url;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its field cannot be altered");
            operation = new UnityWebRequestAsyncOperation { webRequest = this };
            sentFrame = Time.frameCount;
            task = Send();
            return operation;
        }

        async Task Send()
        {
            try
            {
                using var message = new HttpRequestMessage(new HttpMethod(method), Redirected(url));
                if (uploadHandler?.m_data != null)
                {
                    message.Content = new ByteArrayContent(uploadHandler.m_data);
                    if (uploadHandler.contentType != null) message.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType);
                }
                foreach (var h in requestHeaders)
                    if (!message.Headers.TryAddWithoutValidation(h.Key, h.Value))
                    {
                        message.Content ??= new ByteArrayContent(Array.Empty<byte>());
                        message.Content.Headers.Remove(h.Key);
                        message.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }
                // A timeout of 0 gives a 100-second limit in this stub, while in Unity 0 means the
                // request never times out.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeout > 0 ? timeout : 100));
                using HttpResponseMessage response = await client.SendAsync(message, cts.Token).ConfigureAwait(false);
                byte[] body = await response.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false);
                responseCode = (long)response.StatusCode;
                responseHeaders = response.Headers.Concat(response.Content.Headers).ToDictionary(h => h.Key, h => string.Join(", ", h.Value), StringComparer.OrdinalIgnoreCase);
                if (downloadHandler != null) { downloadHandler.m_data = body; downloadHandler.isDone = true; }
                bool redirect = responseCode >= 300 && responseCode < 400;
                if (responseCode >= 400 || (redirect && redirectLimit == 0))
                {
                    result = Result.ProtocolError;
                    error = redirect ? "Redirect limit exceeded" : $"HTTP/1.1 {responseCode} {response.ReasonPhrase}";
                }
                else result = Result.Success;
            }
            catch (OperationCanceledException) { result = Result.ConnectionError; error = "Request timeout"; responseCode = 0; }
            catch (Exception e) when (e is HttpRequestException || e is System.Net.Sockets.SocketException || e is UriFormatException || e is InvalidOperationException)
            {
                result = Result.ConnectionError; error = "Cannot connect to destination host"; responseCode = 0;
            }
        }

        internal void WaitForResponse()
        {
            if (done || task == null) return;
            try { task.Wait(); } catch (AggregateException) { }
            isDone = true;
            operation.Complete();
        }

        public void Abort()
        {
            if (done) return;
            result = Result.ConnectionError; error = "Request aborted"; isDone = true;
            operation?.Complete();
        }

        public void Dispose()
        {
            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
            if (disposeUploadHandlerOnDispose) uploadHandler?.Dispose();
        }
    }
}
