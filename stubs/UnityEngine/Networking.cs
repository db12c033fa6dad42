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

        public static UnityWebRequest Get(string uri) => new UnityWebRequest { Url = uri };

        public UnityWebRequestAsyncOperation SendWebRequest() => new UnityWebRequestAsyncOperation { Task = downloadHandler.Receive(Client.GetByteArrayAsync(Url)) };
    }

    // Done once the body is in memory, or written to the file for DownloadHandlerFile.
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

        internal override async Task Receive(Task<byte[]> body) => File.WriteAllBytes(Path, await body);
    }
}
