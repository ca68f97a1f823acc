/*
 * Defines the storage client base and the code that runs work against it. ClientFactory builds a
 * ClientConfig from the static Client.settings, proxy and clock data, asks the External delegate
 * for a concrete Client, and wraps a caller's Func. On each thread, one outer Process or
 * ProcessExisting call holds processLock, owns project.client while the work runs and clears the
 * thread-static flags afterwards. ProcessExisting also keeps the remote project header in the
 * static Client.projectPersistence, which OnProjectClosed empties. CredentialsProvider refreshes
 * temporary credentials when they expire, and the FileInfo classes read values from prefixed
 * object metadata.
 */
using System;
using Newtonsoft.Json;
using System.Collections.Specialized;
using System.IO;
using System.Threading;
using amazon.lib.v2;
using ralveto;
using vim;
using LitJson;
using GlobalConfig = ralveto.Utils.GlobalConfig;
using ProxySetting = ralveto.Utils.ProxySetting;
using LogStopwatch = ralveto.Utils.LogStopwatch;

namespace amazon.lib.WebStorage
{
    public abstract partial class Client : IDisposable
    {
        /// <summary>
        /// 125 minutes in milliseconds: 125 × 60 × 1000 = 7,500,000. This is the same span as the
        /// two-hour-five-minute timeout that getConfig sets.
        /// </summary>
        public const int HUNDRED_TWENTY_FIVE_MINUTES = 7500000;
        protected static object remotedFilesLock = new object();

        public DateTime ReadingObjectLastModified;
        
        // ------------------- BEGIN create client -------------------
        internal class ProjectPersistence
        {
            /// <summary>
            /// Cache for the currently open remote project: its file list, the reference it belongs
            /// to and its header. OnProjectClosed clears all three together.
            /// </summary>
            public IMiscFileInfoHolder remotedFiles;
            public ProjectReference projectReference;
            public BelbevikProjectInfo remoteHeader;
        }

        /// <summary>
        /// There is a single static instance, so all clients and threads share this cache;
        /// ProcessExisting reads and replaces the header under processLock.
        /// </summary>
        internal static ProjectPersistence projectPersistence = new ProjectPersistence();

        public virtual bool IsListingObjectsAsync { get { return false; } }
        
        /// <summary>
        /// Static passthrough to the shared cache. Setting it to null here is part of how
        /// OnProjectClosed drops a closed project.
        /// </summary>
        public static IMiscFileInfoHolder remotedFiles 
        {
            get { return projectPersistence.remotedFiles; }
            set { projectPersistence.remotedFiles = value; }
        }

        /// <summary>
        /// Each operation method in this base throws NotSupportedException. A concrete client
        /// returned by ClientFactory.External overrides the ones it supports, and callers get the
        /// exception for the rest.
        /// </summary>
        public virtual IAsyncResult BeginDownloadFile(string keyOrPath, string filePath, AsyncCallback callback, object @object, EventArgs progress = null)
        {
            throw new NotSupportedException();
        }

        public virtual Result EndDownloadFile(IAsyncResult ar)
        {
            throw new NotSupportedException();
        }

        public virtual ResultInfo ListingObjectsInProject(out IMiscFileInfoHolder miscFiles, ListingObjectsFlags flags = ListingObjectsFlags.ReadMetadata, string prefix=null, bool bAsync = false)
        {
            throw new NotSupportedException();
        }

        public virtual bool CheckReadObject(string key, bool bSilent, bool bFullKey = true, string category = null)
        {
            throw new NotSupportedException();
        }

        public virtual MiscFileInfo GetObjectInfo(string key, bool bSilent, bool bFullKey = true, string category = null)
        {
            throw new NotSupportedException();
        }

        public virtual bool ReadingAnObject(string keyName, Stream stream, string category, NameValueCollection metadata = null, bool bSilent = false)
        {
            throw new NotSupportedException();
        }

        public virtual IAsyncResult BeginReadingAnObject(string keyName, Stream stream, string category, 
            NameValueCollection metadata = null, bool bSilent = false, AsyncCallback callback = null, object state = null)
        {
            throw new NotSupportedException();
        }

