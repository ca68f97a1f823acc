// Stand-in for the S3-compatible store of project content: a second HttpListener on 127.0.0.1 that
// answers the path-style S3 requests the AWS SDK sends for the client's storage work (put, also
// streamed "aws-chunked" and multipart; get; head; list; delete, one or many), keeping each object as a file
// under the data folder's s3/ with its metadata beside it. Request signatures are not checked.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace CloudServer
{
    public class S3Server : IDisposable
    {
        static readonly XNamespace ns = "http://s3.amazonaws.com/doc/2006-03-01/";
        readonly HttpListener listener = new HttpListener();
        readonly string root;

        public int Port { get; private set; }
        public string Url { get { return "http://127.0.0.1:" + Port; } }

        public S3Server(string dir, int port)
        {
            root = dir;
            Port = port;
            Directory.CreateDirectory(root);
            listener.Prefixes.Add(Url + "/");
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); }
                    catch (Exception) { return; }
                    // serve answers every error; what still throws is the answer's write to a client that has gone,
                    // which must not end the server
                    ThreadPool.QueueUserWorkItem(_ => { try { serve(ctx); } catch (Exception) { } });
                }
            }) { IsBackground = true, Name = "S3Server" }.Start();
        }

        public void Dispose()
        {
            try { listener.Stop(); listener.Close(); } catch (Exception) { }
        }

        string objectPath(string bucket, string key)
        {
            return Path.Combine(root, bucket, key.Replace('/', Path.DirectorySeparatorChar));
        }

        static string md5(byte[] data)
        {
            using (var m = MD5.Create())
                return BitConverter.ToString(m.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        void serve(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            try
            {
                var path = Uri.UnescapeDataString(req.Url.AbsolutePath.TrimStart('/'));
                int slash = path.IndexOf('/');
                string bucket = slash < 0 ? path : path.Substring(0, slash);
                string key = slash < 0 ? "" : path.Substring(slash + 1);
                var q = System.Web.HttpUtility.ParseQueryString(req.Url.Query);
                if (key == "" && req.HttpMethod == "GET")
                    list(ctx, bucket, q);
                else if (req.HttpMethod == "POST" && (q["uploads"] != null || (q.GetValues(null) ?? new string[0]).Contains("uploads")))
                    initiate(ctx, bucket, key);
                else if (req.HttpMethod == "POST" && (q["delete"] != null || (q.GetValues(null) ?? new string[0]).Contains("delete")))
                    deleteMany(ctx, bucket);
                else if (req.HttpMethod == "PUT" && q["uploadId"] != null)
                    putPart(ctx, q["uploadId"], int.Parse(q["partNumber"]));
                else if (req.HttpMethod == "POST" && q["uploadId"] != null)
                    complete(ctx, bucket, key, q["uploadId"]);
                else if (req.HttpMethod == "DELETE" && q["uploadId"] != null)
                    reply(ctx, 204, null);
                else if (req.HttpMethod == "PUT")
                    put(ctx, bucket, key);
                else if (req.HttpMethod == "GET" || req.HttpMethod == "HEAD")
                    get(ctx, bucket, key, req.HttpMethod == "HEAD");
                else if (req.HttpMethod == "DELETE")
                {
                    var file = objectPath(bucket, key);
                    if (File.Exists(file)) File.Delete(file);
                    if (File.Exists(file + ".meta")) File.Delete(file + ".meta");
                    reply(ctx, 204, null);
                }
                else
                    error(ctx, 405, "MethodNotAllowed", req.HttpMethod);
            }
            catch (Exception e)
            {
                error(ctx, 500, "InternalError", e.Message);
            }
        }

        static void reply(HttpListenerContext ctx, int status, XElement body, string etag = null)
        {
            ctx.Response.StatusCode = status;
            if (etag != null)
                ctx.Response.AddHeader("ETag", "\"" + etag + "\"");
            if (body != null)
            {
                var bytes = Encoding.UTF8.GetBytes(new XDocument(body).ToString());
                ctx.Response.ContentType = "application/xml";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            ctx.Response.Close();
        }

        static void error(HttpListenerContext ctx, int status, string code, string message)
        {
            try { reply(ctx, status, new XElement("Error", new XElement("Code", code), new XElement("Message", message))); }
            catch (Exception) { }
        }

        /// <summary>The body of a request; an "aws-chunked" body (streaming signature) is unwrapped.</summary>
        static byte[] body(HttpListenerRequest req)
        {
            byte[] raw;
            using (var mem = new MemoryStream())
            {
                req.InputStream.CopyTo(mem);
                raw = mem.ToArray();
            }
            var sha = req.Headers["x-amz-content-sha256"] ?? "";
            if (!sha.StartsWith("STREAMING-") && (req.Headers["Content-Encoding"] ?? "").IndexOf("aws-chunked") < 0)
                return raw;
            var data = new MemoryStream();
            int pos = 0;
            while (pos < raw.Length)
            {
                int eol = Array.IndexOf(raw, (byte)'\n', pos);
                var header = Encoding.ASCII.GetString(raw, pos, eol - pos).TrimEnd('\r');
                int size = Convert.ToInt32(header.Split(';')[0], 16);
                pos = eol + 1;
                if (size == 0)
                    break;
                data.Write(raw, pos, size);
                pos += size + 2;
            }
            return data.ToArray();
        }

        static Dictionary<string, string> metadataOf(HttpListenerRequest req)
        {
            // Only x-amz-meta- headers and Content-Type are kept, so headers S3 also stores with
            // an object, such as Content-Encoding, Content-Disposition or Cache-Control, are
            // dropped.
            var meta = new Dictionary<string, string>();
            foreach (string h in req.Headers.AllKeys)
                if (h.StartsWith("x-amz-meta-", StringComparison.OrdinalIgnoreCase) || h.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                    meta[h.ToLowerInvariant()] = req.Headers[h];
            return meta;
        }

        void store(string bucket, string key, byte[] data, Dictionary<string, string> meta)
        {
            var file = objectPath(bucket, key);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, data);
            meta["etag"] = md5(data);
            File.WriteAllText(file + ".meta", JsonConvert.SerializeObject(meta));
        }

        void put(HttpListenerContext ctx, string bucket, string key)
        {
            var data = body(ctx.Request);
            var meta = metadataOf(ctx.Request);
            store(bucket, key, data, meta);
            reply(ctx, 200, null, meta["etag"]);
        }

        void get(HttpListenerContext ctx, string bucket, string key, bool head)
        {
            var file = objectPath(bucket, key);
            if (!File.Exists(file))
            {
                error(ctx, 404, "NoSuchKey", key);
                return;
            }
            var meta = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(file + ".meta"));
            // A Range header is ignored and the whole object always comes back with 200, whereas
            // S3 answers a range with 206 and only those bytes.
            var data = File.ReadAllBytes(file);
            foreach (var kv in meta)
                if (kv.Key.StartsWith("x-amz-meta-"))
                    ctx.Response.AddHeader(kv.Key, kv.Value);
            string type;
            ctx.Response.ContentType = meta.TryGetValue("content-type", out type) ? type : "application/octet-stream";
            ctx.Response.AddHeader("ETag", "\"" + meta["etag"] + "\"");
            ctx.Response.AddHeader("Last-Modified", File.GetLastWriteTimeUtc(file).ToString("R"));
            ctx.Response.ContentLength64 = data.Length;
            if (!head)
                ctx.Response.OutputStream.Write(data, 0, data.Length);
            ctx.Response.Close();
        }

        /// <summary>ListObjects (v1): keys under prefix after marker, in order, at most max-keys.</summary>
        void list(HttpListenerContext ctx, string bucket, System.Collections.Specialized.NameValueCollection q)
        {
            var dir = Path.Combine(root, bucket);
            // The delimiter parameter is ignored, so keys are never grouped into CommonPrefixes as
            // S3 does; every key under the prefix comes back in a flat list.
            string prefix = q["prefix"] ?? "", marker = q["marker"] ?? "";
            int max = int.TryParse(q["max-keys"], out max) ? max : 1000;
            var keys = (Directory.Exists(dir) ? Directory.GetFiles(dir, "*", SearchOption.AllDirectories) : new string[0])
                .Where(f => !f.EndsWith(".meta"))
                .Select(f => f.Substring(dir.Length + 1).Replace(Path.DirectorySeparatorChar, '/'))
                .Where(k => k.StartsWith(prefix) && string.CompareOrdinal(k, marker) > 0)
                .OrderBy(k => k, StringComparer.Ordinal).ToList();
            var page = keys.Take(max).ToList();
            var result = new XElement(ns + "ListBucketResult",
                new XElement(ns + "Name", bucket), new XElement(ns + "Prefix", prefix), new XElement(ns + "Marker", marker),
                new XElement(ns + "MaxKeys", max), new XElement(ns + "IsTruncated", keys.Count > max ? "true" : "false"));
            if (keys.Count > max)
                result.Add(new XElement(ns + "NextMarker", page.Last()));
            foreach (var k in page)
            {
                var fi = new FileInfo(objectPath(bucket, k));
                // Each listed ETag is an empty quoted string here, while S3 lists each object's
                // own ETag.
                result.Add(new XElement(ns + "Contents", new XElement(ns + "Key", k),
                    new XElement(ns + "LastModified", fi.LastWriteTimeUtc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")),
                    new XElement(ns + "ETag", "\"\""), new XElement(ns + "Size", fi.Length), new XElement(ns + "StorageClass", "STANDARD")));
            }
            reply(ctx, 200, result);
        }

        /// <summary>DeleteObjects: removes the keys listed in the request body.</summary>
        void deleteMany(HttpListenerContext ctx, string bucket)
        {
            var doc = XDocument.Parse(Encoding.UTF8.GetString(body(ctx.Request)));
            var result = new XElement(ns + "DeleteResult");
            foreach (var key in doc.Descendants().Where(e => e.Name.LocalName == "Key").Select(e => e.Value))
            {
                var file = objectPath(bucket, key);
                if (File.Exists(file)) File.Delete(file);
                if (File.Exists(file + ".meta")) File.Delete(file + ".meta");
                // Every key is reported as Deleted even when the request asks for quiet mode, in
                // which S3 leaves successful deletions out of the answer.
                result.Add(new XElement(ns + "Deleted", new XElement(ns + "Key", key)));
            }
            reply(ctx, 200, result);
        }

        string uploadDir(string id)
        {
            return Path.Combine(root, ".uploads", id);
        }

        void initiate(HttpListenerContext ctx, string bucket, string key)
        {
            var id = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(uploadDir(id));
            File.WriteAllText(Path.Combine(uploadDir(id), "meta"), JsonConvert.SerializeObject(metadataOf(ctx.Request)));
            reply(ctx, 200, new XElement(ns + "InitiateMultipartUploadResult", new XElement(ns + "Bucket", bucket), new XElement(ns + "Key", key), new XElement(ns + "UploadId", id)));
        }

        void putPart(HttpListenerContext ctx, string id, int part)
        {
            if (!Directory.Exists(uploadDir(id)))
            {
                error(ctx, 404, "NoSuchUpload", id);
                return;
            }
            var data = body(ctx.Request);
            File.WriteAllBytes(Path.Combine(uploadDir(id), part.ToString("D5")), data);
            reply(ctx, 200, null, md5(data));
        }

        /// <summary>Joins the parts named in the request, in their order, into the object.</summary>
        void complete(HttpListenerContext ctx, string bucket, string key, string id)
        {
            var doc = XDocument.Parse(Encoding.UTF8.GetString(body(ctx.Request)));
            var all = new MemoryStream();
            // Part ETags in the request are not compared with the stored parts. A missing part
            // file makes the read throw, which is answered as 500 InternalError, where S3 checks
            // each ETag and answers InvalidPart.
            foreach (var p in doc.Descendants().Where(e => e.Name.LocalName == "PartNumber").Select(e => int.Parse(e.Value)))
            {
                var part = File.ReadAllBytes(Path.Combine(uploadDir(id), p.ToString("D5")));
                all.Write(part, 0, part.Length);
            }
            var meta = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(Path.Combine(uploadDir(id), "meta")));
            // The stored ETag is the MD5 of the joined data. S3 builds a multipart ETag from the
            // parts' MD5s, with a "-" and the part count appended.
            store(bucket, key, all.ToArray(), meta);
            Directory.Delete(uploadDir(id), true);
            reply(ctx, 200, new XElement(ns + "CompleteMultipartUploadResult", new XElement(ns + "Location", Url + "/" + bucket + "/" + key),
                new XElement(ns + "Bucket", bucket), new XElement(ns + "Key", key), new XElement(ns + "ETag", "\"" + meta["etag"] + "\"")));
        }
    }
}
