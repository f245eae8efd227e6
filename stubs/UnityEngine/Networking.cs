// Stand-in for the Unity engine's UnityWebRequest (UnityEngine.Networking), not Unity's code: a real HTTP GET.
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        /// <summary>
        /// Lacks Unity's DataProcessingError value.
        /// </summary>
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError
        }

        static readonly HttpClient client = new HttpClient();

        readonly string url;
        Task sending;
        long received;
        long length = -1;

        public DownloadHandler downloadHandler = new DownloadHandler();

        public Result result { get; private set; }
        public string error { get; private set; }
        public bool isDone => sending != null && sending.IsCompleted;
        public float downloadProgress => isDone ? 1f : length > 0 ? (float)received / length : 0f;

        UnityWebRequest(string url) => this.url = url;

        public static UnityWebRequest Get(string url) => new UnityWebRequest(url);

        public AsyncOperation SendWebRequest()
        {
            sending = Send();
            return new AsyncOperation(sending);
        }

        async Task Send()
        {
            try
            {
                using HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                if (!response.IsSuccessStatusCode)
                {
                    error = "HTTP/1.1 " + (int)response.StatusCode + " " + response.ReasonPhrase;
                    result = Result.ProtocolError;
                    return;
                }
                length = response.Content.Headers.ContentLength ?? -1;
                using Stream body = await response.Content.ReadAsStreamAsync();
                using Stream target = downloadHandler.Open();
                byte[] buffer = new byte[81920];
                int count;
                while ((count = await body.ReadAsync(buffer)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, count));
                    received += count;
                }
                result = Result.Success;
            }
            catch (HttpRequestException e)
            {
                error = e.Message;
                result = Result.ConnectionError;
            }
        }

        /// <summary>
        /// Does nothing here, where Unity's Dispose releases the request and, by default, its
        /// handlers.
        /// </summary>
        public void Dispose()
        {
        }
    }

    // Keeps the answer's body in memory.
    public class DownloadHandler
    {
        readonly MemoryStream data = new MemoryStream();

        public string text => Encoding.UTF8.GetString(data.ToArray());

        internal virtual Stream Open() => data;
    }

    // Writes a successful answer's body to its file, making the file's folder.
    public class DownloadHandlerFile : DownloadHandler
    {
        readonly string path;

        public DownloadHandlerFile(string path) => this.path = path;

        internal override Stream Open()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return File.Create(path);
        }
    }
}