        public virtual bool EndReadingAnObject(IAsyncResult asyncResult)
        {
            throw new NotSupportedException();
        }

        public virtual bool ReadingMetadata(string keyName, out NameValueCollection metadata, out DateTime date, bool bSilent = false)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Set by subclasses. ClientFactory passes the config built in getConfig to External, which
        /// hands it to the new client.
        /// </summary>
        public ClientConfig config { get; protected set; }

        /// <summary>
        /// False here makes ClientFactory.New set MinSizeBeforePartUpload to long.MaxValue, so
        /// uploads stay single-part.
        /// </summary>
        public virtual bool IsMultipartUpload { get { return false; } }

        public virtual bool IsSupport37 { get { return false; } }

        public CredentialsProvider credentialsProvider { get; protected set; }

        public virtual string GetPreSignedUrl(string Key, int lifeTimeMinutes, bool includeBucketName = true)
        {
            throw new NotSupportedException();
        }

        public virtual string GetPreSignedUploadUrl(string Key, int lifeTimeMinutes)
        {
            throw new NotSupportedException();
        }

        public virtual IAsyncResult BeginUploadFile(string keyOrPath, string inputFilePath, AsyncCallback callback, object @object, EventArgs progress = null)
        {
            throw new NotSupportedException();
        }

        public virtual Result EndUploadFile(IAsyncResult ar)
        {
            throw new NotSupportedException();
        }
        
// ------------------- END create client -------------------

        protected virtual void DoCancel()
        { }

        /// <summary>
        /// Subscribes to a static cancel event, which keeps this client reachable and its DoCancel
        /// callable until Dispose(true) unsubscribes. A client that is never disposed stays
        /// subscribed.
        /// </summary>
        public Client() 
        {
            BelbevikProgressArgs.OnDoCancel += DoCancel;
        }
        
// ------------------- BEGIN IDisposable members implementation -------------------
        bool _disposed;

        public bool IsDisposed
        {
            get { return _disposed; }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the disposing path unsubscribes and marks the object disposed. A second call
        /// returns at once, so the handler is removed only once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if(IsDisposed)
                return;
            if(disposing)
            {
                BelbevikProgressArgs.OnDoCancel -= DoCancel;
                _disposed = true;
            }
        }

        /// <summary>
        /// Subclasses call this before doing work, so that use after Dispose becomes an
        /// ObjectDisposedException named after the concrete type.
        /// </summary>
        protected void ThrowIfDisposed()
        {
            if(IsDisposed)
                throw new ObjectDisposedException(GetType().FullName);
        }
// ------------------- END IDisposable members -------------------


        internal static BelbevikProjectInfo RemoteHeader { get { return projectPersistence.remoteHeader; } }

        /// <summary>
        /// The static Equals handles null on either side. A close event for any other project
        /// leaves the cache intact, so reopening the cached project can reuse its header.
        /// </summary>
        internal static void OnProjectClosed(ProjectReference closed)
        {
            if (Equals(closed, projectPersistence.projectReference)) {
                projectPersistence.projectReference = null;
                remotedFiles = null;
                projectPersistence.remoteHeader = null;
            }
        }
        
        /// <summary>
        /// Connection settings, built once in the static settings field below. The constructor
        /// picks the bucket and test flags from the global settings mode, enterprise hosts override
        /// them, and set replaces the service address and bucket.
        /// </summary>
        public class Settings
        {
            public bool UseSSL { get; private set; } // don't ever change this, use @set() !
            public bool UseTest;
            public string ProjectsBucket;
            public bool useStage;
            /// <summary>
            /// The default of 3 is passed to GlobalConfig.GetNumAttemps, and the value it returns
            /// becomes ClientConfig.MaxErrorRetry.
            /// </summary>
            public int numAttemps = 3;

