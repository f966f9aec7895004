// Stand-in for the Unity engine's UnityWebRequest: an HTTP request done for real with HttpClient.
// When the environment variable STANDIN_WEB_BASE is set (e.g. http://127.0.0.1:5005), it replaces the
// scheme, host and port of every request, so the requests reach stand-ins on this machine.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        private static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private readonly string _url;
        private readonly string _method;
        private readonly List<KeyValuePair<string, string>> _headers = new List<KeyValuePair<string, string>>();
        private CancellationTokenSource _cts;

        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        /// <summary>Seconds; 0 waits without limit.</summary>
        public int timeout { get; set; }
        public Result result { get; private set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }

        public UnityWebRequest(string url, string method)
        {
            _url = url;
            _method = method;
        }

        public static UnityWebRequest Get(string url)
        {
            return new UnityWebRequest(url, "GET") { downloadHandler = new DownloadHandlerBuffer() };
        }

        public void SetRequestHeader(string name, string value)
        {
            _headers.Add(new KeyValuePair<string, string>(name, value));
        }

        /// <summary>
        /// Starts the request at once; the returned operation is done when the reply has been read
        /// or the request failed.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            _cts = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            return new UnityWebRequestAsyncOperation(Send(_cts.Token));
        }

        private async Task Send(CancellationToken token)
        {
            try
            {
                using HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(_method), Target(_url));
                if(uploadHandler != null) request.Content = new ByteArrayContent(uploadHandler.data);
                // Content headers such as Content-Type belong to the body.
                foreach(var h in _headers)
                    if(!request.Headers.TryAddWithoutValidation(h.Key, h.Value))
                        request.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
                using HttpResponseMessage response = await Client.SendAsync(request, token);
                byte[] body = await response.Content.ReadAsByteArrayAsync(token);
                if(downloadHandler != null) downloadHandler.data = body;
                responseCode = (long)response.StatusCode;
                if(response.IsSuccessStatusCode) result = Result.Success;
                else
                {
                    result = Result.ProtocolError;
                    error = "HTTP/" + response.Version + " " + responseCode + " " + response.ReasonPhrase;
                }
            }
            catch(OperationCanceledException)
            {
                result = Result.ConnectionError;
                error = "Request timeout";
            }
            catch(Exception e)
            {
                result = Result.ConnectionError;
                error = e.Message;
            }
        }

        /// <summary>
        /// The URL with its scheme, host and port taken from STANDIN_WEB_BASE when that is set.
        /// </summary>
        private static Uri Target(string url)
        {
            string b = Environment.GetEnvironmentVariable("STANDIN_WEB_BASE");
            if(string.IsNullOrEmpty(b)) return new Uri(url);
            return new Uri(new Uri(b).GetLeftPart(UriPartial.Authority) + new Uri(url).PathAndQuery);
        }

        public void Dispose()
        {
            _cts?.Dispose();
        }
    }
}
