// Stand-in for the Unity engine's web request handlers: UploadHandler/UploadHandlerRaw hold the bytes
// to send, DownloadHandler/DownloadHandlerBuffer keep the bytes received.
using System.Text;

namespace UnityEngine.Networking
{
    public class UploadHandler
    {
        internal byte[] data;
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data;
        }
    }

    public class DownloadHandler
    {
        internal byte[] data;

        /// <summary>The body received, read as UTF-8.</summary>
        public string text => data == null ? null : Encoding.UTF8.GetString(data);
    }

    public class DownloadHandlerBuffer : DownloadHandler
    {
    }
}