            int tokenLifeTimeMinutes;
            /// <summary>
            /// CredentialsProvider uses this to decide when credentials expire. Example: the
            /// constructor stores 120, so the getter returns 118. A stored value of 2 or less is
            /// returned unchanged. A service address starting with oss, in any case, gives 58
            /// whatever is stored.
            /// </summary>
            public int TokenLifeTimeMinutes 
            {
                get
                {
                    // decrement lifetime to avoid the delays
                    if (!string.IsNullOrEmpty(S3ServiceURL) && S3ServiceURL.StartsWith("oss", StringComparison.InvariantCultureIgnoreCase))
                        return 58;
                    if (tokenLifeTimeMinutes > 2)
                        return tokenLifeTimeMinutes - 2;
                    return tokenLifeTimeMinutes;
                }
                private set { tokenLifeTimeMinutes = value; }
            }
            public string S3ServiceURL;

            public Settings()
            {
                GlobalConfig.Mode mode = GlobalConfig.GetSettingsMode();

                numAttemps = GlobalConfig.GetNumAttemps(numAttemps);

                // Defaults to true; only the enterprise branch or set changes it.
                UseSSL = true;

				// A mode that isn't listed leaves ProjectsBucket null and UseTest false. useStage
				// is set only for Stage.
				switch (mode) { 
                    case GlobalConfig.Mode.Devel:
                        ProjectsBucket = "vimprojects_api";
                        UseTest = true;
                        Log.Write("==== SettingsMode : Devel");
                        break;
                    case GlobalConfig.Mode.Stage:
                        ProjectsBucket = "vimprojects_stage";
                        useStage = true;
                        UseTest = true;
                        Log.Write("==== SettingsMode : Stage");
                        break;
                    case GlobalConfig.Mode.Prod:
                        ProjectsBucket = "vimprojects";
                        UseTest = false;
                        break;
                }

                // Enterprise hosts override the mode: plain http, no test flag and a fixed bucket
                // name. There is no service address until set supplies one, and useStage keeps
                // whatever the mode chose.
                if (HostApp.IsEnterprise)
                { 
                    UseTest = false;
                    S3ServiceURL = null;
                    UseSSL = false;
                    ProjectsBucket = "projects";
                }

                // Stored as 120; the getter subtracts its margin on each read.
                TokenLifeTimeMinutes = 120;
            }

            public void set(string service_url, string project_bucket)
            {
                try
                {
                    if(!service_url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !service_url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    {
                        service_url = "http://" + service_url;
                    }
                    var ub = new UriBuilder(service_url);

                    S3ServiceURL = ub.Host;
                    // Ports 80 and 443 are left implicit. Any other port stays in S3ServiceURL,
                    // because getConfig adds back only the scheme.
                    if(ub.Port != 80 && ub.Port != 443)
                    {
                        S3ServiceURL += ":" + ub.Port;
                    }

                    UseSSL = "https://".Equals(ub.Uri.GetLeftPart(UriPartial.Scheme), StringComparison.InvariantCultureIgnoreCase);
                }
                catch (Exception e)
                {
                    // A failure, including a null address, is only logged, and the bucket below is
                    // still replaced.
                    Log.Write("ERROR at setEnterprise : {0}", e.Message);
                }
                ProjectsBucket = project_bucket;
            }
        }

        /// <summary>
        /// Created by the type initializer; because the field is readonly, set is the way to change
        /// the address afterwards.
        /// </summary>
        public static readonly Settings settings = new Settings();
    }

    /// <summary>
    /// Per-client configuration, filled in by ClientFactory.getConfig and New and handed to the
    /// External factory.
    /// </summary>
    public class ClientConfig
    {
        public string ServiceURL { get; set; }
        public string ProjectsBucket { get; set; }
        public string BucketName { get; set; }
        public string ProxyHost { get; set; }    
        public int ProxyPort { get; set; }    
        public string ProxyUserName { get; set; }    
        public string ProxyPassword { get; set; }
        public TimeSpan? Timeout { get; set; }
        public TimeSpan? ReadWriteTimeout { get; set; }
        /// <summary>
        /// If upload size less than or equal to this number we use common 
        /// one part upload even if it has multipart upload support
        /// </summary>
        public long MinSizeBeforePartUpload { get; set; }
        public int MaxErrorRetry { get; set; }
        public int ConnectionLimit { get; set; }
        /// <summary>
        /// Offset gotten from SNTP-servers
        /// </summary>
        public TimeSpan ClockOffset { get; set; }
    }
    
