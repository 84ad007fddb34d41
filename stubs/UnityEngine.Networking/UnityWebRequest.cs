// Stand-in for UnityEngine.Networking.UnityWebRequest: a GET of a local file path (or file:// URL) reads the file; anything else fails (no network).
using System;
using System.IO;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        internal byte[] bytes = new byte[0];
        public string text => System.Text.Encoding.UTF8.GetString(bytes);
        public bool isDone { get; internal set; }
        public string error { get; internal set; }
        public void Dispose() { }
    }

    internal class DownloadHandlerBuffer : DownloadHandler { }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }

        internal const string kHttpVerbGET = "GET";

        public UnityWebRequest() { }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        internal string url { get; set; }
        internal string method { get; set; } = kHttpVerbGET;
        /// <summary>
        /// Every request starts with a buffer handler here; Unity's constructors leave it null, and
        /// only helpers like Get attach one.
        /// </summary>
        public DownloadHandler downloadHandler { get; set; } = new DownloadHandlerBuffer();
        public Result result { get; private set; } = Result.InProgress;
        internal string error { get; private set; }
        internal long responseCode { get; private set; }
        internal bool isDone { get; private set; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET);

        /// <summary>Completes at once: reads the local file the url names, or fails.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // The request finishes before this returns, unlike Unity, where it completes on a
            // later frame; any non-file scheme fails here instead of using the network.
            string path = url ?? string.Empty;
            if (path.StartsWith("file://", StringComparison.OrdinalIgnoreCase)) path = new Uri(path).LocalPath;
            bool remote = path.Contains("://");
            try
            {
                if (remote) throw new IOException("No network in this build: " + url);
                var data = File.ReadAllBytes(path);
                if (downloadHandler != null) { downloadHandler.bytes = data; downloadHandler.isDone = true; }
                result = Result.Success;
                responseCode = 200;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
            {
                result = Result.ConnectionError;
                error = e is FileNotFoundException || e is DirectoryNotFoundException ? "Cannot connect to destination host" : e.Message;
                if (downloadHandler != null) downloadHandler.error = error;
            }

            isDone = true;
            var operation = new UnityWebRequestAsyncOperation();
            operation.m_IsDone = true;
            operation.m_Progress = 1f;
            return operation;
        }
        public void Dispose() { }
    }
}
