// Stand-in for the game engine's UnityEngine.Networking, not the engine itself: UnityWebRequest
// does real HTTP through .NET's HttpClient, with only the members the scripts in src/ call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        /// <summary>
        /// Empty, not null, until a body has arrived.
        /// </summary>
        public byte[] data { get; internal set; } = new byte[0];

        /// <summary>
        /// This stub always decodes as UTF-8, while the engine takes the charset from the
        /// response's Content-Type when one is given.
        /// </summary>
        public string text
        {
            get
            {
                return Encoding.UTF8.GetString(data);
            }
        }
    }

    public class UploadHandler
    {
        public byte[] data { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        static readonly HttpClient client = new HttpClient(new SocketsHttpHandler { UseProxy = false }) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>();
        readonly Dictionary<string, string> responseHeaders = new Dictionary<string, string>();
        readonly CancellationTokenSource abort = new CancellationTokenSource();
        AsyncOperation operation;
        long bytesReceived;
        long bytesExpected;

        /// <summary>
        /// In the engine's UnityWebRequest, url, uri and downloadHandler can be set; here url is
        /// assigned only by Get, and uri and downloadHandler are read-only.
        /// </summary>
        public string url { get; private set; }
        public Uri uri
        {
            get
            {
                return new Uri(url);
            }
        }
        public string method { get; private set; }
        /// <summary>
        /// Seconds for the whole request; 0 waits for as long as it takes.
        /// </summary>
        public int timeout { get; set; }
        /// <summary>
        /// 0 until a response arrives.
        /// </summary>
        public long responseCode { get; private set; }
        /// <summary>
        /// Null on success; "Request timeout" when the timeout passes; a status text for HTTP 400 and
        /// above.
        /// </summary>
        public string error { get; private set; }
        /// <summary>
        /// No complete response: refused, unresolved, timed out or aborted.
        /// </summary>
        public bool isNetworkError { get; private set; }
        public bool isHttpError
        {
            get
            {
                return responseCode >= 400;
            }
        }
        public DownloadHandler downloadHandler { get; } = new DownloadHandler();
        /// <summary>
        /// None for a GET.
        /// </summary>
        public UploadHandler uploadHandler { get; private set; }
        public float downloadProgress
        {
            get
            {
                if (operation != null && operation.isDone)
                {
                    return 1.0f;
                }
                return bytesExpected > 0 ? (float)bytesReceived / bytesExpected : 0.0f;
            }
        }

        /// <summary>
        /// A url without a scheme is taken as http://, as the engine does.
        /// </summary>
        public static UnityWebRequest Get(string url)
        {
            return new UnityWebRequest { url = url.Contains("://") ? url : "http://" + url, method = "GET" };
        }

        public void SetRequestHeader(string name, string value)
        {
            requestHeaders[name] = value;
        }

        public string GetRequestHeader(string name)
        {
            string value;
            return requestHeaders.TryGetValue(name, out value) ? value : "";
        }

        public Dictionary<string, string> GetResponseHeaders()
        {
            return responseHeaders;
        }

        public string GetResponseHeader(string name)
        {
            string value;
            return responseHeaders.TryGetValue(name, out value) ? value : null;
        }

        public AsyncOperation SendWebRequest()
        {
            operation = new AsyncOperation(Receive());
            return operation;
        }

        async Task Receive()
        {
            HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), url);
            foreach (KeyValuePair<string, string> header in requestHeaders)
            {
                if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value))
                {
                    // Content-Type belongs to a body, so a GET that sets it carries an empty one.
                    request.Content = request.Content ?? new ByteArrayContent(new byte[0]);
                    request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
            using (CancellationTokenSource timer = new CancellationTokenSource())
            using (CancellationTokenSource cancel = CancellationTokenSource.CreateLinkedTokenSource(abort.Token, timer.Token))
            {
                if (timeout > 0)
                {
                    timer.CancelAfter(timeout * 1000);
                }
                try
                {
                    using (HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel.Token))
                    {
                        foreach (KeyValuePair<string, IEnumerable<string>> header in response.Headers.Concat(response.Content.Headers))
                        {
                            responseHeaders[header.Key] = string.Join(", ", header.Value);
                        }
                        responseCode = (long)response.StatusCode;
                        bytesExpected = response.Content.Headers.ContentLength ?? 0;
                        MemoryStream body = new MemoryStream();
                        Stream stream = await response.Content.ReadAsStreamAsync(cancel.Token);
                        byte[] buffer = new byte[8192];
                        int read;
                        while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, cancel.Token)) > 0)
                        {
                            body.Write(buffer, 0, read);
                            bytesReceived += read;
                        }
                        downloadHandler.data = body.ToArray();
                        if (isHttpError)
                        {
                            error = string.Format("HTTP/{0} {1} {2}", response.Version, responseCode, response.ReasonPhrase);
                        }
                    }
                }
                catch (Exception e)
                {
                    isNetworkError = true;
                    error = timer.IsCancellationRequested ? "Request timeout" : abort.IsCancellationRequested ? "Request aborted" : e.Message;
                }
            }
        }

        public void Abort()
        {
            abort.Cancel();
        }

        public void Dispose()
        {
            Abort();
        }
    }
}
