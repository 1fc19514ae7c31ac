// Stand-in for Unity's download/upload handlers and the web request's AsyncOperation.
using System;
using System.Text;

namespace UnityEngine.Networking
{
    public partial class DownloadHandler : IDisposable
    {
        internal byte[] StandInData;
        internal bool StandInDone;

        public string text => StandInData == null ? "" : Encoding.UTF8.GetString(StandInData);
        public virtual void Dispose() { }
    }

    /// <summary>Keeps the whole response body in memory.</summary>
    public sealed partial class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public partial class UploadHandler : IDisposable
    {
        internal byte[] StandInData;

        public string contentType { get; set; } = "application/octet-stream";
        public float progress { get; internal set; }
        public virtual void Dispose() { }
    }

    public sealed partial class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { StandInData = data; }
    }

    /// <summary>Yielded by a coroutine, which waits until the request is done.</summary>
    public partial class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
        public override bool isDone => webRequest.isDone;
    }
}