    public static class ClientFactory
    {
        /// <summary>
        /// Function must be redefined always!
        /// 
        /// <code>
        /// ClientFactory.External = (config, credProvider , storagePath) => new amazon.lib.WebStorage.S3.Client(config, credProvider);
        /// </code>
        /// </summary>
        public static Func<ClientConfig, CredentialsProvider, String, Client> External = null;

        /// <summary>
        /// Combines the static settings with per-project and proxy data. ServiceURL is the scheme
        /// chosen by UseSSL plus S3ServiceURL, which already carries any non-default port.
        /// </summary>
        static ClientConfig getConfig(BelbevikProject project)
        {
            var cfg = new ClientConfig();

            if(Client.settings.UseSSL)
                cfg.ServiceURL = "https://" + Client.settings.S3ServiceURL;
            else
                cfg.ServiceURL = "http://" + Client.settings.S3ServiceURL;

            cfg.ProjectsBucket = Client.settings.ProjectsBucket;
            cfg.BucketName = project.Params.bucketName;

            ProxySetting proxySetting = Web.ProxySettings;
            // The proxy fields stay null and 0 while the proxy is off.
            if (proxySetting.IsOn)
            {
                cfg.ProxyHost = proxySetting.host;
                cfg.ProxyPort = proxySetting.port;
                cfg.ProxyUserName = proxySetting.UserName;
                cfg.ProxyPassword = proxySetting.Password;
            }

            cfg.MaxErrorRetry = Client.settings.numAttemps;
            // Integer division halves the global limit: 10 gives 5, and 1 gives 0.
            cfg.ConnectionLimit = GlobalConfig.GetConnectionLimit()/2;
            // Both timeouts are two hours and five minutes, the span of
            // HUNDRED_TWENTY_FIVE_MINUTES.
            cfg.ReadWriteTimeout = cfg.Timeout = new TimeSpan(2, 5, 0);
            Log.Write("WebStorage.Client Config : timeout={0}ms", cfg.Timeout);

            // LocalClockOffset is treated as seconds: 1.5 becomes 1.5 × 10,000,000 = 15,000,000
            // ticks. An offset of exactly zero leaves ClockOffset at TimeSpan.Zero, which is the
            // same result.
            if(ralveto.Utils.LocalClockOffset != 0.0)
            {
                cfg.ClockOffset = new TimeSpan((long)(ralveto.Utils.LocalClockOffset * TimeSpan.TicksPerSecond));
            }

            return cfg;
        }

        /// <summary>
        /// Returns null when no External factory is installed, and New passes that null on to its
        /// caller.
        /// </summary>
        private
        static Client NewClient(ClientConfig config, CredentialsProvider credentialsProvider
                        , string localStoragePath)
        {
            Client client = null;
            if (External != null)
            {
                client = External(config, credentialsProvider, localStoragePath);
            }
            return client;
        }

        /// <summary>
        /// Builds the config, resolves the project's local storage path and creates the client with
        /// the user's credentials provider.
        /// </summary>
        internal
        static Client New(User user, BelbevikProject project)
        {
            ClientConfig config = getConfig(project);

            string localStoragePath = project.Params.GetLocalStoragePath();
            var client = NewClient(config, user.Credentials, localStoragePath);
            if (client == null)
                return null;

            // Set after creation because it needs the client's IsMultipartUpload. With multipart
            // support the value is 2^20 × 10 = 10,485,760 bytes. Without it the value is
            // long.MaxValue, which no size exceeds, so uploads stay single-part.
            config.MinSizeBeforePartUpload = client.IsMultipartUpload ? ((long)Math.Pow(2, 20)*10) : long.MaxValue;

            return client;
        }

