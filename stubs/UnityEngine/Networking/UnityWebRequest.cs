// Stand-in for the Unity engine: UnityWebRequest over HttpClient, finished on the main thread.
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";

        private static readonly HttpClient client = new HttpClient(new SocketsHttpHandler { AutomaticDecompression = System.Net.DecompressionMethods.All })
        {
            Timeout = System.Threading.Timeout.InfiniteTimeSpan,
        };

        private CancellationTokenSource cancel;
        private UnityWebRequestAsyncOperation operation;
        private volatile float progress;
        private bool disposed;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string uri) =>
            new UnityWebRequest(uri, kHttpVerbGET) { downloadHandler = new DownloadHandlerBuffer() };

        public string url { get; set; }
        public string method { get; set; }
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public bool isDone => result != Result.InProgress;
        public float downloadProgress => isDone ? 1f : progress;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its request cannot be sent again.");
            operation = new UnityWebRequestAsyncOperation(this);
            cancel = new CancellationTokenSource();
            if (timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            var token = cancel.Token;
            Task.Run(() => Run(token));
            return operation;
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            if (!isDone) cancel?.Cancel();
            downloadHandler?.Dispose();
        }

        // Runs off the main thread; the outcome is applied on the main thread at the next frame.
        private async Task Run(CancellationToken token)
        {
            Result outcome;
            string message = null;
            long code = 0;
            var handler = downloadHandler;
            try
            {
                if (IsLocalFile(url, out string path))
                {
                    byte[] data = await File.ReadAllBytesAsync(path, token);
                    handler?.Receive(data, 0, data.Length);
                    code = 200;
                    outcome = Result.Success;
                }
                else
                {
                    using var request = new HttpRequestMessage(new HttpMethod(method), url);
                    using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
                    code = (long)response.StatusCode;
                    long total = response.Content.Headers.ContentLength ?? -1;
                    using var body = await response.Content.ReadAsStreamAsync(token);
                    var buffer = new byte[81920];
                    long received = 0;
                    int n;
                    while ((n = await body.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                    {
                        handler?.Receive(buffer, 0, n);
                        received += n;
                        if (total > 0) progress = (float)received / total;
                    }
                    if (response.IsSuccessStatusCode)
                    {
                        outcome = Result.Success;
                    }
                    else
                    {
                        outcome = Result.ProtocolError;
                        message = "HTTP/1.1 " + code + " " + response.ReasonPhrase;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                outcome = Result.ConnectionError;
                message = disposed ? "Request aborted" : "Request timeout";
            }
            catch (Exception e) when (e is FileNotFoundException || e is DirectoryNotFoundException)
            {
                outcome = Result.ConnectionError;
                message = "Cannot connect to destination host";
            }
            catch (Exception e)
            {
                outcome = Result.ConnectionError;
                message = e is HttpRequestException ? "Cannot connect to destination host" : e.Message;
            }
            try
            {
                handler?.Finish(outcome == Result.Success);
            }
            catch (Exception e)
            {
                if (outcome == Result.Success)
                {
                    outcome = Result.DataProcessingError;
                    message = e.Message;
                }
            }
            EngineHost.Post(() =>
            {
                error = message;
                result = outcome;
                operation.Complete();
            });
        }

        private static bool IsLocalFile(string url, out string path)
        {
            path = null;
            if (url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            {
                path = new Uri(url).LocalPath;
                return true;
            }
            if (Path.IsPathRooted(url) && !url.Contains("://"))
            {
                path = url;
                return true;
            }
            return false;
        }

        public enum Result
        {
            InProgress = 0,
            Success = 1,
            ConnectionError = 2,
            ProtocolError = 3,
            DataProcessingError = 4
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET) { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
    }
}
