/*
 * Performs single HTTP exchanges for Web. A caller gets a wrap from WebRequestWrapFactory, sets
 * its URL, body source, timeout and optional progress, and calls RequestSync or RequestAsync.
 * Status, body and error kind are then read back from the same object. RequestSync builds a
 * WebRequest, applies the proxy from Web.GetWebProxy and the Metadata headers, writes the body and
 * reads the answer into a stream, a file or the Response string, catching failures into Error
 * instead of throwing. Web reads Error, ResponseStatusCode and webExceptionStatus to tell a
 * timeout, an unreachable server and an HTTP error apart.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace amazon.lib
{
    /// <summary>
    /// Kind of failure of one web request; None when it succeeded.
    /// </summary>
    public enum WebRequestWrapErrorEnum
    {
        None = 0,
        Unexpected,
        UserCancel,
        WebException,
        IOException,
        SocketException,
        OutOfMemoryException,
        ServerDown,
    }

    /// <summary>
    /// [Flags] lets values be combined bitwise; None is the only value defined here.
    /// </summary>
    [Flags]
    public enum WebRequestWrapOptionsEnum
    {
        None = 0,
    }

    /// <summary>
    /// One HTTP request and its answer. The body is, in this order of precedence, ContentData
    /// (multipart form), ContentFilePath (raw file) or ContentString (form-encoded); with none of
    /// them the request is a GET. The answer goes to ResponseStream, ResponseFilePath or Response.
    /// </summary>
    public interface IWebRequestWrap
    {
        string Url { get; set; }
        string Method { get; set; }
        string ContentString { get; set; }
        string ContentFilePath { get; set; }
        List<Web.MultipartFormDataItem> ContentData { get; set; }
        int Timeout { get; set; }
        string UserAgent { get; set; }
        ralveto.ProgressAsyncInterface Progress { get; set; }
        NameValueCollection Metadata { get; set; }
        WebRequestWrapOptionsEnum Options { get; set; }
        string ResponseFilePath { get; set; }
        Stream ResponseStream { get; set; }
        NameValueCollection ResponseMetadata { get; set; }

        HttpStatusCode ResponseStatusCode { get; }
        string ResponseType { get; }
        string Response { get; }
        WebRequestWrapErrorEnum Error { get; }
        string ErrorMessage { get; }
        string ErrorInfo { get; }
        WebExceptionStatus webExceptionStatus { get; }

        IWebRequestWrap RequestSync();
        void RequestAsync(Action<IWebRequestWrap> answer);
    }

    public static class WebRequestWrapFactory
    {
        public const int DEFAULT_TIMEOUT = 100000;
        /// <summary>
        /// Optional hook that may supply its own wrap for a URL; returning null falls back to the
        /// built-in wrap.
        /// </summary>
        public static Func<string, IWebRequestWrap> External = null;

        public static IWebRequestWrap New(string url)
        {
            IWebRequestWrap wrap = External != null ? External(url) : null;
            // Only the built-in wrap gets Url set here, so an External wrap has to take it from
            // its argument; a wrap with a timeout of zero or less gets 100000 ms.
            if (wrap == null)
                wrap = new WebRequestWrap { Url = url };
            if (wrap.Timeout <= 0)
                wrap.Timeout = DEFAULT_TIMEOUT;
            return wrap;
        }
    }

    /// <summary>
    /// Thrown by the synchronous web calls when the request failed; Wrap tells how.
    /// </summary>
    public class WebRequestWrapException : Exception
    {
        public IWebRequestWrap Wrap { get; private set; }

        public WebRequestWrapException(IWebRequestWrap wrap)
            : base(wrap.ErrorMessage)
        {
            Wrap = wrap;
        }
    }

    internal class WebRequestWrap : IWebRequestWrap
    {
        public string Url { get; set; }
        public string Method { get; set; }
        public string ContentString { get; set; }
        public string ContentFilePath { get; set; }
        public List<Web.MultipartFormDataItem> ContentData { get; set; }
        public int Timeout { get; set; }
        public string UserAgent { get; set; }
        public ralveto.ProgressAsyncInterface Progress { get; set; }
        public NameValueCollection Metadata { get; set; }
        public WebRequestWrapOptionsEnum Options { get; set; }
        public string ResponseFilePath { get; set; }
        public Stream ResponseStream { get; set; }
        public NameValueCollection ResponseMetadata { get; set; }

        public HttpStatusCode ResponseStatusCode { get; private set; }
        public string ResponseType { get; private set; }
        public string Response { get; private set; }
        public WebRequestWrapErrorEnum Error { get; private set; }
        public string ErrorMessage { get; private set; }
        public string ErrorInfo { get; private set; }
        public WebExceptionStatus webExceptionStatus { get; private set; }

        /// <summary>
        /// Runs RequestSync on a pool thread, then calls answer with this wrap; an exception thrown
        /// by answer is logged, not rethrown.
        /// </summary>
        public void RequestAsync(Action<IWebRequestWrap> answer)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                RequestSync();
                if (answer != null)
                {
                    try { answer(this); }
                    catch (Exception e) { Log.Write("WebRequestWrap answer : {0}", e); }
                }
            });
        }

        /// <summary>
        /// Never throws: a failure is left in Error, ErrorMessage and, for HTTP errors, in
        /// ResponseStatusCode and Response (the body the server sent with the error).
        /// </summary>
        public IWebRequestWrap RequestSync()
        {
            // The outputs are reset first, so a wrap can be sent again without results left over
            // from its previous run.
            Error = WebRequestWrapErrorEnum.None;
            ErrorMessage = ErrorInfo = Response = ResponseType = null;
            webExceptionStatus = WebExceptionStatus.Success;
            ResponseStatusCode = 0;
            try
            {
                // A cancel requested before the start ends the request as UserCancel without
                // connecting.
                if (Progress != null && Progress.isCancelRequest())
                    throw new OperationCanceledException();
                var request = WebRequest.Create(Url);
                request.Timeout = Timeout > 0 ? Timeout : WebRequestWrapFactory.DEFAULT_TIMEOUT;
                var http = request as HttpWebRequest;
                if (http != null)
                {
                    // The same limit applies to reading and writing the streams, not only to
                    // getting the response.
                    http.ReadWriteTimeout = request.Timeout;
                    http.UserAgent = UserAgent;
                    var proxy = Web.GetWebProxy();
                    if (proxy != null)
                        request.Proxy = proxy;
                }
                if (Metadata != null && http != null)
                {
                    foreach (string key in Metadata.AllKeys)
                    {
                        // Content-Type goes through the ContentType property because
                        // HttpWebRequest refuses it as an ordinary header; Metadata is applied
                        // only to HTTP requests.
                        if (string.Equals(key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                            request.ContentType = Metadata[key];
                        else
                            request.Headers[key] = Metadata[key];
                    }
                }
                // Runs after the headers, so writeBody keeps a Content-Type from Metadata for file
                // and string bodies, while a multipart body replaces it.
                writeBody(request);
                using (var response = request.GetResponse())
                    readResponse(response);
            }
            catch (WebException e)
            {
                Error = WebRequestWrapErrorEnum.WebException;
                webExceptionStatus = e.Status;
                ErrorMessage = e.Message;
                var response = e.Response as HttpWebResponse;
                if (response != null)
                {
                    using (response)
                    {
                        ResponseStatusCode = response.StatusCode;
                        ResponseType = response.ContentType;
                        Response = readString(response);
                    }
                    ErrorMessage = string.Format("{0} {1}", (int)ResponseStatusCode, Url);
                    ErrorInfo = Response;
                }
                else if (e.InnerException is SocketException || e.Status == WebExceptionStatus.ConnectFailure)
                {
                    // Reached with no HTTP answer and a socket error or failed connect. Other
                    // statuses, such as Timeout, stay WebException with ResponseStatusCode 0,
                    // which Web reads as a timeout or NoConnections.
                    Error = WebRequestWrapErrorEnum.SocketException;
                }
            }
            catch (OperationCanceledException e)
            {
                // Raised by the cancel checks before connecting and in copy.
                Error = WebRequestWrapErrorEnum.UserCancel;
                ErrorMessage = e.Message;
            }
            catch (SocketException e)
            {
                Error = WebRequestWrapErrorEnum.SocketException;
                ErrorMessage = e.Message;
            }
            catch (IOException e)
            {
                Error = WebRequestWrapErrorEnum.IOException;
                ErrorMessage = e.Message;
            }
            catch (OutOfMemoryException e)
            {
                Error = WebRequestWrapErrorEnum.OutOfMemoryException;
                ErrorMessage = e.Message;
            }
            catch (Exception e)
            {
                Error = WebRequestWrapErrorEnum.Unexpected;
                ErrorMessage = e.Message;
                ErrorInfo = e.ToString();
            }
            return this;
        }

        /// <summary>
        /// Picks the body by precedence: multipart items, then a file, then the string. A set
        /// Method overrides the default verb, which is GET without a body, PUT for a file and POST
        /// otherwise.
        /// </summary>
        void writeBody(WebRequest request)
        {
            byte[] body = null;
            Stream file = null;
            if (ContentData != null && ContentData.Count > 0)
            {
                // A fresh GUID in hex makes the boundary different for every request.
                string boundary = "----evvirel" + Guid.NewGuid().ToString("N");
                request.ContentType = "multipart/form-data; boundary=" + boundary;
                body = Web.MultipartFormDataItem.Build(ContentData, boundary);
            }
            else if (!string.IsNullOrEmpty(ContentFilePath))
            {
                file = File.OpenRead(ContentFilePath);
                // Set only when still unset, so a Content-Type from Metadata wins.
                if (request.ContentType == null)
                    request.ContentType = "application/octet-stream";
            }
            else if (ContentString != null)
            {
                body = Encoding.UTF8.GetBytes(ContentString);
                if (request.ContentType == null)
                    request.ContentType = "application/x-www-form-urlencoded";
            }
            if (body == null && file == null)
            {
                request.Method = Method ?? "GET";
                return;
            }
            request.Method = Method ?? (file != null ? "PUT" : "POST");
            // Using a null file does nothing, so a byte body passes through the same code; a file
            // is closed after the upload or on failure.
            using (file)
            {
                Stream src = file ?? new MemoryStream(body);
                // Both sources know their length, so the request goes out with a fixed
                // Content-Length and progress runs against the full size.
                request.ContentLength = src.Length;
                using (var dst = request.GetRequestStream())
                    copy(src, dst, src.Length);
            }
        }

        void readResponse(WebResponse response)
        {
            var http = response as HttpWebResponse;
            // A response that is not HTTP counts as 200 OK.
            ResponseStatusCode = http != null ? http.StatusCode : HttpStatusCode.OK;
            ResponseType = response.ContentType;
            // Headers are copied only into a collection the caller supplied; Add appends, so a
            // reused collection gathers values from several responses.
            if (ResponseMetadata != null)
            {
                foreach (string key in response.Headers.AllKeys)
                    ResponseMetadata.Add(key, response.Headers[key]);
            }
            using (var src = response.GetResponseStream())
            {
                // Targets by precedence: ResponseStream, then ResponseFilePath (created or
                // overwritten), else the text; only the last of these fills Response.
                if (ResponseStream != null)
                {
                    // ContentLength is -1 when the server sends no length; copy then reports no
                    // progress but still copies everything.
                    copy(src, ResponseStream, response.ContentLength);
                }
                else if (ResponseFilePath != null)
                {
                    // A content's folder (.sheets/.pdfs ...) may not exist yet in a fresh download.
                    ralveto.Utils.EnsureDirectory(ResponseFilePath);
                    using (var dst = new FileStream(ResponseFilePath, FileMode.Create, FileAccess.Write))
                        copy(src, dst, response.ContentLength);
                }
                else
                {
                    using (var reader = new StreamReader(src, Encoding.UTF8))
                        Response = reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Reads the body sent with an error; a failure while reading gives null, so the details of
        /// the original WebException are kept.
        /// </summary>
        static string readString(HttpWebResponse response)
        {
            try
            {
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    return reader.ReadToEnd();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Copies while reporting the share done to Progress (when the length is known) and
        /// stopping with OperationCanceledException once it asks to cancel.
        /// </summary>
        void copy(Stream src, Stream dst, long length)
        {
            // 64 KiB chunks; with a length of 65536 and 32768 bytes done the reported share is
            // 0.5.
            var buffer = new byte[64 * 1024];
            long done = 0;
            int n;
            while ((n = src.Read(buffer, 0, buffer.Length)) > 0)
            {
                dst.Write(buffer, 0, n);
                done += n;
                if (Progress != null)
                {
                    // Cancellation is checked only after a chunk has been written, so up to one
                    // chunk more goes through after the request to cancel.
                    if (Progress.isCancelRequest())
                        throw new OperationCanceledException();
                    if (length > 0)
                        Progress.set((float)done / length);
                }
            }
        }
    }
}