        /// <summary>
        /// Serializes outer Process and ProcessExisting calls across threads. A nested call on the
        /// same thread doesn't take the lock again.
        /// </summary>
        static object processLock = new object();
        /// <summary>
        /// Work to run while project.client is connected; its ResultInfo becomes the result of the
        /// whole call.
        /// </summary>
        internal
        delegate ResultInfo Func();

        /// <summary>
        /// Bit flags. ConnectS3 makes the outer call create project.client and run the work. Silent
        /// turns off the timing and size logs. ForceUpdateListFiles makes ProcessExisting reload
        /// the remote header even for the cached project.
        /// </summary>
        [Flags]
        internal
        enum ProcessFlags : int
        {
            None = 0,
            ConnectS3 = 1,
            Silent = 2,
            ForceUpdateListFiles = 4
        }

        /// <summary>
        /// Per-thread marker of an active outer call. ThreadStatic initializers run on one thread
        /// only, so other threads start at the default value, which is also None because None is 0.
        /// </summary>
        [ThreadStatic]
        static ProcessFlags flags = ProcessFlags.None;

        /// <summary>
        /// sync_canceled is much more global than project cancel_requsted.
        /// It means that user want to STOP ALL PROCESSING.
        /// It could happens in cases when we process multiple projects in one time
        /// or when we process a "project" and we processing some another projects in the same time.
        /// </summary>
        internal static bool SyncCanceled
        {
            get;
            set;
        }

        /// <summary>
        /// Ends the outer call for this thread, so that a later call is again treated as outer. It
        /// also turns a pending progress cancel into the global SyncCanceled.
        /// </summary>
        static void Cleanup()
        {
            flags = ProcessFlags.None;

            if(BelbevikProgressArgs.Canceled)
                SyncCanceled = true;
        }

        /// <summary>
        /// Reads this thread's current flags, so inside a nested call it reflects the outer call's
        /// Silent bit.
        /// </summary>
        static bool ShowLog
        {
            get { return (flags & ProcessFlags.Silent) == 0; }
        }

        /// <summary>
        /// Runs the work and times it with a LogStopwatch named after funcName, or after the
        /// delegate's method name when funcName is empty. When logging is on, it also writes the
        /// total size and attaches the result's text to the stopwatch before the stopwatch is
        /// disposed. In silent mode sw is null, which using accepts.
        /// </summary>
        static ResultInfo process(Func func, string funcName)
        {
            if (string.IsNullOrEmpty(funcName))
                funcName = func.Method.Name;

            ResultInfo res;
            using (var sw = ShowLog ? new LogStopwatch(string.Format("processing {0}", funcName)) : null)
            {
                res = func();
                if (ShowLog)
                {
                    Log.WriteTotalSize();
                    if(sw != null) sw.ExtInfo = res.ToString();
                }
            }
            return res;
        }

        /// <summary>
        /// Create new project
        /// </summary>
        internal
        static ResultInfo Process(User user, BelbevikProject project, Func func
            , ProcessFlags _flags
            , string funcName)
        {
            // A non-None value means an outer Process or ProcessExisting call is still running on
            // this thread. The call reuses that call's client and skips the lock, the statistics and
            // the connection step.
            if (flags != ProcessFlags.None)
            {
                return process(func, funcName);
            }
            // flags is set once the lock is taken and is reset only by Cleanup, so every exit
            // path below must reach Cleanup or the finally block.
            lock (processLock)
            {
                // flags is set only inside the lock, so a thread that is still waiting here is not
                // yet treated as nested.
                flags = _flags;
                SyncCanceled = false;
                try
                {    
                    // Statistics start for the outer call and are sent only when the work returns
                    // without throwing.
                    Statistics.Instance.Start();
                    if ((flags & ProcessFlags.ConnectS3) != 0)
                    {
                        if (ShowLog)
                            Log.Write("Connect to the server...");
                        // project.client is visible to func while it runs. using disposes the
                        // client when func returns or throws, and it also accepts a null from New.
                        using (project.client = New(user, project))
                        {
                            var res = process(func, funcName);
                            Statistics.Instance.SendAndReset();
                            return res;
                        }
                    }
                }
                finally
                {
                    // Cleared even when an exception is thrown, so project.client doesn't go on
                    // pointing at the disposed client after the call.
                    project.client = null;
                    Cleanup();
                }
            }
            // Reached only when ConnectS3 is not set: the work is not run and the caller gets
            // E_UNEXPECTED.
            return new ResultInfo(Result.E_UNEXPECTED, null, null);
        }

