/*
 * Serves files from disk in answer to HTTP requests. OnResponse turns the request URL into a file
 * path. A relative path that comes with a Referer header is looked up from the referring page's
 * folder and then from each parent folder. A found file is opened into the response with content
 * type, length and CORS headers; otherwise the status becomes 404 with a small HTML body. Begin
 * creates one shared instance and End stops and clears it.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;



namespace Belbevik.HTTP
{
	public class Server : ServerBase
	{


		/// <summary>
		/// Holds the one shared instance; null means none is running, so Begin will create and
		/// start one.
		/// </summary>
		static Server current = null;
		static int current_port;

		public string Folder;

		public static int Begin()
		{
			if (current == null)
			{
				current = new Server();

				// The port from Start is kept so that later Begin calls return it without starting
				// a second server.
				current_port = current.Start();

			}

			return current_port;
		}

		public static void End()
		{
			if (current != null)
			{
				current.Stop();
				// Clearing the instance lets the next Begin build and start a new server.
				current = null;
			}
		}




		public Server() : base()
		{
			Folder = @"E:\Revit\RevitAddin\WebViewer";
		}

		public Server(int thePort, string theFolder) : base(thePort)
		{
			Folder = theFolder;
		}

		public override void OnResponse(ref RequestStruct rq, ref ResponseStruct rp)
		{
            // Paths take this system's separator (on Windows the leading one, before the drive, goes).
            string url = rq.URL.Replace('/', Path.DirectorySeparatorChar);
			if (url.StartsWith("\\"))
			{
				url = url.Substring(1);
			} 
            

			// Resolves a relative URL against the referring page. For example, with Referer path
			// "/C:/site/pages/index.html" and URL "js/app.js", it tries "C:\site\pages\js\app.js",
			// then "C:\site\js\app.js", then "C:\js\app.js".
			if (!Path.IsPathRooted(url) && rq.Headers.ContainsKey("Referer"))
			{
				Uri u = new Uri(rq.Headers["Referer"] as string);
				string path = Uri.UnescapeDataString(u.AbsolutePath).Replace('/', Path.DirectorySeparatorChar);
				if (path.StartsWith("\\"))
				{
					path = path.Substring(1);
				} 

				// An empty referrer path is left as it is and not reduced to a parent.
				path = path.Length > 0 ? Path.GetDirectoryName(path) : path;

                string p = Path.Combine(path, url);


				// The search stops at the first existing file or when there is no parent left. If
				// nothing matches, the last path tried stays in url and the 404 branch follows.
				while (!File.Exists(p) && !string.IsNullOrEmpty(path))
				{
					path = Path.GetDirectoryName(path);
					if (path == null)
					{
						break;
					}
					p = Path.Combine(path, url);
				}
				url = p;
			}

			if (File.Exists(url))
			{
				// Used when the extension is missing or not in the list below.
				string mime = "application/octet-stream";

				string ext = Path.GetExtension(url);
				if (!string.IsNullOrEmpty(ext))
				{
					ext = ext.ToLowerInvariant();
					switch (ext)
					{
						
						case ".zip":
							mime = "application/x-zip-compressed";
							break;
						case ".html":
						case ".htm":
							mime = "text/html";
							break;
						case ".css":
							mime = "text/css";
							break;
						case ".csv":
							mime = "text/csv";
							break;
						case ".js":
							mime = "application/javascript";
							break;
						default:
							mime = "application/octet-stream";
							break;
					}
				}

			    // The open stream is handed to the response, which is left to send the file from
			    // it; its Length gives Content-Length.
			    rp.fs = File.Open(url, FileMode.Open, FileAccess.Read, FileShare.Read);


				if (mime != "")
				{
					rp.Headers["Content-type"] = mime;
				}

				rp.Headers["Content-Length"] = rp.fs.Length.ToString();
				rp.Headers["Access-Control-Allow-Origin"] = "*";
			

			}
			else
			{
			    // The not-found page is sent from BodyData rather than from a file stream.
			    rp.status = (int)RespState.NOT_FOUND;

			    string str = "<!DOCTYPE HTML PUBLIC \"-//W3C//DTD HTML 4.0 Transitional//EN\">\n";
			    str += "<HTML><HEAD>\n";
			    str += "<META http-equiv=Content-Type content=\"text/html; charset=windows-1252\">\n";
			    str += "</HEAD>\n";
			    str += "<BODY>File not found!!</BODY></HTML>\n";
			    rp.BodyData = System.Text.Encoding.ASCII.GetBytes(str);
            }
		}

	}

}
