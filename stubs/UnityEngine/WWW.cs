// Stand-in for the engine's WWW download (UnityEngine) and its UnityException: fetches a URL (http(s) or file) on a worker thread;
// a coroutine yields it until the download is done. The texture is decoded from the bytes; a movie has no
// player here (an empty MovieTexture).
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
    public sealed class WWW : CustomYieldInstruction, IDisposable
    {
        private volatile bool done;
        private byte[] data;
        private string errorText;

        public WWW(string url)
        {
            this.url = url;
            Task.Run(() =>
            {
                try
                {
                    var uri = new Uri(url);
                    if (uri.IsFile)
                        data = File.ReadAllBytes(uri.LocalPath);
                    else
                        using (var client = new WebClient())
                            data = client.DownloadData(uri);
                }
                catch (Exception e)
                {
                    errorText = e.Message;
                }
                done = true;
            });
        }

        public string url { get; private set; }
        public bool isDone { get { return done; } }
        public float progress { get { return done ? 1f : 0f; } }
        /// <summary>Null while downloading and after a download that succeeded.</summary>
        public string error { get { return done ? errorText : null; } }
        public byte[] bytes { get { return data; } }
        /// <summary>Decodes the downloaded image into the given texture.</summary>
        public void LoadImageIntoTexture(Texture2D tex) { if (tex != null && data != null) tex.LoadImage(data); }
        public string text { get { return data == null ? string.Empty : Encoding.UTF8.GetString(data); } }

        public Texture2D texture
        {
            get
            {
                var t = new Texture2D(2, 2);
                if (data != null)
                    t.LoadImage(data);
                return t;
            }
        }

        public MovieTexture GetMovieTexture() { return new MovieTexture(); }

        public override bool keepWaiting { get { return !done; } }

        public void Dispose() { }
    }

    /// <summary>An error the engine reports (the type scripts catch).</summary>
    public class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
        public UnityException(string message, Exception innerException) : base(message, innerException) { }
    }
}
