// Stand-in for the Unity engine's networking module: real HTTP through HttpClient.
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest
    {
        private static readonly HttpClient Client = new HttpClient();
        private string Url;
        public DownloadHandler downloadHandler = new DownloadHandler();
        public Result result;
        public string error;

        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest { Url = uri };

        public UnityWebRequestAsyncOperation SendWebRequest() => new UnityWebRequestAsyncOperation { Task = Send() };

        private async Task Send()
        {
            try
            {
                await downloadHandler.Receive(Client.GetByteArrayAsync(Url));
                result = Result.Success;
            }
            catch (HttpRequestException e)
            {
                result = e.StatusCode == null ? Result.ConnectionError : Result.ProtocolError;
                error = e.Message;
            }
        }
    }

    // Done once the body is in memory (or in the file of a DownloadHandlerFile), or the request failed.
    public class UnityWebRequestAsyncOperation : YieldInstruction
    {
        internal Task Task;
        internal override bool Waiting => !Task.IsCompleted;
    }

    public class DownloadHandler
    {
        public byte[] data;

        internal virtual async Task Receive(Task<byte[]> body) => data = await body;
    }

    public class DownloadHandlerFile : DownloadHandler
    {
        private readonly string Path;

        public DownloadHandlerFile(string path)
        {
            Path = path;
        }

        /// <summary>
        /// The whole body is held in memory before the file is written, where Unity's
        /// DownloadHandlerFile writes to disk as data arrives.
        /// </summary>
        internal override async Task Receive(Task<byte[]> body) => File.WriteAllBytes(Path, await body);
    }
}
