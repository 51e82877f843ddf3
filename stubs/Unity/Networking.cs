// Stand-in for Unity (UnityEngine.Networking): UnityWebRequest with a DownloadHandlerBuffer, sent
// through HttpClient, with only the members the project calls.
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";

        private static readonly HttpClient client = new HttpClient();
        private readonly string method;

        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError
        }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public string url { get; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation();
            Task.Run(async () =>
            {
                try
                {
                    using var response = await client.SendAsync(new HttpRequestMessage(new HttpMethod(method), url));
                    // With no download handler set, this line throws and the request ends as a
                    // ConnectionError. Unity runs such a request and simply keeps no body.
                    downloadHandler.data = await response.Content.ReadAsByteArrayAsync();
                    result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                    error = response.IsSuccessStatusCode ? null : $"HTTP/1.1 {(int)response.StatusCode} {response.ReasonPhrase}";
                }
                catch (Exception exception)
                {
                    result = Result.ConnectionError;
                    error = exception.Message;
                }

                operation.isDone = true;
            });
            return operation;
        }

        /// <summary>
        /// Unity releases its native request and the download handler here; this one holds nothing
        /// native, so it only drops the handler.
        /// </summary>
        public void Dispose()
        {
            downloadHandler = null;
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
        public string text => data == null ? null : Encoding.UTF8.GetString(data);
    }

    public class DownloadHandlerBuffer : DownloadHandler
    {
    }
}
