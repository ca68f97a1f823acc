/*
 * Exercises the storage adapters nested in S3Sharp and the ClientS3Sharp client through
 * reflection, reaching them by their type names. Each test gets its own temporary folder. The
 * local adapter uses that folder as its root, and CloudServer.Server stores under its "cloud"
 * subfolder. Requests are built from the parameter type of the one-argument PutObject, with their
 * properties set by name, and the checks read the stored files straight from disk.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using amazon.lib.WebStorage;
using Xunit;

namespace Core.Tests.Cloud
{
    /// <summary>
    /// The storage adapters behind amazon.lib.WebStorage's client (S3Sharp's folder store and OSS
    /// adapter), called as the AWS SDK's IAmazonS3 is.
    /// </summary>
    public class WebStorageTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID gives each test instance its own folder, so stored files are not shared
        /// between tests.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "store-" + Guid.NewGuid().ToString("N"));

        public WebStorageTests()
        {
            // Sets a console host only when none is set yet, so a host chosen elsewhere in the
            // process stays as it is.
            if (vim.HostApp.id == vim.HostApp.Id.Unknown)
                vim.HostApp.set(vim.HostApp.Runtime.PC, vim.HostApp.Id.Console, false);
        }

        public void Dispose()
        {
            // The catch also swallows DirectoryNotFoundException, a subclass of IOException, for a
            // test that never created the folder.
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        static Type adapter(string name)
        {
            // The + separates a nested type from its outer class in a reflection type name.
            // Passing throwOnError as true makes a missing adapter fail the test here.
            return typeof(ClientConfig).Assembly.GetType("amazon.lib.WebStorage.S3Sharp+" + name, true);
        }

        /// <summary>IAmazonS3.PutObject with a request that carries only its key and a string body.</summary>
        static void putString(object client, string bucket, string key, string body)
        {
            // Single throws unless exactly one PutObject takes a single parameter, so an overload
            // with extra parameters cannot be picked.
            MethodInfo put = client.GetType().GetMethods().Single(m => m.Name == "PutObject" && m.GetParameters().Length == 1);
            Type requestType = put.GetParameters()[0].ParameterType;
            object request = Activator.CreateInstance(requestType);
            requestType.GetProperty("BucketName").SetValue(request, bucket);
            requestType.GetProperty("Key").SetValue(request, key);
            requestType.GetProperty("ContentBody").SetValue(request, body);
            // Unwrapping TargetInvocationException rethrows the adapter's own exception with its
            // original stack trace, so a failing test reports that exception directly.
            try { put.Invoke(client, new[] { request }); }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }

        [Fact]
        public void AnObjectPutWithAStringBodyIsStoredWithThatBody()
        {
            // The folder store of a project kept in a local folder.
            object local = Activator.CreateInstance(adapter("LocalClient"), dir);
            putString(local, "projects", "p1/.files/note.txt", "first note");
            // The local adapter places the key under its root with no bucket folder. The cloud
            // store below keeps the bucket name as a folder under s3.
            Assert.Equal("first note", File.ReadAllText(Path.Combine(dir, "p1", ".files", "note.txt")));

            // The OSS adapter, against the cloud replacement's S3-compatible store.
            using (var cloud = new CloudServer.Server(Path.Combine(dir, "cloud")))
            {
                string url = cloud.StartS3();
                var credentials = (CredentialsProvider)Activator.CreateInstance(typeof(CredentialsProvider), BindingFlags.Instance | BindingFlags.NonPublic, null,
                    new object[] { null, "key", "secret", null, DateTime.MaxValue }, null);
                object oss = Activator.CreateInstance(adapter("AliyunClient"), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                    new object[] { credentials, new ClientConfig { ServiceURL = url, MaxErrorRetry = 0 } }, null);
                putString(oss, "projects", "p1/.files/note.txt", "second note");
                Assert.Equal("second note", File.ReadAllText(Path.Combine(dir, "cloud", "s3", "projects", "p1", ".files", "note.txt")));
            }
        }

        [Fact]
        public void AnObjectPutFromAStreamThatCannotSeekIsStoredWhole()
        {
            // A stream read once from its start, as a download's response stream is.
            var packed = new MemoryStream();
            // leaveOpen keeps packed usable after the compressor is disposed, and disposing it
            // writes the gzip trailer before the stream is read back. 13 is the UTF-8 byte length
            // of "streamed note".
            using (var zip = new System.IO.Compression.GZipStream(packed, System.IO.Compression.CompressionMode.Compress, true))
                zip.Write(System.Text.Encoding.UTF8.GetBytes("streamed note"), 0, 13);
            packed.Position = 0;
            object local = Activator.CreateInstance(adapter("LocalClient"), dir);
            MethodInfo put = local.GetType().GetMethods().Single(m => m.Name == "PutObject" && m.GetParameters().Length == 1);
            Type requestType = put.GetParameters()[0].ParameterType;
            object request = Activator.CreateInstance(requestType);
            requestType.GetProperty("Key").SetValue(request, "p1/.files/streamed.txt");
            // A decompressing GZipStream can neither seek nor report its length, so the adapter
            // has to copy it to the end. This request carries no bucket name.
            requestType.GetProperty("InputStream").SetValue(request, new System.IO.Compression.GZipStream(packed, System.IO.Compression.CompressionMode.Decompress));
            try { put.Invoke(local, new[] { request }); }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
            Assert.Equal("streamed note", File.ReadAllText(Path.Combine(dir, "p1", ".files", "streamed.txt")));
        }

        [Fact]
        public void ADownloadIsEndedFromItsCallback()
        {
            // The S3 client of project p1, against the cloud replacement's S3-compatible store holding p1/.files/note.txt.
            using (var cloud = new CloudServer.Server(Path.Combine(dir, "cloud")))
            {
                var config = new ClientConfig { ServiceURL = cloud.StartS3(), ProjectsBucket = "projects", BucketName = "p1",
                    Timeout = TimeSpan.FromMinutes(1), ReadWriteTimeout = TimeSpan.FromMinutes(1), ConnectionLimit = 2 };
                // Seeds the object with a plain HTTP PUT to the store's path-style URL, bucket
                // first and then key, without going through the client under test.
                new System.Net.WebClient().UploadString(config.ServiceURL.TrimEnd('/') + "/projects/p1/.files/note.txt", "PUT", "first note");
                var credentials = (CredentialsProvider)Activator.CreateInstance(typeof(CredentialsProvider), BindingFlags.Instance | BindingFlags.NonPublic, null,
                    new object[] { null, "key", "secret", null, DateTime.MaxValue }, null);
                Type clientType = typeof(Client).Assembly.GetType("amazon.lib.WebStorage.ClientS3Sharp", true);
                var client = (Client)Activator.CreateInstance(clientType, config, credentials);
                string output = Path.Combine(dir, "note.txt");
                var ended = new System.Threading.ManualResetEvent(false);
                object answer = null;
                // As the assertion on the file's content shows, "note.txt" resolves to
                // projects/p1/.files/note.txt through ProjectsBucket and BucketName.
                // EndDownloadFile runs inside the callback, and any exception it throws is kept in
                // answer, so the test thread can report it instead of losing it on the callback's
                // thread.
                client.BeginDownloadFile("note.txt", output, ar =>
                {
                    try { answer = client.EndDownloadFile(ar); }
                    catch (Exception e) { answer = e; }
                    ended.Set();
                }, null);

                Assert.True(ended.WaitOne(30000));
                Assert.Equal(amazon.lib.Result.Ok, answer);
                Assert.Equal("first note", File.ReadAllText(output));
                // Without a project's bucket no download starts, and ending it answers an error.
                config.BucketName = null;
                Assert.Equal(amazon.lib.Result.AccessError, client.EndDownloadFile(client.BeginDownloadFile("note.txt", output, null, null)));
            }
        }
    }
}
