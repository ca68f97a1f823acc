/*
 * Puts an S3-style storage backend behind the Client base class: the AWS SDK AmazonS3Client,
 * AliyunClient when the service URL contains "oss", or LocalClient over a destination directory.
 * The backend serves pre-signed URLs, background uploads and downloads, object and metadata reads,
 * and project listings. Uploads, downloads and reads run through delegate BeginInvoke, and their
 * IAsyncResult wrappers add themselves to listWriteTasks or listReadTasks so that End calls,
 * completion callbacks and Dispose can find and finish them. TransferUtility progress events reach
 * uploadFileProgressCallback and downloadFileProgressCallback, which find the BelbevikProgressArgs
 * either on the request or in key2Progress by object key. Listings fill a MiscFileInfoHolder,
 * which CheckReadObject and GetObjectInfo consult through remotedFiles before any object is read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections.Specialized;
using System.IO.Compression;
using System.Collections.Concurrent;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using System.Net;
using vim;
using static amazon.lib.RevisionControl;
using static amazon.lib.WebStorage.S3Sharp;
using ICSharpCode.SharpZipLib.Core;


using Amazon.S3.Transfer;
using Amazon;
using Amazon.Util;

namespace amazon.lib.WebStorage
{
	// ----------------
	partial class ClientS3Sharp : Client
	{
		/// protected Client Methods
		protected IAmazonS3 client;
		/// <summary>
		/// Set by DoCancel; each progress callback checks it first and throws UserCancelException,
		/// which aborts the transfer whose thread raised that progress event.
		/// </summary>
		bool canceled;

		/// <summary>
		/// 1000 * 60 * 5 = 300000 milliseconds, i.e. five minutes.
		/// </summary>
		const int FIVE_MINUTES = 1000 * 60 * 5;
		/// <summary>
		/// Multipart upload is reported for every backend except LocalClient.
		/// </summary>
		public override bool IsMultipartUpload { get { return !(client is LocalClient); } }
		public override bool IsSupport37 { get { return !(client is AliyunClient); } }
		/// <summary>
		/// Only the AWS SDK client reports asynchronous listing support.
		/// </summary>
		public override bool IsListingObjectsAsync { get { return client is AmazonS3Client; } }

		/// <summary>
		/// Maps an object key to its progress args. BeginDownloadFile inserts the entry and
		/// downloadFileProgressCallback removes it once the transfer reports all bytes; every
		/// access locks the dictionary itself.
		/// </summary>
		Dictionary<string, BelbevikProgressArgs> key2Progress = new Dictionary<string, BelbevikProgressArgs>();
		/// <summary>
		/// Upload wrappers that have been started but not yet ended; every access is meant to
		/// happen under listWriteTasksLockObj.
		/// </summary>
		List<IAsyncResult> listWriteTasks = new List<IAsyncResult>();
		object listWriteTasksLockObj = new object();
		/// <summary>
		/// Holds both BeginDownloadFileFunc and BeginReadingAnObjectFunc wrappers, guarded by
		/// listReadTasksLockObj.
		/// </summary>
		List<IAsyncResult> listReadTasks = new List<IAsyncResult>();
		object listReadTasksLockObj = new object();

		/// <summary>
		/// Storage class applied to every upload request built in threadedUploadFile.
		/// </summary>
		static S3StorageClass storageClass = S3StorageClass.ReducedRedundancy;
		/// <summary>
		/// Folder segment used when a key has no directory part, so "a.txt" in project "p" becomes
		/// "p/.files/a.txt".
		/// </summary>
		static string miscFolder = ".files";
		/// <summary>
		/// Local backend: objects are served by LocalClient from destDir instead of a remote
		/// service.
		/// </summary>
		public ClientS3Sharp(ClientConfig config, string destDir)
		{
			this.config = config;
			client = new LocalClient(destDir);
		}
        public ClientS3Sharp(ClientConfig config, CredentialsProvider credentialsProvider)
		{
			this.config = config;
            this.credentialsProvider = credentialsProvider;
            // The substring test picks the backend; any URL without "oss" gets the AWS SDK client
            // built below.
            if (config.ServiceURL.Contains("oss"))
            {
                client = new AliyunClient(credentialsProvider, config);
            } else
            {
                // for vzrtransferutility
                var putObjectResponseUnmarshaller = Amazon.S3.Model.Internal.MarshallTransformations.PutObjectResponseUnmarshaller.Instance;

                // The wrapper asks credentialsProvider again on every GetCredentials call, so
                // credentials renewed by the provider reach later requests.
                AWSCredentialsWrap credentials = new AWSCredentialsWrap(credentialsProvider);

                // AWSConfigsS3 and AWSConfigs are process-wide static settings, so these lines
                // affect every SDK client in the process, not only this one.
                AWSConfigsS3.UseSignatureVersion4 = true;

                // Clock correction is set only for a non-zero offset; a later client with a zero
                // offset leaves an earlier correction in place.
                if (config.ClockOffset != TimeSpan.Zero)
                {
                    AWSConfigs.ManualClockCorrection = config.ClockOffset;
                    AWSConfigs.CorrectForClockSkew = true;
                }

                // ForcePathStyle keeps the bucket name in the URL path rather than in the host
                // name, which the shared ProjectsBucket requests rely on.
                AmazonS3Config s3config = new AmazonS3Config
                {
                    ServiceURL = config.ServiceURL,
                    Timeout = config.Timeout,
                    ReadWriteTimeout = config.ReadWriteTimeout,
                    MaxErrorRetry = config.MaxErrorRetry,
                    ConnectionLimit = config.ConnectionLimit,
                    SignatureVersion = "4",
                    ForcePathStyle = true
                };
                client = new AmazonS3Client(credentials, s3config);
            }
		}
		/// <summary>
		/// Service errors become WebStorageException carrying the message and full text, and
		/// UserCancelException passes through unchanged. Null tells the caller to use a bare
		/// "throw;", which rethrows the original exception with its stack.
		/// </summary>
		private Exception translateException(Exception e)
		{
			if (e is AmazonServiceException)
				return new WebStorageException(e.Message, e.ToString());
            if (e is UserCancelException)
                return e;
			return null;
		}
        protected override void DoCancel()
        {
            if(client is AmazonS3Client awsClient)
            {
                // The next progress report of a transfer of this S3 client throws, which stops it.
                // Aliyun and local clients ignore DoCancel.
                canceled = true;
                Log.Write("cancelling S3Client...");
            }
        }
		/// <summary>
		/// Ending each pending task blocks until its worker finishes. Any exception from a task
		/// stops the remaining finishes but is swallowed, so the client is still disposed and
		/// base.Dispose still runs.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (IsDisposed)
				return;
			if (disposing)
			{
				try
				{
					// удаляем все оставшиеся задачи по записи объекта
					FinishAsyncWriteTasks();
					FinishAsyncReadTasks();
				}
				catch {}
                client.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// With includeBucketName true, Key is used as given; otherwise config.BucketName is
		/// prefixed inside getPreSignedUrl.
		/// </summary>
		public override string GetPreSignedUrl(string Key, int lifeTimeMinutes, bool includeBucketName = true)
		{
			return getPreSignedUrl(Key, lifeTimeMinutes, includeBucketName, false);
		}

		/// <summary>
		/// Upload URLs always get the config.BucketName prefix and a PUT verb.
		/// </summary>
		public override string GetPreSignedUploadUrl(string Key, int lifeTimeMinutes)
		{
			return getPreSignedUrl(Key, lifeTimeMinutes, false, true);
		}

		private string getPreSignedUrl(string Key, int lifeTimeMinutes, bool includeBucketName, bool upload)
		{
			// Expiry is current UTC plus the lifetime, shifted by LocalClockOffset in seconds. The
			// offset is converted at 1e7 ticks per second, so an offset of 2.5 adds 25,000,000
			// ticks = 2.5 s.
			DateTime expires = DateTime.UtcNow.AddMinutes(lifeTimeMinutes);
			if (ralveto.Utils.LocalClockOffset != 0)
			{
				var ts = new TimeSpan((long)(ralveto.Utils.LocalClockOffset * 1e7));
				expires = expires.Add(ts);
			}
			GetPreSignedUrlRequest request = new GetPreSignedUrlRequest();
			request.BucketName = config.ProjectsBucket;
			if (includeBucketName)
				request.Key = Key;
			else
				request.Key = string.Format("{0}/{1}", config.BucketName, Key).Replace('\\', '/');
			request.Expires = expires;
			request.Protocol = config.ServiceURL.StartsWith("http://") ? Protocol.HTTP : Protocol.HTTPS;
			request.Verb = upload ? HttpVerb.PUT : HttpVerb.GET;
			try
			{
				return client.GetPreSignedURL(request);
			}
			catch (Exception ex)
			{
				var e = translateException(ex);
				if (e != null)
					throw e;
				throw;
			}
		}

		//progress
		void uploadFileProgressCallback(Object sender, TransferProgressArgs e)
		{
			// The sender is the upload request. A JalrinexTransferUtilityUploadRequest supplies
			// its progress args directly; any other sender falls back to a key2Progress lookup,
			// which is attempted only when the args are WriteObjectProgressArgs.
			if (canceled)
				throw new UserCancelException();
			{
				var o = sender as IBelbevikProgress;
				if (o != null)
				{
					if (o.Progress != null)
					{
						bool bSetProgressInfo = false;
						// The counter is created at most once per progress object, and only while
						// the progress is below 0.99. Only the callback that creates it passes
						// true to Increment.
						if (o.Progress.counter == null && o.Progress.Value < 0.99f)
						{
							o.Progress.counter = ScoreCounter.ProcessFile(
								e.TransferredBytes, e.TotalBytes,
								o.Progress.SizeRatio, ScoreCounter.objType.upload);
							bSetProgressInfo = true;
						}
						if (o.Progress.counter != null)
							o.Progress.counter.UpdateTransfered(e.TransferredBytes, o.Progress.SizeRatio);
						// v is the cumulative fraction and v1 the fraction from
						// IncrementTransferred(). When v does not exceed the stored Value, as with
						// the zero-byte events threadedUploadFile raises at the start of an
						// attempt, the stored Value is subtracted. For example, TotalBytes 1000,
						// TransferredBytes 0 and Value 0.6 give v = 0 and v1 = -0.6, so progress
						// falls back toward zero.
						float v = 1f * e.TransferredBytes / e.TotalBytes;
						float v1 = 1f * e.IncrementTransferred() / e.TotalBytes;
						if (o.Progress.Value != 0 && v <= o.Progress.Value)
						{
							Log.Write("Decrement progress: {0}<={1}", v, o.Progress.Value);
							v1 -= o.Progress.Value;
						}
						o.Progress.Increment(v1, null, bSetProgressInfo);
					}
				}
				else
				{
					var p = e as WriteObjectProgressArgs;
					if (p != null)
					{
						BelbevikProgressArgs args;
						bool found;
						lock (key2Progress)
							found = key2Progress.TryGetValue(p.Key, out args);
						if (found)
						{
								args.Increment(((float)e.IncrementTransferred() / e.TotalBytes), null, false);
						}
					}
				}
			}
		}
		/// <summary>
		/// Downloads find their progress args by key, as registered in BeginDownloadFile; events
		/// for an unregistered key are ignored apart from the cancel check.
		/// </summary>
		void downloadFileProgressCallback(Object sender, WriteObjectProgressArgs e)
		{
			if (canceled)
				throw new UserCancelException();
			BelbevikProgressArgs args;
			bool found;
			lock (key2Progress)
				found = key2Progress.TryGetValue(e.Key, out args);
			if (found)
			{
				bool bSetProgressInfo = false;
				if (args.counter == null && args.Value < 0.99f)
				{
					args.counter = ScoreCounter.ProcessFile(
						e.TransferredBytes, e.TotalBytes,
						args.SizeRatio, ScoreCounter.objType.download);
					bSetProgressInfo = true;
				}
				if (args.counter != null)
					args.counter.UpdateTransfered(e.TransferredBytes, args.SizeRatio);
				args.Increment(((float)e.IncrementTransferred() / e.TotalBytes), null, bSetProgressInfo);
				// Removing the entry at completion lets a later download of the same key register
				// fresh progress args.
				if (e.TransferredBytes == e.TotalBytes)
					lock (key2Progress)
						key2Progress.Remove(e.Key);
			}
		}

		/// <summary>
		/// The AsyncCallback passed to BeginInvoke gets the delegate's own IAsyncResult, not the
		/// BeginUploadFileFunc or BeginDownloadFileFunc wrapper. This maps it back by looking through
		/// the pending write and read tasks, so EndUploadFile and EndDownloadFile accept either one.
		/// </summary>
		private IAsyncResult FromInnerAsyncResult(IAsyncResult ar)
		{
			// The write list is searched before the read list. Each lock is also held by the
			// wrapper constructors while they start and register, so this lookup cannot run
			// between those two steps.
			lock (listWriteTasksLockObj)
			{
				foreach (var task in listWriteTasks)
				{
					var t = task as BeginUploadFileFunc;
					if (t != null && t.InnerAsyncResult == ar)
						return t;
				}
			}
			lock (listReadTasksLockObj)
			{
				foreach (var task in listReadTasks)
				{
					var t = task as BeginDownloadFileFunc;
					if (t != null && t.InnerAsyncResult == ar)
						return t;
				}
			}
			// Null when the result belongs to no pending wrapper, for example because its End call
			// already removed it from the list.
			return null;
		}
		void FinishAsyncWriteTasks()
		{
			List<IAsyncResult> copy;
			lock (listWriteTasksLockObj)
				copy = new List<IAsyncResult>(listWriteTasks);
			if (copy.Count > 0)
				Log.Write("FinishAsyncWriteTasks : '{0}' tasks", copy.Count);
			// Each End blocks until that upload finishes and rethrows its failure, which stops
			// this loop.
			foreach (var task in copy)
			{
				EndWritingAnObject(task);
			}
			listWriteTasks.Clear();
		}
		/// <summary>
		/// Only upload wrappers are ended; any other IAsyncResult is ignored.
		/// </summary>
		internal void EndWritingAnObject(IAsyncResult asyncResult)
		{
			BeginUploadFileFunc res = asyncResult as BeginUploadFileFunc;
			if (res != null)
				res.EndInvoke();
		}
		void FinishAsyncReadTasks()
		{
			List<IAsyncResult> copy;
			lock (listReadTasksLockObj)
				copy = new List<IAsyncResult>(listReadTasks);
			// EndReadingAnObject handles both wrapper types kept in listReadTasks, reads and
			// downloads alike.
			foreach (IAsyncResult task in copy)
			{
				EndReadingAnObject(task);
			}
			listReadTasks.Clear();
		}

		#region upload
		/// <summary>
		/// Lets uploadFileProgressCallback get the progress args from the event's sender without
		/// knowing the request's concrete type.
		/// </summary>
		private interface IBelbevikProgress
		{
			BelbevikProgressArgs Progress { get; }
		}
		delegate Result threadedUploadFileFunc(UploadInfo state);
		static threadedUploadFileFunc UploadFunc = threadedUploadFile;
		private static threadedDownloadFileFunc DownloadFunc = threadedDownloadFile;

		/// <summary>
		/// Passes the key id, secret and session token from each provider call into a fresh
		/// ImmutableCredentials.
		/// </summary>
		class AWSCredentialsWrap : AWSCredentials
        {
            private CredentialsProvider provider;

            public override ImmutableCredentials GetCredentials()
            {
                var credentials = provider.GetCredentials();
                return new ImmutableCredentials(credentials.AccessKeyId, credentials.SecretAccessKey, credentials.SessionToken);
            }

            public AWSCredentialsWrap(CredentialsProvider provider)
            {
                this.provider = provider;
            }
        }

		/// <summary>
		/// Per-transfer state handed to a worker thread. THIS points back to the owning client, Set
		/// splits the caller's key or path, and the subclass BuildKey composes the full object key
		/// from projectName, folder and keyName.
		/// </summary>
		private class TransferInfo
		{
			public ClientS3Sharp THIS;
			public TransferUtility _transferUtility;
			public Stream stream;
			public string keyName;
			public string key;
			public string filePath;
			public string projectName;
			public string folder;
			public Result res;
			public BelbevikProgressArgs progress;
			public DisplayMessageBox displayMessageBox;

			protected virtual void BuildKey()
			{
			}
			/// <summary>
			/// "docs/a.txt" gives folder "docs" and keyName "a.txt", while "a.txt" leaves folder
			/// unset and keyName "a.txt". The replacement turns a directory returned with
			/// backslashes, such as "x\\y", into "x/y". An empty argument returns before BuildKey,
			/// so key stays null.
			/// </summary>
			public void Set(string keyOrPath)
			{
				if (string.IsNullOrEmpty(keyOrPath))
					return;
				string dir = System.IO.Path.GetDirectoryName(keyOrPath);
				if (!string.IsNullOrEmpty(dir))
				{
					this.folder = dir.Replace('\\', '/');
					keyName = System.IO.Path.GetFileName(keyOrPath);
				}
				else
					keyName = keyOrPath;
				BuildKey();
			}
		}
		/// <summary>
		/// Carries the caller's progress args on the request itself, which is the sender of its
		/// UploadProgressEvent.
		/// </summary>
		class JalrinexTransferUtilityUploadRequest : TransferUtilityUploadRequest, IBelbevikProgress
		{
			public BelbevikProgressArgs progress;
			public BelbevikProgressArgs Progress
			{
				get
				{
					return progress;
				}
			}
		}
		class UploadInfo : TransferInfo
		{
			public string comment;
			public EventHandler<UploadProgressArgs> uploadFileProgressCallback;
			public UploadInfo(string projectName, string uploadFile, string comment,
				EventHandler<UploadProgressArgs> uploadFileProgressCallback)
			{
				this.projectName = projectName;
				this.filePath = uploadFile;
				this.comment = comment;
				this.uploadFileProgressCallback = uploadFileProgressCallback;
			}
			/// <summary>
			/// keyName is empty when keyOrPath ends in a separator; then the local file name is
			/// used. For example, project "p", keyOrPath "docs/" and filePath "C:\\t\\a.txt" give
			/// "p/docs/a.txt", and keyOrPath "a.txt" gives "p/.files/a.txt".
			/// </summary>
			protected override void BuildKey()
			{
				var fileName = System.IO.Path.GetFileName(filePath);
				if (string.IsNullOrEmpty(folder))
					folder = miscFolder;
				key = string.IsNullOrEmpty(keyName) ?
					string.Format("{0}/{1}/{2}{3}",
					projectName, folder, fileName, "") :
					string.Format("{0}/{1}/{2}",
					projectName, folder, keyName);
			}
		}
		/// <summary>
		/// The IAsyncResult members forward to the delegate's own result, while this wrapper is
		/// what BeginUploadFile returns and what the write list tracks.
		/// </summary>
		class BeginUploadFileFunc : IAsyncResult
		{
			threadedUploadFileFunc func;
			IAsyncResult asyncResult;
			UploadInfo ui;

			public IAsyncResult InnerAsyncResult
			{
				get { return asyncResult; }
			}

			public BeginUploadFileFunc(UploadInfo ui,
				AsyncCallback callback = null, object state = null)
			{
				this.ui = ui;
				func = threadedUploadFile;
				// The delegate is started and the wrapper added under the list's lock, so a
				// completion callback's FromInnerAsyncResult waits until it finds this entry.
				lock (ui.THIS.listWriteTasksLockObj)
				{
					asyncResult = func.BeginInvoke(ui, callback, state);
					ui.THIS.listWriteTasks.Add(this);
				}
			}
			/// <summary>
			/// Removing the wrapper before blocking means Dispose will not try to end a wrapper
			/// that an End call has already taken.
			/// </summary>
			public Result EndInvoke()
			{
				lock (ui.THIS.listWriteTasksLockObj)
				{
					ui.THIS.listWriteTasks.Remove(this);
				}
				return func.EndInvoke(asyncResult);
			}


			public object AsyncState
			{
				get { return asyncResult.AsyncState; }
			}

			public System.Threading.WaitHandle AsyncWaitHandle
			{
				get { return asyncResult.AsyncWaitHandle; }
			}

			public bool CompletedSynchronously
			{
				get { return asyncResult.CompletedSynchronously; }
			}

			public bool IsCompleted
			{
				get { return asyncResult.IsCompleted; }
			}
		}
		/// <summary>
		/// Runs on the BeginInvoke worker thread and builds a fresh request for each attempt. An
		/// IOException is retried until retry reaches 3, so a file gets at most four attempts
		/// before the exception propagates. Any other exception sets res (Fatal for a cancel,
		/// AccessError otherwise), raises a zero-byte progress event and rethrows.
		/// </summary>
		static Result threadedUploadFile(UploadInfo ui)
		{
			int retry = 0;
			int maxretry = 3;

            var fileInfo = new System.IO.FileInfo(ui.filePath);
			var fileName = Path.GetFileName(ui.filePath);

			JalrinexTransferUtilityUploadRequest request = null;
			while (true)
			{
				try
				{
                    request = new JalrinexTransferUtilityUploadRequest {
						progress = ui.progress,
						BucketName = ui.THIS.config.ProjectsBucket,
						Key = ui.key,
						FilePath = ui.filePath,
                        Timeout = new TimeSpan(0, 0, 0, 0, 25 /*минуты*/* 60 /*секунд*/ * 1000 /*милисекунд*/ * 5 /*раз*/),
                        StorageClass = storageClass
					};
					
                    // The zero-byte event is raised before the handler is subscribed, so progress
                    // restarts for this attempt. A pending cancel throws here, before any bytes
                    // are sent.
                    if (ui.uploadFileProgressCallback != null)
                        ui.uploadFileProgressCallback.Invoke(request, new UploadProgressArgs(0, 0, fileInfo.Length));
					request.UploadProgressEvent += ui.uploadFileProgressCallback;

					request.Metadata.Add("name", fileName);
					if (!string.IsNullOrEmpty(ui.comment))
						request.Metadata.Add("comment", ui.comment);

					request.InputStream = ui.stream;
					// A new TransferUtility is built per attempt over the shared client.
					// MinSizeBeforePartUpload from the config decides when the upload is split
					// into parts, and _transferUtility exposes the running utility until it
					// returns.
					using (var utility = ui._transferUtility = new TransferUtility(ui.THIS.client, 
                        new TransferUtilityConfig
                        {
                            MinSizeBeforePartUpload = ui.THIS.config.MinSizeBeforePartUpload
                        }))
						utility.Upload(request);
					ui._transferUtility = null;
					if (ui.displayMessageBox != null)
						ui.displayMessageBox.Invoke("Completed file upload!", "Success", false);
				}
                catch (IOException e)
                {
                    // The format places the file name first, then the message and the attempt
                    // number.
                    Log.Write("FAILED threadedUploadFile : '{2}' '{0}', attemp {1}", e.Message, retry, fileName);
                    if (retry < maxretry)
                    {
                        retry++;
                        // Rolls the caller's progress back by its whole current value before the
                        // next attempt.
                        if (ui.progress != null)
                            ui.progress.Increment(-ui.progress.Value, null, false);
                        continue;
                    } else
                    {
                        // After the last IOException, a zero-byte event is raised before the
                        // exception propagates to EndUploadFile.
                        if (ui.uploadFileProgressCallback != null)
                            ui.uploadFileProgressCallback.Invoke(request, new UploadProgressArgs(0, 0, fileInfo.Length));

                        throw;
                    }
                }
                catch (Exception e)
				{
					if (ui.displayMessageBox != null)
						ui.displayMessageBox.Invoke(e.Message, "Error", true);
                    if (e is UserCancelException)
                        ui.res = Result.Fatal;
                    else
                        ui.res = Result.AccessError;
                    if (ui.uploadFileProgressCallback != null)
                        ui.uploadFileProgressCallback.Invoke(request, new UploadProgressArgs(0, 0, fileInfo.Length));

                    throw e;
				}
				break;
			}
			// On success this raises one more zero-byte event only when res holds something other
			// than NoError.
			if (ui.res != Result.NoError && ui.uploadFileProgressCallback != null)
				ui.uploadFileProgressCallback.Invoke(request, new UploadProgressArgs(0, 0, fileInfo.Length));
			return ui.res;
		}

		/// <summary>
		/// Returns null when config.BucketName is empty, which EndUploadFile reports as
		/// AccessError. Keys are built under BucketName but stored in ProjectsBucket, and progress
		/// args of any other type are dropped. The empty comment means no "comment" metadata is
		/// sent.
		/// </summary>
		public override IAsyncResult BeginUploadFile(string keyOrPath, string inputFilePath,
			AsyncCallback callback, object @object, EventArgs progress = null)
		{
			if (string.IsNullOrEmpty(config.BucketName))
				return null;
			UploadInfo ui = new UploadInfo(config.BucketName, inputFilePath, "",
				new EventHandler<UploadProgressArgs>(uploadFileProgressCallback));
            ui.THIS = this;
			ui.Set(keyOrPath);
			ui.progress = progress as BelbevikProgressArgs;
			return new BeginUploadFileFunc(ui, callback, @object);
		}

		/// <summary>
		/// Accepts either the wrapper or the inner result that a completion callback receives. It
		/// blocks until the upload ends, and exceptions pass through translateException.
		/// </summary>
		public override Result EndUploadFile(IAsyncResult asyncResult)
		{
			if (asyncResult == null)
			{
				Log.Write("EndUploadFile : asyncResult == null");
				return Result.AccessError;
			}
			var s3AsyncResult = asyncResult as BeginUploadFileFunc;
			if (s3AsyncResult == null)
				s3AsyncResult = FromInnerAsyncResult(asyncResult) as BeginUploadFileFunc;
			if (s3AsyncResult == null)
			{
				Log.Write("EndUploadFile : s3AsyncResult == null");
				return (Result.AccessError);
			}
			try
			{
				return s3AsyncResult.EndInvoke();
			}
			catch (Exception ex)
			{
				var e = translateException(ex);
				if (e != null)
					throw e;
				throw;
			}
		}

		#endregion
		#region download
		private delegate void DisplayMessageBox(string message, string title, bool error);
		/// <summary>
		/// Unlike uploads, the key always comes from keyName: project "p" and keyOrPath "a.txt"
		/// give "p/.files/a.txt".
		/// </summary>
		class DownloadInfo : TransferInfo
		{
			public EventHandler<WriteObjectProgressArgs> downloadFileProgressCallback;

			protected override void BuildKey()
			{
				if (string.IsNullOrEmpty(folder))
					folder = miscFolder;
				key = string.Format("{0}/{1}/{2}",
					projectName, folder, keyName);
			}
		}
		delegate Result threadedDownloadFileFunc(DownloadInfo state);
		/// <summary>
		/// Same pattern as BeginUploadFileFunc, but registered in listReadTasks under
		/// listReadTasksLockObj.
		/// </summary>
		class BeginDownloadFileFunc : IAsyncResult
		{
			threadedDownloadFileFunc func;
			IAsyncResult asyncResult;
			DownloadInfo ui;

			public IAsyncResult InnerAsyncResult
			{
				get { return asyncResult; }
			}

			public BeginDownloadFileFunc(DownloadInfo ui,
				AsyncCallback callback = null, object state = null)
			{
				this.ui = ui;
				func = threadedDownloadFile;
				// The delegate is started and the wrapper added under the list's lock, so a
				// completion callback's FromInnerAsyncResult waits until it finds this entry.
				lock (ui.THIS.listReadTasksLockObj)
				{
					asyncResult = func.BeginInvoke(ui, callback, state);
					ui.THIS.listReadTasks.Add(this);
				}
			}
			public Result EndInvoke()
			{
				lock (ui.THIS.listReadTasksLockObj)
				{
					ui.THIS.listReadTasks.Remove(this);
				}
				return func.EndInvoke(asyncResult);
			}

			public object AsyncState
			{
				get { return asyncResult.AsyncState; }
			}

			public System.Threading.WaitHandle AsyncWaitHandle
			{
				get { return asyncResult.AsyncWaitHandle; }
			}

			public bool CompletedSynchronously
			{
				get { return asyncResult.CompletedSynchronously; }
			}

			public bool IsCompleted
			{
				get { return asyncResult.IsCompleted; }
			}
		}
		/// <summary>
		/// A non-empty filePath downloads to that file with progress events; otherwise the object
		/// is copied into ui.stream. An IOException is retried up to four attempts in all, and the
		/// first IOException seen is the one finally thrown. A cancel sets Fatal and rethrows.
		/// </summary>
		static Result threadedDownloadFile(DownloadInfo ui)
		{
			int retry = 0;
			int maxretry = 3;
			IOException exc = null;
			while (true)
			{
				try
				{

					using (var utility = ui._transferUtility = new TransferUtility(ui.THIS.client))
					{
						if (!string.IsNullOrEmpty(ui.filePath))
						{
							var fileName = Path.GetFileName(ui.filePath);
							var request = new TransferUtilityDownloadRequest
							{
								BucketName = ui.THIS.config.ProjectsBucket,
								Key = ui.key,
								FilePath = ui.filePath,
							};
							request.WriteObjectProgressEvent += ui.downloadFileProgressCallback;
							ui._transferUtility.Download(request);
						}
						else if (ui.stream != null)
						{
							TransferUtilityOpenStreamRequest request = new TransferUtilityOpenStreamRequest
							{
								BucketName = ui.THIS.config.ProjectsBucket,
								Key = ui.key,
							};
							using (Stream s = utility.OpenStream(request))
							{
								// copy response stream to other stream
								int size;
								// The 8 KB copy ends at end of stream (a read of 0 bytes) or when
								// the static BelbevikProgressArgs.Canceled is set. The latter ends
								// quietly, counted as a completed download.
								byte[] buf = new byte[8192];	// 8K
								do
								{
									size = s.Read(buf, 0, buf.Length);
									ui.stream.Write(buf, 0, size);
									// Flushing each chunk makes written data visible in the target
									// stream as the copy proceeds.
									ui.stream.Flush();
								} while (!BelbevikProgressArgs.Canceled && size != 0);
							}
						}
						ui._transferUtility = null;
					}
					if (ui.displayMessageBox != null)
						ui.displayMessageBox.Invoke("Completed file download!", "Success", false);
				}
                catch (UserCancelException e)
                {
                    if (ui.displayMessageBox != null)
                        ui.displayMessageBox.Invoke("User cancel!", "Success", false);
					ui.res = Result.Fatal;
					throw e;

                }
                catch (IOException e)
                {
					if (exc == null)
						exc = e;
                    Log.Write("FAILED threadedDownloadFile : {0}, attemp {1}", e.Message, retry);

                    if (retry < maxretry)
                    {
                        retry++;
                        continue;
                    } else
					{
						throw exc;
					}
                } catch (Exception e)
                {
                    if (ui.displayMessageBox != null)
                        ui.displayMessageBox.Invoke(e.Message, "Error", true);
					ui.res = Result.AccessError;
					throw e;
                }
                break;
			}
			return ui.res;
		}

		/// <summary>
		/// Registers progress under ui.key before the worker starts, so the first progress event
		/// already finds it. When the caller passes none, a placeholder BelbevikProgressArgs is
		/// used, and a second download of the same key replaces the earlier entry. Returns null
		/// when BucketName is empty.
		/// </summary>
		public override IAsyncResult BeginDownloadFile(string keyOrPath, string outputFilePath,
			AsyncCallback callback, object @object, EventArgs progress = null)
		{
			if (string.IsNullOrEmpty(config.BucketName))
				return null;

			DownloadInfo ui = new DownloadInfo
			{
                THIS = this,
				projectName = config.BucketName,
				filePath = outputFilePath,
				downloadFileProgressCallback = downloadFileProgressCallback
			};

			ui.Set(keyOrPath);


			BelbevikProgressArgs args = progress as BelbevikProgressArgs;
			if (args == null)
				args = new BelbevikProgressArgs("DownloadFile", null, 0, 1, 1);
			lock (key2Progress)
				key2Progress[ui.key] = args;
			Log.Write("BeginDownloadFile : {0}", keyOrPath);
			return new BeginDownloadFileFunc(ui, callback, @object);
		}
		/// <summary>
		/// Accepts the wrapper or the inner result, logs the outcome and maps service errors as
		/// uploads do.
		/// </summary>
		public override Result EndDownloadFile(IAsyncResult asyncResult)
		{
			if (asyncResult == null)
			{
				Log.Write("EndDownloadFile : asyncResult == null");
				return Result.AccessError;
			}
			var s3AsyncResult = asyncResult as BeginDownloadFileFunc;
			if (s3AsyncResult == null)
				s3AsyncResult = FromInnerAsyncResult(asyncResult) as BeginDownloadFileFunc;
			if (s3AsyncResult == null)
			{
				Log.Write("EndDownloadFile : s3AsyncResult == null");
				return (Result.AccessError);
			}
			try
			{
				var res = s3AsyncResult.EndInvoke();
				Log.Write("EndDownloadFile : {0}", res);
				return res;
			}
			catch (Exception ex)
			{
				var e = translateException(ex);
				if (e != null)
					throw e;
				throw;
			}
		}
		#endregion

		// -----------------------------
		#region reading
		private delegate bool ReadingAnObjectFunc(string keyName, Stream stream, string category,
			NameValueCollection metadata = null, bool bSilent = false);
        /// <summary>
        /// Runs ReadingAnObject on a delegate thread and sits in listReadTasks so that Dispose can
        /// finish it. FromInnerAsyncResult does not search for this type, so callers must end it
        /// with the wrapper itself.
        /// </summary>
        class BeginReadingAnObjectFunc : IAsyncResult
        {
            ReadingAnObjectFunc func;
            IAsyncResult asyncResult;
            TransferInfo ui;

            public BeginReadingAnObjectFunc(TransferInfo ui, string keyName,
                                            Stream stream, string category, NameValueCollection metadata = null, bool bSilent = false,
                                            AsyncCallback callback = null, object state = null)
            {
                this.ui = ui;
                func = ui.THIS.ReadingAnObject;
                asyncResult = func.BeginInvoke(keyName, stream, category, metadata, bSilent, callback, state);
                lock (ui.THIS.listReadTasksLockObj)
                {
                    ui.THIS.listReadTasks.Add(this);
                }
            }
            public bool EndInvoke()
            {
                lock (ui.THIS.listReadTasksLockObj)
                {
                    ui.THIS.listReadTasks.Remove(this);
                }
                return func.EndInvoke(asyncResult);
            }

            public object AsyncState
            {
                get { return asyncResult.AsyncState; }
            }

            public System.Threading.WaitHandle AsyncWaitHandle
            {
                get { return asyncResult.AsyncWaitHandle; }
            }

            public bool CompletedSynchronously
            {
                get { return asyncResult.CompletedSynchronously; }
            }

            public bool IsCompleted
            {
                get { return asyncResult.IsCompleted; }
            }
        }
        public override IAsyncResult BeginReadingAnObject(string keyName,
            Stream stream, string category, NameValueCollection metadata = null, bool bSilent = false,
            AsyncCallback callback = null, object state = null)
        {
			// The TransferInfo only carries THIS, so the wrapper can reach the owning client's
			// read list.
			return new BeginReadingAnObjectFunc(new TransferInfo { THIS = this }, keyName, stream,
				category, metadata, bSilent, callback, state);
        }
        /// <summary>
        /// A read wrapper returns ReadingAnObject's result, and a download wrapper counts as
        /// success only for NoError. Any other IAsyncResult returns false.
        /// </summary>
        public override bool EndReadingAnObject(IAsyncResult asyncResult)
        {
            try
            {
                var res = asyncResult as BeginReadingAnObjectFunc;
                if (res != null)
                    return res.EndInvoke();
                var res1 = asyncResult as BeginDownloadFileFunc;
                if (res1 != null)
                    return res1.EndInvoke() == Result.NoError;
            }
            catch (Exception ex)
            {
                var e = translateException(ex);
                if (e != null)
                    throw e;
                throw;
            }
            return false;
        }
		#endregion

		// ----------------------------
		#region miscFileInfoHolder
		class MiscFileInfoHolder : IMiscFileInfoHolder
		{
			ClientS3Sharp THIS;
			/// <summary>
			/// Full object key to file info. It is filled from listing pages or through AddEntry
			/// and returned directly by GetList.
			/// </summary>
			IDictionary<string, MiscFileInfo> objectsList;
			private object asyncResultLock = new object();
			/// <summary>
			/// Non-null while an asynchronous listing is outstanding; it is read and cleared only
			/// under asyncResultLock.
			/// </summary>
			IAsyncResult asyncResult;
			ListObjectsRequest request;
			/// <summary>
			/// Length of the project name; GetFileInfo strips it and the following slash from each
			/// key.
			/// </summary>
			int prefixLength;
			ListingObjectsFlags flags;
			/// <summary>
			/// Static, so it is shared by every holder: any ContainsKey call waits while any holder
			/// is finishing an asynchronous listing in GetList.
			/// </summary>
			static bool bInsideGetList = false;

			/// <summary>
			/// A null request gives an empty holder for AddEntry. With bAsync the first page is
			/// requested in the background; otherwise every page is listed before the constructor
			/// returns.
			/// </summary>
			public MiscFileInfoHolder(ClientS3Sharp THIS, Amazon.S3.Model.ListObjectsRequest request,
				ListingObjectsFlags flags, int prefixLength, bool bAsync)
			{
				this.THIS = THIS;
				this.objectsList = new Dictionary<string, MiscFileInfo>();
				this.request = request;
				this.prefixLength = prefixLength;
				this.flags = flags;
				if (request != null)
				{
					if (bAsync)
					{
						asyncResult = THIS.client.BeginListObjects(request,
							delegate(IAsyncResult ar) {
								EndListObjects();
							}, null);
					}
					else
						fillObjects(string.Empty);
				}
			}
			/// <summary>
			/// Both the completion callback and GetList call this under the same lock; whichever
			/// runs first finishes the listing and nulls asyncResult. The first page comes from the
			/// asynchronous call and later pages are fetched synchronously. If the callback fires
			/// before asyncResult has been assigned, it returns and GetList finishes the listing
			/// later.
			/// </summary>
			void EndListObjects()
			{
				lock (asyncResultLock)
				{
					if (asyncResult == null)
						return;
					if (THIS.client == null)
						return;
					var response = THIS.client.EndListObjects(asyncResult);
					if (response == null)
						return;
					fillListObjectFromResponse(response);
					var isTruncated = response.IsTruncated;
					request.Marker = response.NextMarker;
					if (isTruncated)
						fillObjects(response.NextMarker);
					asyncResult = null;
				}
			}
			/// <summary>
			/// A key already listed is rejected, as is one GetFileInfo filters out.
			/// </summary>
			public bool AddEntry(string entryKey, DateTime entryLastModified, long entrySize, NameValueCollection metadata = null, string url = null)
			{
				if (GetList().ContainsKey(entryKey))
					return false;
				var fi = GetFileInfo(entryKey, entryLastModified, entrySize, metadata);
				if (fi != null)
				{
					fi.url = url;
					GetList().Add(entryKey, fi);
					return true;
				}
				return false;
			}
			MiscFileInfo GetFileInfo(string entryKey, DateTime entryLastModified, long entrySize, NameValueCollection metadata = null)
			{
				// Zero-size objects are dropped only when withoutEmptyFiles is set.
				if ((flags & ListingObjectsFlags.withoutEmptyFiles) != 0 &&
					entrySize == 0)
					return null;
				DateTime date;
				// With project "p" (prefixLength 1), key "p/.files/a.txt" yields ".files/a.txt",
				// which ReadingMetadata turns back into the full key through GetKeyFullName.
				string fileName = entryKey.Substring(prefixLength + 1);
				if ((flags & ListingObjectsFlags.withMetadata) != 0 &&
					metadata == null)
				{
					// With withMetadata and no metadata supplied, each entry costs one metadata
					// request, and the date from that response replaces the listing's date.
					THIS.ReadingMetadata(fileName, out metadata, out date, false);
				}
				else
					date = entryLastModified;

				var k = new MiscFileInfo(metadata)
				{
					size = entrySize,
					date = date,
					key = entryKey,
				};
				// The relative file name is the fallback when the info built from the metadata
				// carries no name.
				if (string.IsNullOrEmpty(k.name))
					k.name = fileName;
				return k;
			}
			void fillListObjectFromResponse(Amazon.S3.Model.ListObjectsResponse response)
			{
				foreach (var entry in response.S3Objects)
				{
					var fi = GetFileInfo(entry.Key, entry.LastModified, entry.Size);
					if (fi != null)
						objectsList.Add(entry.Key, fi);
				}
			}
			void fillObjects(string marker)
			{
				// Pages are requested with the last NextMarker until a response is no longer
				// truncated.
				var nextMarker = true;
				request.Marker = marker;
				while (nextMarker)
				{
					ListObjectsResponse response = THIS.client.ListObjects(request);
					fillListObjectFromResponse(response);
					nextMarker = response.IsTruncated;
					request.Marker = response.NextMarker;
				}
			}
			/// IMiscFileInfoHolder members
			public IDictionary<string, MiscFileInfo> GetList()
			{
				// Blocks until an outstanding asynchronous listing, including its remaining pages,
				// has been collected.
				lock (asyncResultLock)
				{
					if (asyncResult != null)
					{
						try
						{
							bInsideGetList = true;
							EndListObjects();
						}
						finally
						{
							bInsideGetList = false;
						}
					}
				}
				return objectsList;
			}
			public bool ContainsKey(string key)
			{
				// While any holder is inside GetList, this polls every 200 ms for up to 30 s, i.e.
				// 150 polls. On timeout it reports the key as present without checking.
				if (bInsideGetList)
				{
					var waitTime = 30 * 1000;
					while (bInsideGetList)
					{
						var t = 200;
						System.Threading.Thread.Sleep(t);
						waitTime -= t;
						if (waitTime <= 0)
							return true;
					}
				}
				return GetList().ContainsKey(key);
			}
		}
		/// <summary>
		/// With a cached listing and a prefix, a holder is filtered from the cache, keeping keys
		/// that start with "project/prefix". Otherwise a new listing is requested with Prefix
		/// "project/" or "project/prefix". Errors of an asynchronous listing that arrive only at
		/// EndListObjects surface later from GetList, not from here.
		/// </summary>
		public override ResultInfo ListingObjectsInProject(out IMiscFileInfoHolder miscFiles,
			ListingObjectsFlags flags = ListingObjectsFlags.withMetadata, string prefix = null, bool bAsync = false)
		{
			string projectName = config.BucketName;
			miscFiles = null;
			if (remotedFiles != null && !string.IsNullOrEmpty(prefix))
			{
				miscFiles = new MiscFileInfoHolder(this, null, flags, projectName.Length, false);
				string fullPrefix = projectName + "/" + prefix;
				foreach (var entry in remotedFiles.GetList())
				{
					if (entry.Key.StartsWith(fullPrefix))
					{
						// Metadata is read here per matching entry, so AddEntry receives it and
						// GetFileInfo does not request it again.
						string fileName = entry.Key.Substring(projectName.Length + 1);
						NameValueCollection metadata = null;
						if ((flags & ListingObjectsFlags.withMetadata) != 0 && metadata == null)
						{
							DateTime date;
							ReadingMetadata(fileName, out metadata, out date, false);
						}
						if (!miscFiles.AddEntry(entry.Key, entry.Value.date, entry.Value.size, metadata, null))
							Log.Write("ListingObjectsInProject : Failed to add entry : {0}", entry.Key);
					}
				}
				return new ResultInfo(Result.NoError, null, null);
			}
			try
			{
				var request = new ListObjectsRequest();
				request.BucketName = config.ProjectsBucket;
				request.Prefix = projectName;
				if (!string.IsNullOrEmpty(prefix))
					request.Prefix = request.Prefix + "/" + prefix;
				else
					request.Prefix += "/";
				miscFiles = new MiscFileInfoHolder(this, request, flags, projectName.Length, bAsync);
				return new ResultInfo(Result.NoError, null, null);
			}
			catch (AmazonS3Exception amazonS3Exception)
			{
				// Forbidden maps to AccessDenied; every other S3 error maps to ServerError.
				LogS3ErrorMessage(amazonS3Exception, "listing objects");
				if (amazonS3Exception.StatusCode == HttpStatusCode.Forbidden)
					return new ResultInfo(Result.AccessDenied, amazonS3Exception.Message, null);
				return new ResultInfo(Result.ServerError, amazonS3Exception.Message, null);
			}
		}
		/// <summary>
		/// BucketName "p" and category "img" give "p/.img/a" for key "a". Without a category the
		/// result is "p/a", and without a bucket it is ".img/a".
		/// </summary>
		string GetKeyFullName(string keyName, string category)
		{
			string prefix = "";
			if (!string.IsNullOrEmpty(config.BucketName))
				prefix = config.BucketName + "/";
			if (!string.IsNullOrEmpty(category))
				prefix = prefix + "." + category + "/";
			return prefix + keyName;
		}
		void LogS3ErrorMessage(AmazonS3Exception amazonS3Exception, string func)
		{
			// Credential error codes get a hint about the credentials; any other code is logged
			// with its message and the operation name.
			if (amazonS3Exception.ErrorCode != null &&
				(amazonS3Exception.ErrorCode.Equals("InvalidAccessKeyId") ||
				amazonS3Exception.ErrorCode.Equals("InvalidSecurity")))
			{
				Log.Write("  Please check the provided AWS Credentials.");
				Log.Write("  If you haven't signed up for Amazon S3, please visit http://aws.amazon.com/s3");
			}
			else
			{
				Log.Write("  An error {1} occurred with the message '{0}' when {2}",
					amazonS3Exception.Message, amazonS3Exception.ErrorCode, func);
			}
		}
		/// <summary>
		/// Checks only the cached listing in remotedFiles, with no request to the service; a
		/// missing cache counts as a missing key. ContainsKey may block for up to 30 s, and unless
		/// bSilent is set a miss throws GetObjectException.
		/// </summary>
		public override bool CheckReadObject(string key, bool bSilent, bool bFullKey = true, string category = null)
		{
			string fullKeyName = bFullKey ? key : GetKeyFullName(key, category);
			lock (remotedFilesLock)
			{
				if (remotedFiles == null ||
					!((remotedFiles as MiscFileInfoHolder).ContainsKey(fullKeyName)))
				{
					if (bSilent)
						return false;

					Log.Write("CheckReadObject {0}: ERROR", fullKeyName);
					throw new GetObjectException(fullKeyName);
				}
			}
			return true;
		}
		/// <summary>
		/// Unlike CheckReadObject, this goes straight to GetList, so it does not wait on the static
		/// in-progress flag before looking up the key.
		/// </summary>
		public override MiscFileInfo GetObjectInfo(string key, bool bSilent, bool bFullKey = true, string category = null)
		{
			string fullKeyName = bFullKey ? key : GetKeyFullName(key, category);
			MiscFileInfo mfi = null;
			lock (remotedFilesLock)
			{
				if (remotedFiles == null ||
					!(remotedFiles.GetList().TryGetValue(fullKeyName, out mfi)))
				{
					if (bSilent)
						return null;

					Log.Write("GetObjectInfo {0}: ERROR", fullKeyName);
					throw new GetObjectException(fullKeyName);
				}
			}
			return mfi;
		}

		/// <summary>
		/// Forbidden and ExpiredToken always throw WebStorageException, even when bSilent is set.
		/// Other errors throw GetObjectException unless bSilent is set, in which case false is
		/// returned.
		/// </summary>
		private bool processAmazonS3Exception(
			AmazonS3Exception amazonS3Exception,
			string fullKey, bool bSilent = false, string msg = "Reading")
		{
			if (amazonS3Exception.StatusCode == HttpStatusCode.Forbidden)
			{
				// sign has been expired
				throw new WebStorageException(amazonS3Exception.Message, amazonS3Exception.ToString());
			}
			else if (amazonS3Exception.StatusCode == HttpStatusCode.BadRequest &&
					 amazonS3Exception.ErrorCode == "ExpiredToken")
			{
				// Credentials has been expired.
				throw new WebStorageException(amazonS3Exception.Message, amazonS3Exception.ToString());
			}
			else
			{
				if (!bSilent)
				{
					Log.Write("{1} {0}: ERROR", fullKey, msg);

					LogS3ErrorMessage(amazonS3Exception, msg + " an object");

					throw new GetObjectException(fullKey, amazonS3Exception);
				}
			}
			return false;
		}


		/// <summary>
		/// The key must first appear in the cached listing. Metadata from the response is appended
		/// to the caller's collection. The stream is sized to ContentLength, filled through a 64 KB
		/// buffer and rewound to position 0, and ReadingObjectLastModified is set only when a
		/// stream is given. Silent failures return false.
		/// </summary>
		public override bool ReadingAnObject(string keyName, Stream stream, string category,
			NameValueCollection metadata = null, bool bSilent = false)
		{
			string fullKeyName = GetKeyFullName(keyName, category);
			if (!CheckReadObject(fullKeyName, bSilent))
				return false;
			GetObjectResponse response = null;
			try
			{
                var getObjectRequest = new GetObjectRequest
				{
					BucketName = config.ProjectsBucket,
					Key = fullKeyName,
				};
				using (Counter score = ScoreCounter.ProcessS3(0, 1f, ScoreCounter.objType.read))
				{
					response = client.GetObject(getObjectRequest);
					if (metadata != null)
					{
						foreach (var key in response.Metadata.Keys)
						{
							metadata.Add(key, response.Metadata[key]);
						}
					}
					if (stream != null)
					{
						stream.SetLength(response.ContentLength);
						StreamUtils.Copy(response.ResponseStream, stream, new byte[64 * 1024]);
						var copied = response.ContentLength;
						ReadingObjectLastModified = response.LastModified;
						stream.Seek(0, SeekOrigin.Begin);
					}
                    // The counter's size is set to the object length whether or not a stream was
                    // supplied.
                    score.Size = response.ContentLength;

                    Log.Write("Have read {0} #{1} {2}", category, fullKeyName, Log.appendSizeString(null, response.ContentLength));
                    return true;
				}
			}
			catch (AmazonS3Exception amazonS3Exception)
			{
				return processAmazonS3Exception(amazonS3Exception, fullKeyName, bSilent);
			}
			catch (System.Net.WebException e)
			{
				// A network failure throws GetObjectException unless bSilent is set; a silent
				// failure falls through to return false.
				if (!bSilent)
				{
					Log.Write("Reading {0}: ERROR", fullKeyName);
					throw new GetObjectException(fullKeyName, e);
				}
			}
			finally
			{
				if (stream != null && response != null)
					response.Dispose();
			}
			return false;
		}
		
		/// <summary>
		/// keyName is relative to the project and gets no category prefix. On failure, date is the
		/// default DateTime and metadata stays null; metadata is also null when the response
		/// carries none.
		/// </summary>
		public override bool ReadingMetadata(string keyName, out NameValueCollection metadata, out DateTime date, bool bSilent = false)
		{
			GetObjectMetadataResponse response = null;
			metadata = null;
			string fullKeyName = GetKeyFullName(keyName, null);
			try
			{
				// A key absent from the cached listing fails without any request to the service.
				if (!CheckReadObject(fullKeyName, bSilent))
				{
					date = new DateTime();
					return false;
				}
				var request = new GetObjectMetadataRequest
				{
					BucketName = config.ProjectsBucket,
					Key = fullKeyName,
				};

				response = client.GetObjectMetadata(request);
                
				if (response.Metadata != null)
				{
					metadata = new NameValueCollection();
					foreach (var key in response.Metadata.Keys)
					{
						metadata.Add(key, response.Metadata[key]);
					}
				}
				date = response.LastModified;
				return true;
			}
			catch (AmazonS3Exception amazonS3Exception)
			{
				date = new DateTime();
				return processAmazonS3Exception(amazonS3Exception, fullKeyName, bSilent, "Reading metadata");
			}
		}
		#endregion
	}
}
