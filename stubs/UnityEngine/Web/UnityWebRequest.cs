// Stand-in for Unity's UnityWebRequest: real HTTP through one shared HttpClient, on a background task.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public partial class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        static readonly HttpClient Client = new HttpClient(new HttpClientHandler { MaxAutomaticRedirections = 32 })
        {
            Timeout = System.Threading.Timeout.InfiniteTimeSpan,
        };

        readonly List<KeyValuePair<string, string>> requestHeaders = new List<KeyValuePair<string, string>>();
        Dictionary<string, string> responseHeaders;
        CancellationTokenSource cancel;
        UnityWebRequestAsyncOperation operation;
        volatile bool done, aborted;
        long received, expected = -1;
        string urlValue;

        public UnityWebRequest() { }
        public UnityWebRequest(string url) { this.url = url; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url;
            this.method = method;
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        /// <summary>A GET request with a DownloadHandlerBuffer.</summary>
        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET", new DownloadHandlerBuffer(), null);

        /// <summary>The address; one without a scheme is taken as http.</summary>
        public string url
        {
            get => urlValue;
            set => urlValue = string.IsNullOrEmpty(value) || value.Contains("://") ? value : "http://" + value;
        }

        public string method { get; set; } = "GET";
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        /// <summary>Seconds before the request is given up; 0 waits as long as it takes.</summary>
        public int timeout { get; set; }
        public bool isDone => done;
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }

        public void SetRequestHeader(string name, string value)
        {
            requestHeaders.RemoveAll(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase));
            requestHeaders.Add(new KeyValuePair<string, string>(name, value));
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its field cannot be altered");
            operation = new UnityWebRequestAsyncOperation { webRequest = this };
            cancel = new CancellationTokenSource();
            if (timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            Task.Run(Run);
            return operation;
        }

        public void Abort()
        {
            if (done) return;
            aborted = true;
            if (cancel != null) cancel.Cancel();
            else Finish(Result.ConnectionError, "Request aborted");
        }

        public void Dispose()
        {
            if (!done && cancel != null) Abort();
            downloadHandler?.Dispose();
            uploadHandler?.Dispose();
        }

        async Task Run()
        {
            Uri uri;
            if (!Uri.TryCreate(url ?? "", UriKind.Absolute, out uri)) { Finish(Result.ConnectionError, "Malformed URL"); return; }
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) { Finish(Result.ConnectionError, "Unsupported Protocol"); return; }
            try
            {
                using (HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(method), uri))
                {
                    if (uploadHandler != null)
                    {
                        message.Content = new ByteArrayContent(uploadHandler.StandInData ?? Array.Empty<byte>());
                        if (uploadHandler.contentType != null) message.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType);
                    }
                    foreach (KeyValuePair<string, string> h in requestHeaders)
                    {
                        if (message.Content != null && h.Key.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
                        {
                            message.Content.Headers.Remove(h.Key);
                            message.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                        }
                        else message.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }
                    using (HttpResponseMessage response = await Client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancel.Token))
                    {
                        if (uploadHandler != null) uploadHandler.progress = 1f;
                        responseCode = (long)response.StatusCode;
                        responseHeaders = response.Headers.Concat(response.Content.Headers)
                            .GroupBy(h => h.Key, StringComparer.OrdinalIgnoreCase)
                            .ToDictionary(g => g.Key, g => string.Join(", ", g.SelectMany(h => h.Value)), StringComparer.OrdinalIgnoreCase);
                        expected = response.Content.Headers.ContentLength ?? -1;
                        MemoryStream body = new MemoryStream();
                        using (Stream stream = await response.Content.ReadAsStreamAsync(cancel.Token))
                        {
                            byte[] buffer = new byte[16384];
                            int n;
                            while ((n = await stream.ReadAsync(buffer, 0, buffer.Length, cancel.Token)) > 0)
                            {
                                body.Write(buffer, 0, n);
                                Interlocked.Add(ref received, n);
                            }
                        }
                        if (downloadHandler != null) downloadHandler.StandInData = body.ToArray();
                        int code = (int)response.StatusCode;
                        if (code >= 400)
                            Finish(Result.ProtocolError, $"HTTP/{response.Version.Major}.{response.Version.Minor} {code} {response.ReasonPhrase}");
                        else Finish(Result.Success, null);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                Finish(Result.ConnectionError, aborted ? "Request aborted" : "Request timeout");
            }
            catch (HttpRequestException e)
            {
                SocketException socket = e.InnerException as SocketException;
                bool unresolved = socket != null && (socket.SocketErrorCode == SocketError.HostNotFound
                    || socket.SocketErrorCode == SocketError.NoData || socket.SocketErrorCode == SocketError.TryAgain);
                string text = unresolved ? "Cannot resolve destination host"
                    : e.HttpRequestError == HttpRequestError.SecureConnectionError ? "Unable to complete SSL connection"
                    : responseHeaders != null ? "Failed to receive data"
                    : "Cannot connect to destination host";
                Finish(Result.ConnectionError, text);
            }
            catch (Exception)
            {
                Finish(Result.ConnectionError, responseHeaders != null ? "Failed to receive data" : "Cannot connect to destination host");
            }
        }

        void Finish(Result outcome, string message)
        {
            if (done) return;
            result = outcome;
            error = message;
            if (downloadHandler != null) downloadHandler.StandInDone = true;
            done = true;
        }
    }
}
