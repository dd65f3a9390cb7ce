// Stands in for the Unity engine's UnityWebRequest: one HTTP request, sent through HttpClient.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            /// <summary>No HTTP answer: refused, unreachable, or timed out.</summary>
            ConnectionError,
            /// <summary>An HTTP answer with a status of 400 or above.</summary>
            ProtocolError,
        }

        static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        readonly List<KeyValuePair<string, string>> _headers = new();
        readonly Dictionary<string, string> _responseHeaders = new(StringComparer.OrdinalIgnoreCase);
        readonly CancellationTokenSource _abort = new();
        readonly string _url, _method;
        bool _sent;

        public UnityWebRequest(string url, string method)
        {
            _url = url;
            _method = method;
        }

        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }

        /// <summary>Seconds before the request gives up; 0 waits for ever.</summary>
        public int timeout { get; set; }

        /// <summary>The HTTP status, or 0 while none has arrived.</summary>
        public long responseCode { get; private set; }
        public Result result { get; private set; } = Result.InProgress;

        public void SetRequestHeader(string name, string value) => _headers.Add(new(name, value));

        /// <summary>A header of the answer, or null when it had none.</summary>
        public string GetResponseHeader(string name)
        {
            lock (_responseHeaders) return _responseHeaders.TryGetValue(name, out var value) ? value : null;
        }

        /// <summary>Start the request; the operation is done, and completed raised on the frame loop, once the answer is in.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_sent) throw new InvalidOperationException("a UnityWebRequest is sent only once");
            _sent = true;
            var operation = new UnityWebRequestAsyncOperation();
            _ = Send(operation);
            return operation;
        }

        async Task Send(UnityWebRequestAsyncOperation operation)
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(_abort.Token);
            if (timeout > 0) deadline.CancelAfter(TimeSpan.FromSeconds(timeout));
            try
            {
                using var message = new HttpRequestMessage(new HttpMethod(_method), _url);
                if (uploadHandler?.data != null)
                {
                    message.Content = new ByteArrayContent(uploadHandler.data);
                    if (uploadHandler.contentType != null) message.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType);
                }
                foreach (var header in _headers)
                {
                    if (message.Headers.TryAddWithoutValidation(header.Key, header.Value) || message.Content == null) continue;
                    // Content-Type and the like belong to the body.
                    message.Content.Headers.Remove(header.Key);
                    message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }

                using var response = await Client.SendAsync(message, deadline.Token).ConfigureAwait(false);
                byte[] body = await response.Content.ReadAsByteArrayAsync(deadline.Token).ConfigureAwait(false);
                lock (_responseHeaders)
                {
                    foreach (var header in response.Headers) _responseHeaders[header.Key] = string.Join(", ", header.Value);
                    foreach (var header in response.Content.Headers) _responseHeaders[header.Key] = string.Join(", ", header.Value);
                }
                downloadHandler?.Receive(body);
                responseCode = (long)response.StatusCode;
                result = responseCode >= 400 ? Result.ProtocolError : Result.Success;
            }
            catch (OperationCanceledException)
            {
                // Timed out, or aborted by Dispose.
                result = Result.ConnectionError;
            }
            catch (HttpRequestException)
            {
                result = Result.ConnectionError;
            }
            finally
            {
                operation.Finish();
            }
        }

        /// <summary>Abort the request if it is still under way.</summary>
        public void Dispose() => _abort.Cancel();
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation() { }
    }

    public class UploadHandler
    {
        internal byte[] data;
        public string contentType { get; set; }
    }

    /// <summary>Sends a byte array as the request body.</summary>
    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public class DownloadHandler
    {
        internal byte[] data;

        /// <summary>The body as UTF-8 text, or null before it arrived.</summary>
        public string text => data == null ? null : System.Text.Encoding.UTF8.GetString(data);

        internal void Receive(byte[] body) => data = body;
    }

    /// <summary>Keeps the whole answer body in memory.</summary>
    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }
}