        /// <summary>
        /// Open project
        /// </summary>
        internal
        static ResultInfo ProcessExisting(User user, BelbevikProject project, Func func
            , ProcessFlags _flags=ProcessFlags.ConnectS3
            , bool openRead = true
            , ProjectReference reference = null
            , string funcName=null)
        {
            // Attaches OnProjectClosed only while the event has no handlers at all, so repeated
            // calls don't add it again.
            if (ralveto.Project.ProjectClosed == null)
                ralveto.Project.ProjectClosed += Client.OnProjectClosed;

            if (reference == null)
                reference = project.GetProjectReference();

            // This return comes before any lock or flag change, so nothing needs cleaning up.
            if(string.IsNullOrEmpty(reference.BucketName))
                return new ResultInfo(Result.E_PARAMS, "missing project id", null);

            var ret = new ResultInfo(Result.E_UNEXPECTED, null, null);

            if (flags != ProcessFlags.None)
            {
                // A nested call runs the work directly and reuses the outer call's client. It
                // skips the header fetch, the access check and the storage setup.
                return process(func, funcName);
            }
            lock (processLock)
            {
                flags = _flags;
                SyncCanceled = false;
                // The remote header is fetched again when forced or when this reference differs
                // from the cached one. Otherwise the cached header is reused and the result is
                // marked OK.
                if (((flags & ProcessFlags.ForceUpdateListFiles) != 0) || (!reference.Equals(Client.projectPersistence.projectReference)))
                {
                    try { 
                        BelbevikProject.ClearProjectInfoCache();
                        ret = BelbevikProject.GetHeader(reference, out Client.projectPersistence.remoteHeader);
                    }
                    catch
                    {
                        // This code is outside the try with the finally block below, so flags must
                        // be reset here. If flags stayed set, every later call on this thread
                        // would be treated as nested.
                        flags = ProcessFlags.None;
                        throw;
                    }
                }
                else
                {
                    Log.Write("reusing remoteHeader :) {0}", Client.projectPersistence.remoteHeader);
                    ret.res = Result.OK;
                }

                // These early returns happen before the try and its finally block, so they call
                // Cleanup themselves.
                if(ret.res != Result.OK)
                {
                    Cleanup();
                    return ret;
                }

                // Write access is checked only when opening for writing with a user; a null user
                // or openRead skips it. The comparison relies on the ordering of the access
                // levels.
                if (user != null && !openRead && (Client.RemoteHeader.accessLevel < BelbevikProjectAccessLevel.WriteAccess))
                {
                    string err = "You have no rigth to commit changes";
                    RevisionControl.ErrorMessage = err;
                    Cleanup();
                    return new ResultInfo(Result.E_ACTION, err, null);
                }

                try
                {
                    Statistics.Instance.Start();

                    // Refreshes the project's cloud storage settings by ref before the local
                    // directory is resolved.
                    Web.UpdateCloudStorageParam(ref project.Params.cloudStorage);
                    
                    if (string.IsNullOrEmpty(project.Params.cloudStorage.localDir))
                    {
                        // An empty local directory falls back to the header's localStorage value.
                        project.Params.cloudStorage.localDir = Client.RemoteHeader.localStorage;
                    }

                    // If we has open persistent project or connected to remote project 
                    // we must use things from the file system
                    if (reference.IsLocalStorage)
                        project.Params.cloudStorage.localDir = reference.LocalStoragePath;
                    else
                        reference.LocalStoragePath = Client.RemoteHeader.localStorage;

                    if ((flags & ProcessFlags.ConnectS3) != 0)
                    {
                        if (reference.IsLocalStorage)
                        {
                            Log.Write("Connect to the local storage...");

                            // A failing path check returns its result from inside the try, so
                            // finally still clears project.client and runs Cleanup. The statistics
                            // started above are not sent.
                            var localRes = RevisionControl.CheckLocalStoragePath(project);
                            if (!localRes.IsOk) 
                            {
                                return localRes;
                            }
                        }
                        else 
                        {
                            Log.Write("Connect to the s3 server...");
                        }

                        // Same pattern as in Process: the client lives only while the work runs,
                        // and statistics are sent after the work returns.
                        using (project.client = New(user, project))
                        {
                            ret = process(func, funcName);
                            Statistics.Instance.SendAndReset();
                            return ret;
                        }
                    }
                }
                finally
                {
                    project.client = null;
                    Cleanup();
                }
            }
            // Reached when ConnectS3 is not set. The header and storage steps ran but the work did
            // not, and ret holds the OK header result.
            return ret;
        }
    }
    
