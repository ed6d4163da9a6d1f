// Stand-in for the Unity engine: only the members this plug-in uses.
using System;
using System.IO;

namespace UnityEngine.Networking
{
    /// <summary>Reads a local file (a path or a file:// address) or asks a server on this machine (http://127.0.0.1 or
    /// localhost); any other address ends in ConnectionError: no other network is reached.</summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }
        public string url { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public UnityWebRequest(string url) { this.url = url; }

        /// <summary>
        /// Finishes before returning, with isDone already true, whereas Unity's request completes
        /// over later frames.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            string path = url == null ? null : url.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? Uri.UnescapeDataString(url.Substring(7))
                : Path.IsPathRooted(url) ? url : null;
            if (path != null && File.Exists(path))
            {
                byte[] data = File.ReadAllBytes(path);
                result = Result.Success;
                downloadHandler?.Receive(path, data);
            }
            else if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && uri.IsLoopback && uri.Scheme.StartsWith("http"))
                try
                {
                    using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                    using var response = http.GetAsync(uri).Result;
                    byte[] data = response.Content.ReadAsByteArrayAsync().Result;
                    result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                    error = response.IsSuccessStatusCode ? null : "HTTP/1.1 " + (int)response.StatusCode;
                    downloadHandler?.Receive(uri.AbsolutePath, data);
                }
                catch (Exception) { result = Result.ConnectionError; error = "Cannot connect to destination host"; }
            else { result = Result.ConnectionError; error = "Cannot connect to destination host"; }
            return new UnityWebRequestAsyncOperation { webRequest = this, isDone = true };
        }

        /// <summary>
        /// Only drops the handler reference; Unity's Dispose also releases the native request.
        /// </summary>
        public void Dispose() => downloadHandler = null;
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public abstract class DownloadHandler
    {
        internal abstract void Receive(string path, byte[] data);
        public virtual string text => null;
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        byte[] m_Data;
        internal override void Receive(string path, byte[] data) => m_Data = data;
        public override string text => m_Data == null ? null : System.Text.Encoding.UTF8.GetString(m_Data);
    }

    /// <summary>Makes an <see cref="AudioClip"/> named after the loaded file.</summary>
    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        AudioClip m_Clip;
        /// <summary>
        /// Both arguments are ignored, unlike Unity, which decodes by the given audio type.
        /// </summary>
        public DownloadHandlerAudioClip(string url, AudioType audioType) { }
        internal override void Receive(string path, byte[] data) => m_Clip = AudioClip.FromFile(path, data);
        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.m_Clip;
    }
}
