// Stands in for part of the Unity engine: UnityEngine.Networking's UnityWebRequest and its async operation.
// Requests are real: http(s) through HttpClient, file:// addresses (and plain paths) read from disk.
using System;
using System.Collections.Generic;
using System.IO;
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
            ConnectionError,
            ProtocolError,
            DataProcessingError
        }

        private static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        private readonly object _gate = new object();
        private readonly string _url;
        private readonly string _method;
        private readonly List<KeyValuePair<string, string>> _headers = new List<KeyValuePair<string, string>>();
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        private UnityWebRequestAsyncOperation _operation;
        private Result _result = Result.InProgress;
        private string _error;
        private volatile bool _aborted;

        internal UnityWebRequest(string url, string method, DownloadHandler downloadHandler)
        {
            _url = url;
            _method = method;
            this.downloadHandler = downloadHandler;
        }

        public DownloadHandler downloadHandler { get; }

        // Seconds before the request fails; 0 waits without limit.
        public int timeout { get; set; }

        public Result result
        {
            get
            {
                lock (_gate)
                {
                    return _result;
                }
            }
        }

        public string error
        {
            get
            {
                lock (_gate)
                {
                    return _error;
                }
            }
        }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, HttpMethod.Get.Method, new DownloadHandler());
        }

        public void SetRequestHeader(string name, string value)
        {
            if (_operation != null)
            {
                throw new InvalidOperationException("UnityWebRequest has already been sent; its request headers cannot be altered");
            }
            _headers.Add(new KeyValuePair<string, string>(name, value));
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_operation != null)
            {
                throw new InvalidOperationException("UnityWebRequest has already been sent; cannot begin sending the request again");
            }
            _operation = new UnityWebRequestAsyncOperation();
            if (timeout > 0)
            {
                _cancellation.CancelAfter(TimeSpan.FromSeconds(timeout));
            }
            // The transfer runs on a thread-pool thread, and the operation is marked done from
            // that thread (or from the thread that calls Abort), not on the main thread as in
            // Unity.
            Task.Run(RunAsync);
            return _operation;
        }

        public void Abort()
        {
            if (_operation == null)
            {
                return;
            }
            _aborted = true;
            _cancellation.Cancel();
            Complete(Result.ConnectionError, "Request aborted");
        }

        /// <summary>
        /// This only aborts a request that is still running; Unity's Dispose also disposes the
        /// download handler by default, which this stub never does.
        /// </summary>
        public void Dispose()
        {
            if (_operation != null && !_operation.isDone)
            {
                Abort();
            }
        }

        private async Task RunAsync()
        {
            try
            {
                byte[] data;
                if (TryGetLocalPath(_url, out string path))
                {
                    if (!File.Exists(path))
                    {
                        Complete(Result.ConnectionError, "Cannot connect to destination host");
                        return;
                    }
                    data = await File.ReadAllBytesAsync(path, _cancellation.Token).ConfigureAwait(false);
                }
                else
                {
                    using var message = new HttpRequestMessage(new HttpMethod(_method), _url);
                    foreach (KeyValuePair<string, string> header in _headers)
                    {
                        message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                    using HttpResponseMessage response = await Client.SendAsync(message, _cancellation.Token).ConfigureAwait(false);
                    data = await response.Content.ReadAsByteArrayAsync(_cancellation.Token).ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        downloadHandler?.ReceiveData(data);
                        Complete(Result.ProtocolError, "HTTP/1.1 " + (int)response.StatusCode + " " + response.ReasonPhrase);
                        return;
                    }
                }
                string processingError = downloadHandler?.ReceiveData(data);
                if (processingError != null)
                {
                    Complete(Result.DataProcessingError, processingError);
                    return;
                }
                Complete(Result.Success, null);
            }
            catch (OperationCanceledException)
            {
                Complete(Result.ConnectionError, _aborted ? "Request aborted" : "Request timeout");
            }
            catch (HttpRequestException exception)
            {
                Complete(Result.ConnectionError, exception.Message);
            }
            catch (Exception exception)
            {
                Complete(Result.ConnectionError, exception.Message);
            }
        }

        // The first outcome stands; a later one (a transfer ending after Abort) is dropped.
        private void Complete(Result outcome, string message)
        {
            lock (_gate)
            {
                if (_result != Result.InProgress)
                {
                    return;
                }
                _result = outcome;
                _error = message;
            }
            _operation.Complete();
        }

        private static bool TryGetLocalPath(string url, out string path)
        {
            path = null;
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out Uri uri) || !uri.IsFile)
            {
                return false;
            }
            path = uri.LocalPath;
            return true;
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation()
        {
        }

        internal void Complete()
        {
            MarkDone();
        }
    }
}