    public
    class Credentials
    {
        public string AccessKeyId { get; private set; }
        public string SecretAccessKey { get; private set; }
        public string SessionToken { get; private set; }

        public Credentials(string AccessKeyId, string SecretAccessKey, string SessionToken)
        {
            this.AccessKeyId = AccessKeyId;
            this.SecretAccessKey = SecretAccessKey;
            this.SessionToken = SessionToken;
        }
    }

    /// <summary>
    /// Holds temporary credentials and fetches new ones from the user when they expire.
    /// </summary>
    public
    class CredentialsProvider
    {
        Credentials creds;

        User user;
        DateTime expiration;

        /// <summary>
        /// Refreshes only when a user is attached and UtcNow is past expiration; with a null user,
        /// the initial credentials are returned every time. A null response, or an exception while
        /// reading the fields, keeps the old credentials and expiration, so the next call tries
        /// again. On success, expiration becomes now plus TokenLifeTimeMinutes, normally 118
        /// minutes.
        /// </summary>
        public Credentials GetCredentials()
        {
            // Serializes concurrent calls, so each provider sends at most one refresh request at a
            // time.
            lock (this)
            {
                if (user != null && DateTime.UtcNow > expiration)
                {
                    JsonData result = null;
                    user.projectGetAccess(ref result);
                    if (result != null)
                    {
                        try
                        {
                            creds = new Credentials((string)result["AccessKeyId"], (string)result["SecretAccessKey"], (string)result["SessionToken"]);
                            expiration = DateTime.UtcNow.AddMinutes(Client.settings.TokenLifeTimeMinutes);
                        }
                        catch (Exception e)
                        {
                            Log.Write("Update Credentials error: {0}", e.ToString());
                        }
                    }
                }
            }
            return creds;
        }
        
        internal CredentialsProvider(User user, string AccessKeyId, string SecretAccessKey, string SessionToken, DateTime expiration)
        {
            creds = new Credentials(AccessKeyId, SecretAccessKey, SessionToken);
            this.user = user;
            this.expiration = expiration;
        }           
    }

    /// <summary>
    /// Description of a stored object built from its metadata; name, author and comments come from
    /// prefixed keys.
    /// </summary>
    public class FileInfo
    {
        public string name;
        public string author;
        public string comments;
        public DateTime date;
        public long size;
        public NameValueCollection metadata;

        /// <summary>
        /// Looks up the prefixed key, then its upper-case form. Example: "name" tries
        /// x-amz-meta-name, then X-AMZ-META-NAME. upper is true only when the upper-case lookup
        /// returned a value.
        /// </summary>
        public static string tryGetMetadata(NameValueCollection metadata, string paramName, out bool upper)
        {
            string res;
            string meta_name = _prefix + paramName;
            res = metadata[meta_name];
            upper = false;

            // If has tried to obtain via normal name
            // Last try via upper-case name (S3-compatibility)
            if (string.IsNullOrEmpty(res))
            {
                upper = true;
                res = metadata[meta_name.ToUpper()];
                if (string.IsNullOrEmpty(res))
                    upper = false;
            }

            return res;
        }

