/*
 * Performs one HTTP request with HttpWebRequest, configured through settable properties, either on
 * the caller's thread or on a thread-pool worker. RequestSync sends POST when ContentData has
 * bytes and GET otherwise. It reads the whole response body into ResponceData and reports any
 * exception through ExceptionMessage instead of throwing. RequestAsync runs the same method and
 * then passes the wrapper itself to the callback, so the callback reads its results from these
 * properties.
 */
using System;
using ralveto;
using amazon.lib;
using System.Net;
using System.IO;
using System.Threading;

namespace ralveto
{
	internal class WebRequestSimpleWrapSharp : IWebRequestSimpleWrap
	{

		public string Url { get; set; }
		public bool KeepAlive { get; set; }
		public int Timeout { get; set; }
		public string UserAgent { get; set; }
		public string ContentType { get; set; }
		public byte[] ContentData { get; set; }

		public byte[] ResponceData { get; private set; }
		public string ExceptionMessage { get; private set; }

		public IWebRequestSimpleWrap RequestSync() {
			try {
				// Cleared first so that a message from an earlier call on the same object does not
				// look like a new failure.
				ExceptionMessage = null;
				HttpWebRequest request = WebRequest.Create(Url) as HttpWebRequest;
				request.KeepAlive = KeepAlive;
				{ 
					// A zero or negative Timeout falls back to the default: Timeout 0 gives 100000
					// ms, used for both the connect timeout and the stream read/write timeout.
					int timeout = Timeout>0 ? 
						Timeout 
						: WebRequestSimpleFactory.DEFAULT_TIMEOUT;
					request.Timeout = request.ReadWriteTimeout = timeout;
				}
				request.UserAgent = UserAgent;

				if (ContentData != null && ContentData.Length > 0) {
					request.ContentType = ContentType;
					request.ContentLength = ContentData.Length;
					request.Method = "POST";
					using (var stream = request.GetRequestStream())
						stream.Write(ContentData, 0, ContentData.Length);
				}
				else {
					request.Method = "GET";
				}
				using (var response = request.GetResponse())
				using (var stream = response.GetResponseStream())
				using (var mem = new MemoryStream()) {
					// Copies the body in 1024-byte chunks until Read returns 0, which marks the
					// end of the stream.
					byte[] buffer = new byte[1024];
					while (true) {
						int size = stream.Read(buffer, 0, buffer.Length);
						if (size == 0) {
							break;
						}
						mem.Write(buffer, 0, size);
					}
					ResponceData = mem.ToArray();
				}
			}
			catch (Exception e) {
				ExceptionMessage = e.Message;
				var webException = e as WebException;
				// An HTTP error status arrives as a WebException that can carry a response;
				// closing it releases the connection, and its body is discarded.
				if (webException != null && webException.Response != null)
					webException.Response.Close();
			}
			return this;
		}


		public void RequestAsync(Action<IWebRequestSimpleWrap> answer)
		{
			// The callback runs on the pool thread; exceptions it throws are logged, because an
			// unhandled exception on a pool thread would end the process.
			ThreadPool.QueueUserWorkItem((_state) => {
				try
				{
					RequestSync();
					if (answer != null)
						answer(this);
				}
				catch (Exception e)
				{
					Log.Write(e.ToString());
				}
			});
		}

	}



}