        public static string tryGetMetadata(NameValueCollection metadata, string paramName)
        {
            bool upper;
            return tryGetMetadata(metadata, paramName, out upper);
        }

        /// <summary>
        /// Returns the plain value when present. Otherwise, if makeUSASCIICompatible is set, it
        /// reads the key with Base64 appended, e.g. x-amz-meta-commentsBase64, and decodes it as
        /// Base64 into UTF-8 text. Malformed Base64 throws FormatException to the caller. Any
        /// remaining miss returns defaultValue.
        /// </summary>
        public static string GetMetadataValue(NameValueCollection metadata, string paramName, bool makeUSASCIICompatible=false, string defaultValue = null)
        {
            bool upper;
            string res = tryGetMetadata(metadata, paramName, out upper);

            if (string.IsNullOrEmpty(res))
            {
                if (makeUSASCIICompatible)
                {
                    var postfix = "Base64";
                    string meta_name = _prefix + paramName + postfix;
                    if (upper)
                        meta_name = meta_name.ToUpper(System.Globalization.CultureInfo.InvariantCulture);
                    res = metadata[meta_name];

                    if (string.IsNullOrEmpty(res))
                        return defaultValue;

                    res = System.Text.Encoding.UTF8.GetString(
                                Convert.FromBase64String(res));
                }
                else
                    return defaultValue;
            }
            return res;
        }

        /// <summary>
        /// Prefix shared by every metadata lookup in these classes.
        /// </summary>
        public static readonly string _prefix = "x-amz-meta-";

        /// <summary>
        /// A null collection leaves every field at its default. date is not read from metadata
        /// here.
        /// </summary>
        public FileInfo(NameValueCollection metadata)
        {
            this.metadata = metadata;
            if (metadata != null)
            {
                name = tryGetMetadata(metadata , "name");
                author = tryGetMetadata(metadata , "author");
                comments = tryGetMetadata(metadata , "comments");
            }
        }

        public override string ToString()
        {
            return string.Format("{0} {1} {2} {3}", name, author, comments, date.ToString(System.Globalization.CultureInfo.CurrentUICulture));
        }
    }

    public class ProjectInfo : FileInfo 
    {
        public string bucketName;
        public string uuid;
        public int revision;
        public bool viewerOnly;
        public int access;
        public string previewLink;
        public string smallPreviewLink;
        public DateTime created;
        public string localStorage;
        public bool suspended;
        public bool archived;
        public bool enableDelete;
        public bool enableArchive;
        public bool enableShare;

        public ProjectInfo(NameValueCollection metadata)
            : base(metadata)
        { }

        public override string ToString()
        {
            return
                string.Format("{0} {1} {2} {3} {4}",
                    name, author, revision.ToString(System.Globalization.CultureInfo.CurrentUICulture), comments, date.ToString(System.Globalization.CultureInfo.CurrentUICulture));
        }
    }

    public class MiscFileInfo : FileInfo
    {
        public UInt64 hash;
        public string key;
        public string url;

        public MiscFileInfo(NameValueCollection metadata)
            : base(metadata)
        {
            if (metadata != null)
            {
                var strH = tryGetMetadata(metadata, "hash");
                // A missing or non-numeric hash leaves hash at 0, because TryParse writes 0 on
                // failure.
                UInt64.TryParse(strH, out hash);
            }
        }
    }

    public class GetObjectException : Exception
    {
        public GetObjectException(string msg) : base(msg)
        {
        }

        public GetObjectException(string msg, Exception innerException) : base(msg, innerException)
        {
        }
    }

    public class WebStorageException : Exception
    {
        public WebStorageException(string msg, string info)
            : base(msg)
        {
            this.Info = info;
        }

        /// <summary>
        /// Extra detail kept apart from Message.
        /// </summary>
        public string Info { get; private set; }
    }
}
