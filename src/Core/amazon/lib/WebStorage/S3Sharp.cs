/*
 * Supplies IAmazonS3 implementations that keep the S3 request and response types but store objects
 * elsewhere. AliyunClient forwards single and multipart uploads and URL signing to an Alibaba
 * Cloud OSS client, and LocalClient maps keys to files under a local directory. Both derive from
 * EmptyClient, whose members throw NotImplementedException, so any call other than Dispose works
 * only where that subclass overrides it. LocalClient keeps user metadata in a sidecar file found
 * by one path rule shared by PutObject, TryReadMetadata, ReadLocalObject and DeleteObjects.
 * ProgressStream wraps Aliyun upload bodies to report progress and to stop when a shared cancel
 * flag is set.
 */
using Amazon.Runtime.Internal.Util;
using Amazon.S3;
using Amazon.S3.Model;
using static amazon.lib.RevisionControl;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Runtime.Remoting.Messaging;
using System.Threading;
using ralveto;
using vim;

namespace amazon.lib.WebStorage
{
    internal partial class S3Sharp
    {
        /// <summary>
        /// Extension for metadata sidecar paths, passed with the object's path to
        /// ralveto.Utils.ChangeExtension. EndListObjects skips any file whose extension equals this
        /// one, ignoring case, so a stored object whose own name ends in it is left out of
        /// listings.
        /// </summary>
        const string MetadataExt = ".metadata";

        /// <summary>
        /// Reads a sidecar into a collection whose keys always carry amazon.lib.WebStorage.FileInfo._prefix.
        /// Returns false and sets metadata to null when the sidecar does not exist. A sidecar that
        /// exists but cannot be parsed throws instead.
        /// </summary>
        static bool TryReadMetadata(string metaPath, out NameValueCollection metadata)
        {
            // A missing sidecar is the normal case for an object stored without metadata. It is
            // reported through the return value instead of an exception, and callers test the out
            // value for null.
            if (File.Exists(metaPath))
            {
                using (var stream = File.OpenRead(metaPath))
                {
                    // The using block disposes the stream once the descriptions are parsed, so the
                    // sidecar is not held open while the caller uses the metadata.
                    var data = ObjectDescripDataSerializer.Deserialize(stream);
                    // Sized to the number of stored entries, which is the most distinct keys the
                    // loop can add.
                    metadata = new NameValueCollection(data.descriptions.Count);
                    foreach (var desc in data.descriptions)
                    {
                        string name = desc.key;
                        string prefix = amazon.lib.WebStorage.FileInfo._prefix;

                        // Keys are normalised so readers see one form whatever the writer stored.
                        // With prefix P, a stored key "author" is added as P+"author" and a stored
                        // P+"author" is added unchanged. If a sidecar holds both,
                        // NameValueCollection.Add merges them into one entry whose indexer returns
                        // the two values joined by a comma.
                        if (name.StartsWith(prefix))
                        {
                            metadata.Add(name, desc.value);
                        }
                        else
                        {
                            metadata.Add(prefix + name, desc.value);
                        }
                    }
                }
                // True means the sidecar existed and parsed. A sidecar with no entries gives true
                // with an empty, non-null collection, from which GetObject and GetObjectMetadata
                // copy nothing.
                return true;
            }
            else
            {
                metadata = null;
                return false;
            }
        }

        /// <summary>
        /// Opens the object's file for reading and loads its sidecar metadata, if any. The returned
        /// stream belongs to the caller, who must dispose it. Metadata is null when there is no
        /// sidecar, and fi describes the object file, not the sidecar.
        /// </summary>
        public static Stream ReadLocalObject(string destDir, string key, out NameValueCollection Metadata,
            out System.IO.FileInfo fi)
        {
            // Set first because an out parameter must be assigned on every path; TryReadMetadata
            // overwrites it below.
            Metadata = null;
            // A null or empty destDir means key is used as the whole path, resolved against the
            // process's current directory when it is not rooted.
            string file = string.IsNullOrEmpty(destDir) ? key : Path.Combine(destDir, key);
            // The object is opened before the sidecar is looked for, so a missing object throws
            // here and a missing sidecar alone is not an error.
            var stream = File.Open(file, FileMode.Open, FileAccess.Read);
            fi = new System.IO.FileInfo(file);
            string dir = Path.GetDirectoryName(file);
            string nameWO = Path.GetFileName(key);
            // The sidecar sits in the object's directory and is named from the key's last segment.
            // With destDir "/data" and key "docs/report.txt", file is "/data/docs/report.txt", dir
            // is "/data/docs", nameWO is "report.txt", and the sidecar path comes from
            // ChangeExtension on "/data/docs/report.txt" with MetadataExt. DeleteObjects and
            // GetObjectMetadata repeat these steps, and they must stay in step with
            // LocalClient.PutObject.
            string metapath = ralveto.Utils.ChangeExtension(Path.Combine(dir, nameWO), MetadataExt);
            // The boolean result is discarded, because Metadata being null or not carries the same
            // information.
            TryReadMetadata(metapath, out Metadata);
            return stream;
        }

        /// <summary>
        /// Fills the metadata and fi fields of an amazon.lib.RevisionControl.ReadLocalObjectResult
        /// in place, since fields of a class instance can be passed as out arguments. readResult
        /// must not be null, or the field access throws before any file is opened.
        /// </summary>
        public static Stream ReadLocalObject(string destDir, string key, amazon.lib.RevisionControl.ReadLocalObjectResult readResult)
        {
            return ReadLocalObject(destDir, key, out readResult.metadata, out readResult.fi);
        }

        public class ReadLocalObjectResult
        {
            public NameValueCollection metadata;
            public System.IO.FileInfo fi;
        }

        /// <summary>
        /// Presents an Alibaba Cloud OSS client through the IAmazonS3 surface. It overrides
        /// presigned URLs, PutObject and the four multipart calls, translating each S3 request into
        /// an Aliyun.OSS request and copying a few result fields back. Any other call, such as
        /// GetObject or ListObjects, falls through to EmptyClient and throws
        /// NotImplementedException.
        /// </summary>
        internal class AliyunClient : EmptyClient
        {
            /// <summary>
            /// Adapts the program's CredentialsProvider to the interface OssClient expects, so the
            /// OSS client takes credentials from the same provider the rest of the program uses.
            /// </summary>
            private class CredentialsProviderWrap : Aliyun.OSS.Common.Authentication.ICredentialsProvider
            {
                private CredentialsProvider provider;

                public void SetCredentials(Aliyun.OSS.Common.Authentication.ICredentials creds)
                {
                }

                /// <summary>
                /// Called by the OSS client when it needs credentials. Each call asks the wrapped
                /// provider again and copies its key id, secret and session token into a new
                /// DefaultCredentials, so credentials the provider renews are used on the next
                /// request.
                /// </summary>
                public Aliyun.OSS.Common.Authentication.ICredentials GetCredentials()
                {
                    Credentials cred = provider.GetCredentials();
                    return new Aliyun.OSS.Common.Authentication.DefaultCredentials(cred.AccessKeyId,
                            cred.SecretAccessKey,
                            cred.SessionToken);
                }

                public CredentialsProviderWrap(CredentialsProvider provider)
                {
                    this.provider = provider;
                }
            }

            /// <summary>
            /// Created once in the constructor and used by every override; each override builds its
            /// own Aliyun request from the S3 request.
            /// </summary>
            private Aliyun.OSS.OssClient client;

            /// <summary>
            /// Translates ClientConfig into an Aliyun ClientConfiguration. config.ServiceURL must
            /// be an absolute URI string, or the Uri constructor throws.
            /// </summary>
            public AliyunClient(CredentialsProvider credentials, ClientConfig config)
            {
                var aliyun_cfg = new Aliyun.OSS.Common.ClientConfiguration();
                // Without a Timeout the OSS client keeps its own default connection timeout. The
                // TimeSpan is cut to whole milliseconds, so 30.5 s becomes 30500 and 1.2345 s
                // becomes 1234.
                if (config.Timeout.HasValue)
                {
                    aliyun_cfg.ConnectionTimeout = (int)config.Timeout.Value.TotalMilliseconds;
                }
                // Only a non-zero offset sets a custom clock, so an unset offset leaves the OSS
                // client on the local clock.
                if(config.ClockOffset != TimeSpan.Zero)
                {
                    var start = new DateTime(1970, 1, 1);
                    var now = DateTime.UtcNow.Subtract(start);
                    // Seconds since the Unix epoch by the local UTC clock, plus the offset, with
                    // each part cut to whole seconds. If the clock reads 1,700,000,000.8 s and
                    // ClockOffset is -90.5 s, the result is 1,700,000,000 + (-90) = 1,699,999,910.
                    // The figure is computed once, when the client is built.
                    var customNow = (long)now.TotalSeconds + (long)config.ClockOffset.TotalSeconds;
                    aliyun_cfg.SetCustomEpochTicks(customNow);
                }
                // The retry count is passed through unchanged.
                aliyun_cfg.MaxErrorRetry = config.MaxErrorRetry;
                this.client = new Aliyun.OSS.OssClient(new Uri(config.ServiceURL), new CredentialsProviderWrap(credentials), aliyun_cfg);
            }

            /// <summary>
            /// Only BucketName, Key and Expires reach the OSS client, so other fields of the S3
            /// request, such as its verb, do not affect the signed URL. OriginalString is returned,
            /// the text the Uri was built from, rather than the unescaped form that ToString gives.
            /// </summary>
            public override string GetPreSignedURL(GetPreSignedUrlRequest request)
            {
                var path = this.client.GeneratePresignedUri(request.BucketName,
                                                request.Key,
                                                request.Expires);
                return path.OriginalString;
            }

            /// <summary>
            /// Stream wrapper through which the Aliyun uploads read their bodies. Each Read first
            /// checks the shared cancel flag, then reads from the wrapped stream and reports bytes
            /// so far to the request's upload progress callback, with the IAmazonS3 client as
            /// sender. BeginRead and EndRead are built on Read, so asynchronous readers get the
            /// same checks.
            /// </summary>
            internal class ProgressStream : WrapperStream
            {
                /// <summary>
                /// Running byte count since the last restart, guarded by lock(this).
                /// </summary>
                private long current;
                /// <summary>
                /// The wrapped stream's Length, captured once in the constructor, so the wrapped
                /// stream must support Length.
                /// </summary>
                private long len;
                private IAmazonS3 client;
                /// <summary>
                /// When this is null, reads pass through with no progress reporting.
                /// </summary>
                private Amazon.Runtime.Internal.IAmazonWebServiceRequest request;

                internal ProgressStream(Stream stream, IAmazonS3 client, Amazon.Runtime.Internal.IAmazonWebServiceRequest request) : base(stream)
                {
                    this.len = stream.Length;
                    this.client = client;
                    this.request = request;
                }

                public override int Read(byte[] buffer, int offset, int count)
                {
                    // Checked before every read, so setting the flag stops an upload at the next
                    // buffer the OSS client pulls. The UserCancelException leaves through the OSS
                    // call and, in PutObject, through its logging catch.
                    if (BelbevikProgressArgs.Canceled)
                        throw new UserCancelException();

                    int ret = base.BaseStream.Read(buffer, offset, count);
                    if (this.request != null)
                    {
                        long cur = 0;
                        // The lock keeps the update and the snapshot in cur consistent when reads
                        // come from more than one thread. cur is what gets reported, outside the
                        // lock.
                        lock (this)
                        {
                            current += ret;
                            // Going past the stream's length is taken to mean the body is being
                            // read again from the start, so counting restarts with this read
                            // instead of reporting more than the total. With len 100, a full pass
                            // leaves current at 100. A second pass that reads 40 bytes makes 140,
                            // which is over 100, so current becomes 40.
                            if (current > len)
                            {
                                current = ret;
                            }
                            cur = current;
                        }
                        // Reports this read's byte count, the running total and the stream length.
                        // A zero-byte read at the end of the stream still makes one callback, with
                        // the total unchanged.
                        this.request.StreamUploadProgressCallback(client, new Amazon.Runtime.StreamTransferProgressArgs(ret, cur, len));
                    }
                    return ret;
                }

                /// <summary>
                /// Performs the read synchronously on the calling thread and returns an
                /// IAsyncResult that is already complete, with its wait handle already signalled,
                /// so waiting on it never blocks. The callback, if given, runs on this thread
                /// before BeginRead returns.
                /// </summary>
                public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
                {
                    var result = new AsyncResult
                    {
                        AsyncState = state,
                        CompletedSynchronously = true,
                        IsCompleted = true,
                        AsyncWaitHandle = new ManualResetEvent(true)
                    };

                    // Any exception from Read, UserCancelException included, is stored in Return
                    // instead of thrown, so it reaches the caller from EndRead as the async
                    // pattern expects.
                    try
                    {
                        int length = this.Read(buffer, offset, count);
                        result.Return = length;
                    }
                    catch (Exception e)
                    {
                        result.Return = e;
                    }


                    if (callback != null)
                    {
                        callback(result);
                    }

                    return result;
                }

                /// <summary>
                /// Pairs only with this class's BeginRead, and either rethrows the stored exception
                /// or unboxes the stored byte count.
                /// </summary>
                public override int EndRead(IAsyncResult asyncResult)
                {
                    AsyncResult result = asyncResult as AsyncResult;

                    // Results from any other stream's BeginRead are rejected, because only this
                    // class's AsyncResult carries Return.
                    if (result == null)
                    {
                        throw new ArgumentException("Parameter asyncResult was not of type Amazon.Runtime.Internal.Util.AsyncResult",
                                                    "asyncResult");
                    }

                    if (result.Return is Exception)
                    {
                        throw (Exception)result.Return;
                    }

                    // When no exception was stored, Return holds the boxed int from Read, which
                    // Convert turns back into an int.
                    return Convert.ToInt32(result.Return, CultureInfo.InvariantCulture);
                }

                /// <summary>
                /// Minimal IAsyncResult that carries the outcome of a synchronous read: Return
                /// holds either the byte count or the exception.
                /// </summary>
                private class AsyncResult : IAsyncResult
                {
                    public object AsyncState { get; internal set; }

                    public WaitHandle AsyncWaitHandle { get; internal set; }

                    public bool CompletedSynchronously { get; internal set; }

                    public bool IsCompleted { get; internal set; }

                    internal Object Return { get; set; }
                }
            }

            /// <summary>
            /// Uploads one object to OSS. A FilePath takes precedence over InputStream: the file is
            /// opened for shared reading and wrapped in ProgressStream so progress and cancel
            /// apply. A caller-supplied InputStream is sent as it is, without progress or cancel
            /// checks. Only bucket, key and body reach the OSS client; request metadata and headers
            /// are not passed. In the file and string-body cases the request's InputStream property
            /// is replaced.
            /// </summary>
            public override Amazon.S3.Model.PutObjectResponse PutObject(Amazon.S3.Model.PutObjectRequest request)
            {
                bool closeStream = false;
                if (!string.IsNullOrEmpty(request.FilePath))
                {
                    var stream = new FileStream(request.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                    // The wrapper gets this client and the request, so progress callbacks name
                    // this IAmazonS3 as sender and go to the request's own callback.
                    request.InputStream = new ProgressStream(stream, this, request);
                    closeStream = true;
                }
                // With neither a file nor a stream, the string body is sent, as the S3 service does.
                else if (request.InputStream == null)
                {
                    request.InputStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(request.ContentBody ?? ""));
                }
                try
                {
                    string bucketName = request.BucketName;
                    string key = request.Key;
                    this.client.PutObject(bucketName, key, request.InputStream);
                }
                catch (Aliyun.OSS.Common.OssException osse)
                {
                    // OssException carries the service error code, request id and host id, which
                    // are logged before the bare throw rethrows the same exception, so the caller
                    // still sees the OSS exception type.
                    Log.Write("AliyunClient.PutObject: Failed with error code: {0}; Error info: {1}. " +
                        "\nRequestID:{2}\tHostID:{3}", osse.ErrorCode, osse.Message, osse.RequestId, osse.HostId);
                    throw;
                }
                catch(Exception e)
                {
                    // Other failures, including UserCancelException from ProgressStream and I/O
                    // errors, are logged by message only and rethrown.
                    Log.Write("AliyunClient.PutObject: Failed with error info: {0}", e.Message);
                    throw;
                }
                finally
                {
                    // Only a file opened by this method is closed, on success and on failure. A
                    // caller's stream, and the MemoryStream built from ContentBody, are not closed
                    // here.
                    if(closeStream)
                    {
                        request.InputStream.Close();
                    }
                }
                // The response is empty, because no ETag is copied back from the OSS result.
                return new Amazon.S3.Model.PutObjectResponse();
            }

            /// <summary>
            /// Starts an OSS multipart upload for the bucket and key. The UploadId copied into the
            /// response must be passed to UploadPart, CompleteMultipartUpload and
            /// AbortMultipartUpload. Other request fields, such as metadata or content type, are
            /// not forwarded.
            /// </summary>
            public override InitiateMultipartUploadResponse InitiateMultipartUpload(InitiateMultipartUploadRequest s3request)
            {
                var request = new Aliyun.OSS.InitiateMultipartUploadRequest(s3request.BucketName, s3request.Key);
                var response = this.client.InitiateMultipartUpload(request);

                return new InitiateMultipartUploadResponse()
                {
                    BucketName = response.BucketName,
                    Key = response.Key,
                    UploadId = response.UploadId
                };
            }

            /// <summary>
            /// Finishes a multipart upload by sending every part's number and ETag. The caller's
            /// PartETags list is sorted in place, so after the call it is in ascending part-number
            /// order, the same order that is sent to OSS. A list collected as 3, 1, 2 is sent as 1,
            /// 2, 3.
            /// </summary>
            public override CompleteMultipartUploadResponse CompleteMultipartUpload(CompleteMultipartUploadRequest s3request)
            {
                var request = new Aliyun.OSS.CompleteMultipartUploadRequest(s3request.BucketName, s3request.Key, s3request.UploadId);
                s3request.PartETags.Sort(PartETagsCompare);
                foreach(var etag in s3request.PartETags)
                {
                    // Each S3 PartETag becomes an Aliyun PartETag with the same number and ETag.
                    request.PartETags.Add(new Aliyun.OSS.PartETag(etag.PartNumber, etag.ETag));
                }
                var response = this.client.CompleteMultipartUpload(request);
                return new CompleteMultipartUploadResponse()
                {
                    BucketName = response.BucketName,
                    Key = response.Key,
                    ETag = response.ETag,
                    Location = response.Location
                };
            }

            /// <summary>
            /// Comparison for List.Sort. Null entries sort before any part, and parts are ordered
            /// by PartNumber, ascending. S3 part numbers run from 1 to 10,000, so the subtraction
            /// stays far from overflow. A part 5 compared with a part 2 gives 3, which places part
            /// 5 after part 2.
            /// </summary>
            private int PartETagsCompare(PartETag x, PartETag y)
            {
                if (x == null)
                {
                    if (y == null)
                    {
                        return 0;
                    }
                    else
                    {
                        return -1;
                    }
                }
                else
                {
                    if (y == null)
                    {
                        return x == null ? 0:1;
                    }
                    return x.PartNumber - y.PartNumber;
                }
            }

            /// <summary>
            /// Cancels the OSS multipart upload named by bucket, key and UploadId. The response
            /// carries no fields.
            /// </summary>
            public override AbortMultipartUploadResponse AbortMultipartUpload(AbortMultipartUploadRequest s3request)
            {
                var request = new Aliyun.OSS.AbortMultipartUploadRequest(s3request.BucketName, s3request.Key, s3request.UploadId);
                this.client.AbortMultipartUpload(request);
                return new AbortMultipartUploadResponse();
            }

            /// <summary>
            /// Uploads one part. If the S3 request carries an InputStream, that stream is passed
            /// through with the caller's PartSize and MD5Digest and no progress wrapping. Otherwise
            /// the part is read from FilePath starting at FilePosition; its size is clamped and its
            /// MD5 computed here, and the file is opened and closed within this call.
            /// </summary>
            public override UploadPartResponse UploadPart(UploadPartRequest s3request)
            {
                var request = new Aliyun.OSS.UploadPartRequest(s3request.BucketName, s3request.Key, s3request.UploadId)
                {
                    PartNumber = s3request.PartNumber,
                    PartSize = s3request.PartSize,
                    InputStream = s3request.InputStream,
                    Md5Digest = s3request.MD5Digest
                };
                Aliyun.OSS.UploadPartResult response;
                // The file branch needs FilePath to name an existing file; FileInfo.Length throws
                // otherwise.
                if(request.InputStream == null)
                {
                    var fileInfo = new System.IO.FileInfo(s3request.FilePath);
                    var fileSize = fileInfo.Length;
                    using (var fileStream = new FileStream(s3request.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // Moves to the part's first byte before the MD5 computation and the upload
                        // read from the stream.
                        fileStream.Seek(s3request.FilePosition, SeekOrigin.Begin);
                        // Clamps the part to the bytes left in the file, so the last part can be
                        // shorter. For a 25 MB file with FilePosition at 20 MB and PartSize 10 MB,
                        // 5 MB remain and PartSize becomes 5 MB. With FilePosition at 10 MB it
                        // stays 10 MB.
                        request.PartSize = s3request.PartSize < (fileSize - s3request.FilePosition) ? s3request.PartSize : (fileSize - s3request.FilePosition);

                        // The MD5 is computed over PartSize bytes of the stream and replaces any
                        // MD5Digest from the S3 request.
                        request.Md5Digest = Aliyun.OSS.Util.OssUtils.ComputeContentMd5(fileStream, request.PartSize.Value);
                        // In the file branch, progress goes to the S3 request's callback, with
                        // this client as sender.
                        request.InputStream = new ProgressStream(fileStream, this, s3request);
                        // The upload has to finish inside the using block, because disposing
                        // fileStream at its end also takes away the ProgressStream's source.
                        response = this.client.UploadPart(request);
                    }
                }
                else
                {
                    response = this.client.UploadPart(request);
                }
                // Only PartNumber and ETag come back; these are the values CompleteMultipartUpload
                // expects in PartETags.
                return new UploadPartResponse()
                {
                    PartNumber = response.PartNumber,
                    ETag = response.ETag
                };
            }
        }

        internal abstract partial class EmptyClient : Amazon.S3.IAmazonS3
        {
            /// <summary>
            /// Releases nothing. It only calls GC.SuppressFinalize, so the finalizer does not run
            /// for an object that was already disposed.
            /// </summary>
            public void Dispose()
            {
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Runs only for instances that were never disposed, and does nothing beyond calling
            /// Dispose.
            /// </summary>
            ~EmptyClient()
            {
                Dispose();
            }

            /// <summary>
            /// Overridden by AliyunClient and LocalClient; a subclass that does not override it
            /// throws here.
            /// </summary>
            public virtual string GetPreSignedURL(Amazon.S3.Model.GetPreSignedUrlRequest request)
            {
                throw new NotImplementedException();
            }

            /// <summary>
            /// Not virtual, so it throws on every client, AliyunClient included, even though that
            /// class overrides the request overload below. Callers must build an
            /// AbortMultipartUploadRequest.
            /// </summary>
            public AbortMultipartUploadResponse AbortMultipartUpload(string bucketName, string key, string uploadId)
            {
                throw new NotImplementedException();
            }

            /// <summary>
            /// Overridden by AliyunClient only; on LocalClient it throws.
            /// </summary>
            public virtual AbortMultipartUploadResponse AbortMultipartUpload(AbortMultipartUploadRequest request)
            {
                throw new NotImplementedException();
            }

            /// <summary>
            /// The Begin and End forms are not virtual and throw on every subclass; use the
            /// synchronous request overload instead.
            /// </summary>
            public IAsyncResult BeginAbortMultipartUpload(AbortMultipartUploadRequest request, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public AbortMultipartUploadResponse EndAbortMultipartUpload(IAsyncResult asyncResult)
            {
                throw new NotImplementedException();
            }

            /// <summary>
            /// Overridden by AliyunClient only. LocalClient overrides none of the multipart calls,
            /// so it throws here.
            /// </summary>
            public virtual CompleteMultipartUploadResponse CompleteMultipartUpload(CompleteMultipartUploadRequest request)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginCompleteMultipartUpload(CompleteMultipartUploadRequest request, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public CompleteMultipartUploadResponse EndCompleteMultipartUpload(IAsyncResult asyncResult)
            {
                throw new NotImplementedException();
            }

            /// <summary>
            /// Overloads that take bucket and key strings are not virtual and throw on every
            /// subclass.
            /// </summary>
            public CopyObjectResponse CopyObject(string sourceBucket, string sourceKey, string destinationBucket, string destinationKey)
            {
                throw new NotImplementedException();
            }

            public CopyObjectResponse CopyObject(string sourceBucket, string sourceKey, string sourceVersionId, string destinationBucket, string destinationKey)
            {
                throw new NotImplementedException();
            }

            /// <summary>
            /// Neither subclass overrides copying, so every copy call throws.
            /// </summary>
            public CopyObjectResponse CopyObject(CopyObjectRequest request)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginCopyObject(CopyObjectRequest request, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public CopyObjectResponse EndCopyObject(IAsyncResult asyncResult)
            {
                throw new NotImplementedException();
            }

            public CopyPartResponse CopyPart(string sourceBucket, string sourceKey, string destinationBucket, string destinationKey, string uploadId)
            {
                throw new NotImplementedException();
            }

            public CopyPartResponse CopyPart(string sourceBucket, string sourceKey, string sourceVersionId, string destinationBucket, string destinationKey, string uploadId)
            {
                throw new NotImplementedException();
            }

            public CopyPartResponse CopyPart(CopyPartRequest request)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginCopyPart(CopyPartRequest request, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public CopyPartResponse EndCopyPart(IAsyncResult asyncResult)
            {
                throw new NotImplementedException();
            }

            /// <summary>
            /// From here through the CORS and lifecycle members, every bucket-level operation
            /// throws on both subclasses.
            /// </summary>
            public DeleteBucketResponse DeleteBucket(string bucketName)
            {
                throw new NotImplementedException();
            }

            public DeleteBucketResponse DeleteBucket(DeleteBucketRequest request)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginDeleteBucket(DeleteBucketRequest request, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public DeleteBucketResponse EndDeleteBucket(IAsyncResult asyncResult)
            {
                throw new NotImplementedException();
            }

            public DeleteBucketPolicyResponse DeleteBucketPolicy(string bucketName)
            {
                throw new NotImplementedException();
            }

            public DeleteBucketPolicyResponse DeleteBucketPolicy(DeleteBucketPolicyRequest request)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginDeleteBucketPolicy(DeleteBucketPolicyRequest request, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public DeleteBucketPolicyResponse EndDeleteBucketPolicy(IAsyncResult asyncResult)
            {
                throw new NotImplementedException();
            }

            public DeleteBucketReplicationResponse DeleteBucketReplication(DeleteBucketReplicationRequest request)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginDeleteBucketReplication(DeleteBucketReplicationRequest request, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public DeleteBucketReplicationResponse EndDeleteBucketReplication(IAsyncResult asyncResult)
            {
                throw new NotImplementedException();
            }

            public DeleteBucketTaggingResponse DeleteBucketTagging(string bucketName)
            {
                throw new NotImplementedException();
            }

            public DeleteBucketTaggingResponse DeleteBucketTagging(DeleteBucketTaggingRequest request)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginDeleteBucketTagging(DeleteBucketTaggingRequest request, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public DeleteBucketTaggingResponse EndDeleteBucketTagging(IAsyncResult asyncResult)
            {
                throw new NotImplementedException();
            }

            public DeleteBucketWebsiteResponse DeleteBucketWebsite(string bucketName)
            {
                throw new NotImplementedException();
            }

            public DeleteBucketWebsiteResponse DeleteBucketWebsite(DeleteBucketWebsiteRequest request)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginDeleteBucketWebsite(DeleteBucketWebsiteRequest request, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public DeleteBucketWebsiteResponse EndDeleteBucketWebsite(IAsyncResult asyncResult)
            {
                throw new NotImplementedException();
            }

            public DeleteCORSConfigurationResponse DeleteCORSConfiguration(string bucketName)
            {
                throw new NotImplementedException();
            }

            public DeleteCORSConfigurationResponse DeleteCORSConfiguration(DeleteCORSConfigurationRequest request)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginDeleteCORSConfiguration(DeleteCORSConfigurationRequest request, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public DeleteCORSConfigurationResponse EndDeleteCORSConfiguration(IAsyncResult asyncResult)
            {
                throw new NotImplementedException();
            }

            public DeleteLifecycleConfigurationResponse DeleteLifecycleConfiguration(string bucketName)
            {
                throw new NotImplementedException();
            }

            public DeleteLifecycleConfigurationResponse DeleteLifecycleConfiguration(DeleteLifecycleConfigurationRequest request)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginDeleteLifecycleConfiguration(DeleteLifecycleConfigurationRequest request, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public DeleteLifecycleConfigurationResponse EndDeleteLifecycleConfiguration(IAsyncResult asyncResult)
            {
                throw new NotImplementedException();
            }

            /// <summary>
            /// Throws even on LocalClient, which overrides only the DeleteObjectRequest form below.
            /// </summary>
            public DeleteObjectResponse DeleteObject(string bucketName, string key)
            {
                throw new NotImplementedException();
            }

            public DeleteObjectResponse DeleteObject(string bucketName, string key, string versionId)
            {
                throw new NotImplementedException();
            }

            /// <summary>
            /// Overridden by LocalClient only; AliyunClient throws.
            /// </summary>
            public virtual DeleteObjectResponse DeleteObject(DeleteObjectRequest request)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginDeleteObject(DeleteObjectRequest request, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public DeleteObjectResponse EndDeleteObject(IAsyncResult asyncResult)
            {
                throw new NotImplementedException();
            }

            /// <summary>
            /// Overridden by LocalClient only; AliyunClient throws.
            /// </summary>
            public virtual DeleteObjectsResponse DeleteObjects(DeleteObjectsRequest request)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginDeleteObjects(DeleteObjectsRequest request, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public DeleteObjectsResponse EndDeleteObjects(IAsyncResult asyncResult)
            {
                throw new NotImplementedException();
            }

            public GetACLResponse GetACL(string bucketName)
            {
                throw new NotImplementedException();
            }

            public GetACLResponse GetACL(GetACLRequest request)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginGetACL(GetACLRequest request, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public GetACLResponse EndGetACL(IAsyncResult asyncResult)
            {
                throw new NotImplementedException();
            }

            public GetBucketLocationResponse GetBucketLocation(string bucketName)
            {
                throw new NotImplementedException();
            }

            public GetBucketLocationResponse GetBucketLocation(GetBucketLocationRequest request)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginGetBucketLocation(GetBucketLocationRequest request, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public GetBucketLocationResponse EndGetBucketLocation(IAsyncResult asyncResult)
            {
                throw new NotImplementedException();
            }

            public GetBucketLoggingResponse GetBucketLogging(string bucketName)
            {
                throw new NotImplementedException();
            }

            public GetBucketLoggingResponse GetBucketLogging(GetBucketLoggingRequest request)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginGetBucketLogging(GetBucketLoggingRequest request, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public GetBucketLoggingResponse EndGetBucketLogging(IAsyncResult asyncResult)
            {
                throw new NotImplementedException();
            }

            public GetBucketNotificationResponse GetBucketNotification(string bucketName)
            {
                throw new NotImplementedException();
            }

            public GetBucketNotificationResponse GetBucketNotification(GetBucketNotificationRequest request)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginGetBucketNotification(GetBucketNotificationRequest request, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public GetBucketNotificationResponse EndGetBucketNotification(IAsyncResult asyncResult)
            {
                throw new NotImplementedException();
            }

            public GetBucketPolicyResponse GetBucketPolicy(string bucketName)
            {
                throw new NotImplementedException();
            }

            public GetBucketPolicyResponse GetBucketPolicy(GetBucketPolicyRequest request)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginGetBucketPolicy(GetBucketPolicyRequest request, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public GetBucketPolicyResponse EndGetBucketPolicy(IAsyncResult asyncResult)
            {
                throw new NotImplementedException();
            }

            public GetBucketReplicationResponse GetBucketReplication(GetBucketReplicationRequest request)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginGetBucketReplication(GetBucketReplicationRequest request, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public GetBucketReplicationResponse EndGetBucketReplication(IAsyncResult asyncResult)
            {
                throw new NotImplementedException();
            }

            public GetBucketRequestPaymentResponse GetBucketRequestPayment(string bucketName)
            {
                throw new NotImplementedException();
            }

            public GetBucketRequestPaymentResponse GetBucketRequestPayment(GetBucketRequestPaymentRequest request)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginGetBucketRequestPayment(GetBucketRequestPaymentRequest request, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public GetBucketRequestPaymentResponse EndGetBucketRequestPayment(IAsyncResult asyncResult)
            {
                throw new NotImplementedException();
            }

            public GetBucketTaggingResponse GetBucketTagging(GetBucketTaggingRequest request)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginGetBucketTagging(GetBucketTaggingRequest request, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public GetBucketTaggingResponse EndGetBucketTagging(IAsyncResult asyncResult)
            {
                throw new NotImplementedException();
            }

            public GetBucketVersioningResponse GetBucketVersioning(string bucketName)
            {
                throw new NotImplementedException();
            }

            public GetBucketVersioningResponse GetBucketVersioning(GetBucketVersioningRequest request)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginGetBucketVersioning(GetBucketVersioningRequest request, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public GetBucketVersioningResponse EndGetBucketVersioning(IAsyncResult asyncResult)
            {
                throw new NotImplementedException();
            }

            public GetBucketWebsiteResponse GetBucketWebsite(string bucketName)
            {
                throw new NotImplementedException();
            }

            public GetBucketWebsiteResponse GetBucketWebsite(GetBucketWebsiteRequest request)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginGetBucketWebsite(GetBucketWebsiteRequest request, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public GetBucketWebsiteResponse EndGetBucketWebsite(IAsyncResult asyncResult)
            {
                throw new NotImplementedException();
            }

            public GetCORSConfigurationResponse GetCORSConfiguration(string bucketName)
            {
                throw new NotImplementedException();
            }

            public GetCORSConfigurationResponse GetCORSConfiguration(GetCORSConfigurationRequest request)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginGetCORSConfiguration(GetCORSConfigurationRequest request, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public GetCORSConfigurationResponse EndGetCORSConfiguration(IAsyncResult asyncResult)
            {
                throw new NotImplementedException();
            }

            public GetLifecycleConfigurationResponse GetLifecycleConfiguration(string bucketName)
            {
                throw new NotImplementedException();
            }

            public GetLifecycleConfigurationResponse GetLifecycleConfiguration(GetLifecycleConfigurationRequest request)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginGetLifecycleConfiguration(GetLifecycleConfigurationRequest request, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public GetLifecycleConfigurationResponse EndGetLifecycleConfiguration(IAsyncResult asyncResult)
            {
                throw new NotImplementedException();
            }

            /// <summary>
            /// Throws on both clients, like the other string overloads; LocalClient handles the
            /// GetObjectRequest form below.
            /// </summary>
            public GetObjectResponse GetObject(string bucketName, string key)
            {
                throw new NotImplementedException();
            }

            public GetObjectResponse GetObject(string bucketName, string key, string versionId)
            {
                throw new NotImplementedException();
            }

            /// <summary>
            /// Overridden by LocalClient only; AliyunClient has no download path and throws.
            /// </summary>
            public virtual GetObjectResponse GetObject(GetObjectRequest request)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginGetObject(GetObjectRequest request, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public GetObjectResponse EndGetObject(IAsyncResult asyncResult)
            {
                throw new NotImplementedException();
            }

            public GetObjectMetadataResponse GetObjectMetadata(string bucketName, string key)
            {
                throw new NotImplementedException();
            }

            public GetObjectMetadataResponse GetObjectMetadata(string bucketName, string key, string versionId)
            {
                throw new NotImplementedException();
            }

            /// <summary>
            /// Overridden by LocalClient only.
            /// </summary>
            public virtual GetObjectMetadataResponse GetObjectMetadata(GetObjectMetadataRequest request)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginGetObjectMetadata(GetObjectMetadataRequest request, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public GetObjectMetadataResponse EndGetObjectMetadata(IAsyncResult asyncResult)
            {
                throw new NotImplementedException();
            }

            public GetObjectTorrentResponse GetObjectTorrent(string bucketName, string key)
            {
                throw new NotImplementedException();
            }

            public GetObjectTorrentResponse GetObjectTorrent(GetObjectTorrentRequest request)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginGetObjectTorrent(GetObjectTorrentRequest request, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public GetObjectTorrentResponse EndGetObjectTorrent(IAsyncResult asyncResult)
            {
                throw new NotImplementedException();
            }

            /// <summary>
            /// Throws even on AliyunClient; use the request overload below.
            /// </summary>
            public InitiateMultipartUploadResponse InitiateMultipartUpload(string bucketName, string key)
            {
                throw new NotImplementedException();
            }

            /// <summary>
            /// Overridden by AliyunClient only.
            /// </summary>
            public virtual InitiateMultipartUploadResponse InitiateMultipartUpload(InitiateMultipartUploadRequest request)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginInitiateMultipartUpload(InitiateMultipartUploadRequest request, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public InitiateMultipartUploadResponse EndInitiateMultipartUpload(IAsyncResult asyncResult)
            {
                throw new NotImplementedException();
            }

            public ListBucketsResponse ListBuckets()
            {
                throw new NotImplementedException();
            }

            public ListBucketsResponse ListBuckets(ListBucketsRequest request)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginListBuckets(ListBucketsRequest request, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public ListBucketsResponse EndListBuckets(IAsyncResult asyncResult)
            {
                throw new NotImplementedException();
            }

            public ListMultipartUploadsResponse ListMultipartUploads(string bucketName)
            {
                throw new NotImplementedException();
            }

            public ListMultipartUploadsResponse ListMultipartUploads(string bucketName, string prefix)
            {
                throw new NotImplementedException();
            }

            public ListMultipartUploadsResponse ListMultipartUploads(ListMultipartUploadsRequest request)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginListMultipartUploads(ListMultipartUploadsRequest request, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public ListMultipartUploadsResponse EndListMultipartUploads(IAsyncResult asyncResult)
            {
                throw new NotImplementedException();
            }

            /// <summary>
            /// Throws on both clients; LocalClient handles the ListObjectsRequest form.
            /// </summary>
            public ListObjectsResponse ListObjects(string bucketName)
            {
                throw new NotImplementedException();
            }

            public ListObjectsResponse ListObjects(string bucketName, string prefix)
            {
                throw new NotImplementedException();
            }

            /// <summary>
            /// Overridden by LocalClient, which builds it from BeginListObjects and EndListObjects.
            /// </summary>
            public virtual ListObjectsResponse ListObjects(ListObjectsRequest request)
            {
                throw new NotImplementedException();
            }

            /// <summary>
            /// Virtual so that LocalClient can run its directory scan asynchronously.
            /// EndListObjects has to be overridden together with it, because it receives this
            /// method's IAsyncResult.
            /// </summary>
            public virtual IAsyncResult BeginListObjects(ListObjectsRequest request, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public virtual ListObjectsResponse EndListObjects(IAsyncResult asyncResult)
            {
                throw new NotImplementedException();
            }

            public ListPartsResponse ListParts(string bucketName, string key, string uploadId)
            {
                throw new NotImplementedException();
            }

            public ListPartsResponse ListParts(ListPartsRequest request)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginListParts(ListPartsRequest request, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public ListPartsResponse EndListParts(IAsyncResult asyncResult)
            {
                throw new NotImplementedException();
            }

            public ListVersionsResponse ListVersions(string bucketName)
            {
                throw new NotImplementedException();
            }

            public ListVersionsResponse ListVersions(string bucketName, string prefix)
            {
                throw new NotImplementedException();
            }

            public ListVersionsResponse ListVersions(ListVersionsRequest request)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginListVersions(ListVersionsRequest request, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public ListVersionsResponse EndListVersions(IAsyncResult asyncResult)
            {
                throw new NotImplementedException();
            }

            public PutACLResponse PutACL(PutACLRequest request)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginPutACL(PutACLRequest request, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public PutACLResponse EndPutACL(IAsyncResult asyncResult)
            {
                throw new NotImplementedException();
            }

            public PutBucketResponse PutBucket(string bucketName)
            {
                throw new NotImplementedException();
            }

            public PutBucketResponse PutBucket(PutBucketRequest request)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginPutBucket(PutBucketRequest request, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public PutBucketResponse EndPutBucket(IAsyncResult asyncResult)
            {
                throw new NotImplementedException();
            }

            public PutBucketLoggingResponse PutBucketLogging(PutBucketLoggingRequest request)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginPutBucketLogging(PutBucketLoggingRequest request, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public PutBucketLoggingResponse EndPutBucketLogging(IAsyncResult asyncResult)
            {
                throw new NotImplementedException();
            }

            public PutBucketNotificationResponse PutBucketNotification(PutBucketNotificationRequest request)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginPutBucketNotification(PutBucketNotificationRequest request, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public PutBucketNotificationResponse EndPutBucketNotification(IAsyncResult asyncResult)
            {
                throw new NotImplementedException();
            }

            public PutBucketPolicyResponse PutBucketPolicy(string bucketName, string policy)
            {
                throw new NotImplementedException();
            }

            public PutBucketPolicyResponse PutBucketPolicy(string bucketName, string policy, string contentMD5)
            {
                throw new NotImplementedException();
            }

            public PutBucketPolicyResponse PutBucketPolicy(PutBucketPolicyRequest request)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginPutBucketPolicy(PutBucketPolicyRequest request, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public PutBucketPolicyResponse EndPutBucketPolicy(IAsyncResult asyncResult)
            {
                throw new NotImplementedException();
            }

            public PutBucketReplicationResponse PutBucketReplication(PutBucketReplicationRequest request)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginPutBucketReplication(PutBucketReplicationRequest request, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public PutBucketReplicationResponse EndPutBucketReplication(IAsyncResult asyncResult)
            {
                throw new NotImplementedException();
            }

            public PutBucketRequestPaymentResponse PutBucketRequestPayment(string bucketName, RequestPaymentConfiguration requestPaymentConfiguration)
            {
                throw new NotImplementedException();
            }

            public PutBucketRequestPaymentResponse PutBucketRequestPayment(PutBucketRequestPaymentRequest request)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginPutBucketRequestPayment(PutBucketRequestPaymentRequest request, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public PutBucketRequestPaymentResponse EndPutBucketRequestPayment(IAsyncResult asyncResult)
            {
                throw new NotImplementedException();
            }

            public PutBucketTaggingResponse PutBucketTagging(string bucketName, List<Tag> tagSet)
            {
                throw new NotImplementedException();
            }

            public PutBucketTaggingResponse PutBucketTagging(PutBucketTaggingRequest request)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginPutBucketTagging(PutBucketTaggingRequest request, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public PutBucketTaggingResponse EndPutBucketTagging(IAsyncResult asyncResult)
            {
                throw new NotImplementedException();
            }

            public PutBucketVersioningResponse PutBucketVersioning(PutBucketVersioningRequest request)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginPutBucketVersioning(PutBucketVersioningRequest request, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public PutBucketVersioningResponse EndPutBucketVersioning(IAsyncResult asyncResult)
            {
                throw new NotImplementedException();
            }

            public PutBucketWebsiteResponse PutBucketWebsite(string bucketName, WebsiteConfiguration websiteConfiguration)
            {
                throw new NotImplementedException();
            }

            public PutBucketWebsiteResponse PutBucketWebsite(PutBucketWebsiteRequest request)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginPutBucketWebsite(PutBucketWebsiteRequest request, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public PutBucketWebsiteResponse EndPutBucketWebsite(IAsyncResult asyncResult)
            {
                throw new NotImplementedException();
            }

            public PutCORSConfigurationResponse PutCORSConfiguration(string bucketName, CORSConfiguration configuration)
            {
                throw new NotImplementedException();
            }

            public PutCORSConfigurationResponse PutCORSConfiguration(PutCORSConfigurationRequest request)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginPutCORSConfiguration(PutCORSConfigurationRequest request, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public PutCORSConfigurationResponse EndPutCORSConfiguration(IAsyncResult asyncResult)
            {
                throw new NotImplementedException();
            }

            public PutLifecycleConfigurationResponse PutLifecycleConfiguration(string bucketName, LifecycleConfiguration configuration)
            {
                throw new NotImplementedException();
            }

            public PutLifecycleConfigurationResponse PutLifecycleConfiguration(PutLifecycleConfigurationRequest request)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginPutLifecycleConfiguration(PutLifecycleConfigurationRequest request, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public PutLifecycleConfigurationResponse EndPutLifecycleConfiguration(IAsyncResult asyncResult)
            {
                throw new NotImplementedException();
            }

            /// <summary>
            /// Overridden by both clients; BeginPutObject below is not.
            /// </summary>
            public virtual PutObjectResponse PutObject(PutObjectRequest request)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginPutObject(PutObjectRequest request, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public PutObjectResponse EndPutObject(IAsyncResult asyncResult)
            {
                throw new NotImplementedException();
            }

            public RestoreObjectResponse RestoreObject(string bucketName, string key)
            {
                throw new NotImplementedException();
            }

            public RestoreObjectResponse RestoreObject(string bucketName, string key, int days)
            {
                throw new NotImplementedException();
            }

            public RestoreObjectResponse RestoreObject(string bucketName, string key, string versionId)
            {
                throw new NotImplementedException();
            }

            public RestoreObjectResponse RestoreObject(string bucketName, string key, string versionId, int days)
            {
                throw new NotImplementedException();
            }

            public RestoreObjectResponse RestoreObject(RestoreObjectRequest request)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginRestoreObject(RestoreObjectRequest request, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public RestoreObjectResponse EndRestoreObject(IAsyncResult asyncResult)
            {
                throw new NotImplementedException();
            }

            /// <summary>
            /// Overridden by AliyunClient only.
            /// </summary>
            public virtual UploadPartResponse UploadPart(UploadPartRequest request)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginUploadPart(UploadPartRequest request, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public UploadPartResponse EndUploadPart(IAsyncResult asyncResult)
            {
                throw new NotImplementedException();
            }

            /// <summary>
            /// The members from here to the end of the class are not virtual and throw on every
            /// subclass.
            /// </summary>
            public string GeneratePreSignedURL(string bucketName, string objectKey, DateTime expiration, IDictionary<string, object> additionalProperties)
            {
                throw new NotImplementedException();
            }

            public IList<string> GetAllObjectKeys(string bucketName, string prefix, IDictionary<string, object> additionalProperties)
            {
                throw new NotImplementedException();
            }

            public void Delete(string bucketName, string objectKey, IDictionary<string, object> additionalProperties)
            {
                throw new NotImplementedException();
            }

            public void Deletes(string bucketName, IEnumerable<string> objectKeys, IDictionary<string, object> additionalProperties)
            {
                throw new NotImplementedException();
            }

            public void UploadObjectFromStream(string bucketName, string objectKey, Stream stream, IDictionary<string, object> additionalProperties)
            {
                throw new NotImplementedException();
            }

            public void UploadObjectFromFilePath(string bucketName, string objectKey, string filepath, IDictionary<string, object> additionalProperties)
            {
                throw new NotImplementedException();
            }

            public void DownloadToFilePath(string bucketName, string objectKey, string filepath, IDictionary<string, object> additionalProperties)
            {
                throw new NotImplementedException();
            }

            public Stream GetObjectStream(string bucketName, string objectKey, IDictionary<string, object> additionalProperties)
            {
                throw new NotImplementedException();
            }

            public void MakeObjectPublic(string bucketName, string objectKey, bool enable)
            {
                throw new NotImplementedException();
            }

            public void EnsureBucketExists(string bucketName)
            {
                throw new NotImplementedException();
            }

            public bool DoesS3BucketExist(string bucketName)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginDelete(string bucketName, string objectKey, IDictionary<string, object> additionalProperties, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public void EndDelete(IAsyncResult result)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginUploadObjectFromStream(string bucketName, string objectKey, Stream stream, IDictionary<string, object> additionalProperties, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public void EndUploadObjectFromStream(IAsyncResult result)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginUploadObjectFromFilePath(string bucketName, string objectKey, string filepath, IDictionary<string, object> additionalProperties, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public void EndUploadObjectFromFilePath(IAsyncResult result)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginDownloadToFilePath(string bucketName, string objectKey, string filepath, IDictionary<string, object> additionalProperties, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public void EndDownloadToFilePath(IAsyncResult result)
            {
                throw new NotImplementedException();
            }

            public IAsyncResult BeginGetObjectStream(string bucketName, string objectKey, IDictionary<string, object> additionalProperties, AsyncCallback callback, object state)
            {
                throw new NotImplementedException();
            }

            public Stream EndGetObjectStream(IAsyncResult result)
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Stores objects as files under one root directory. A key becomes a path under destDir,
        /// user metadata goes to a sidecar file beside the object, and a listing walks the prefix
        /// directory recursively. GetKey turns file paths back into '/'-separated keys. Multipart
        /// calls and the other members it does not override throw.
        /// </summary>
        internal class LocalClient : EmptyClient
        {
            /// <summary>
            /// Normalised in the constructor to use the platform separator and to end with one;
            /// GetKey makes paths relative to this root.
            /// </summary>
            private string destDir;
            /// <summary>
            /// Matches Directory.GetFiles, so the scan can start with the delegate's BeginInvoke
            /// and finish with EndInvoke.
            /// </summary>
            private delegate string[] GetFilesDelegate(string path, string searchPattern, SearchOption searchOption);

            /// <summary>
            /// destDir must be non-null and non-empty, because the last-character check indexes
            /// into it. Backslashes become the platform separator and a trailing separator is added
            /// when absent: where the separator is '/', "data\store" becomes "data/store/", and
            /// "data/" is left as it is.
            /// </summary>
            public LocalClient(string destDir)
            {
                this.destDir = destDir.Replace('\\', Path.DirectorySeparatorChar);
                if(this.destDir[this.destDir.Length - 1] != Path.DirectorySeparatorChar)
                {
                    this.destDir += Path.DirectorySeparatorChar;
                }
                Log.Write("Local storage path : '{0}'", this.destDir);
            }

            public override string GetPreSignedURL(GetPreSignedUrlRequest request)
            {
                return "file://" + Path.Combine(destDir, request.Key);
            }

            public override DeleteObjectResponse DeleteObject(DeleteObjectRequest request)
            {
                // Deletes only the object file, and File.Delete does not throw when that file is
                // absent. Unlike DeleteObjects, this does not touch the sidecar.
                File.Delete(Path.Combine(destDir, request.Key));

                return new DeleteObjectResponse();
            }

            /// <summary>
            /// Deletes each listed key's file and then its sidecar, one key at a time. A key whose
            /// file does not exist is skipped without being reported. A key whose deletion throws
            /// is logged, left out of DeletedObjects, and the loop goes on, so per-key errors never
            /// fail the call. The VersionId in each KeyVersion is ignored.
            /// </summary>
            public override DeleteObjectsResponse DeleteObjects(DeleteObjectsRequest request)
            {
                var response = new DeleteObjectsResponse();
                foreach (KeyVersion keyVersion in request.Objects)
                {
                    // GetFullPath resolves "." and ".." segments and gives the absolute path that
                    // the failure log shows.
                    var file = Path.GetFullPath(Path.Combine(destDir, keyVersion.Key));
                    try
                    {
                        if (File.Exists(file))
                        {
                            File.Delete(file);
                            // The list is created on the first successful deletion when the
                            // response has none, so a call that deletes nothing may return it
                            // unset.
                            if (response.DeletedObjects == null)
                            {
                                response.DeletedObjects = new List<DeletedObject>();
                            }
                            // The key is recorded as soon as the object file is gone and before
                            // the sidecar is handled, so a later sidecar failure still leaves the
                            // key listed as deleted.
                            response.DeletedObjects.Add(new DeletedObject { Key = keyVersion.Key });

                            string dir = Path.GetDirectoryName(file);
                            string nameWO = Path.GetFileName(keyVersion.Key);
                            // Uses the same sidecar path rule as ReadLocalObject, so the sidecar
                            // deleted here is the one PutObject wrote.
                            string metapath = ralveto.Utils.ChangeExtension(Path.Combine(dir, nameWO), MetadataExt);
                            if (File.Exists(metapath))
                            {
                                File.Delete(metapath);
                            }
                        }
                    }
                    catch(Exception e)
                    {
                        // Per-key failures, such as denied access or a file in use, are only
                        // logged here.
                        Log.Write("ERROR at DeleteObjects : {0} ({1})", e.Message, file);
                    }
                }
                return response;
            }
            /// <summary>
            /// Reads a stored object. ResponseStream is an open FileStream that the caller must
            /// dispose, and a missing key throws from File.Open. Sidecar entries become response
            /// headers under their prefixed names, ContentLength is the file size, and Key is
            /// rebuilt from the file's full path.
            /// </summary>
            public override GetObjectResponse GetObject(GetObjectRequest request)
            {
                var response = new GetObjectResponse();

                NameValueCollection metadata;
                System.IO.FileInfo fi;
                response.ResponseStream = S3Sharp.ReadLocalObject(destDir, request.Key, out metadata, out fi);
                // Without a sidecar no headers are added.
                if(metadata != null)
                {
                    foreach(var key in metadata.AllKeys)
                    {
                        // Each key is copied with its value from TryReadMetadata, where keys
                        // repeated in the sidecar were already merged into one comma-joined value.
                        response.Headers[key] = metadata[key];
                    }
                }
                response.ContentLength = fi.Length;

                // Derived from the file's full path through GetKey, so the returned key uses '/'
                // separators in the same form that ListObjects reports.
                response.Key = GetKey(fi);

                return response;
            }

            /// <summary>
            /// Reports size and metadata without opening the object. FileInfo.Length throws
            /// FileNotFoundException when the object file is missing, even if its sidecar exists.
            /// Without a sidecar no headers are added.
            /// </summary>
            public override GetObjectMetadataResponse GetObjectMetadata(GetObjectMetadataRequest request)
            {
                var response = new GetObjectMetadataResponse();

                var file = Path.Combine(destDir, request.Key);
                var fileInfo = new System.IO.FileInfo(file);

                string dir = Path.GetDirectoryName(file);
                string nameWO = Path.GetFileName(request.Key); 
                string metapath = ralveto.Utils.ChangeExtension(Path.Combine(dir, nameWO), MetadataExt);
                NameValueCollection nameValues;
                // The result is ignored; nameValues is null when no sidecar exists.
                S3Sharp.TryReadMetadata(metapath, out nameValues);
                if (nameValues != null)
                {
                    foreach (var key in nameValues.AllKeys)
                    {
                        response.Headers[key] = nameValues[key];
                    }
                }
                response.ContentLength = fileInfo.Length;
                return response;
            }

            /// <summary>
            /// The synchronous listing runs the asynchronous pair and blocks in EndListObjects
            /// until the directory scan finishes.
            /// </summary>
            public override ListObjectsResponse ListObjects(ListObjectsRequest request)
            {
                var result = BeginListObjects(request, null, null);
                return EndListObjects(result);
            }

            public override IAsyncResult BeginListObjects(ListObjectsRequest request, AsyncCallback callback, object state)
            {
                // Prefix names a directory under destDir, not a string prefix of keys, and every
                // file beneath it at any depth is returned. An empty prefix lists the whole store.
                // With only "photos/cat.jpg" stored, prefix "photos" returns it, but prefix
                // "photos/ca" names a directory that does not exist and gives an empty listing
                // through EndListObjects.
                var filePath = Path.Combine(destDir, request.Prefix);
                GetFilesDelegate func = new GetFilesDelegate(Directory.GetFiles);
                // The scan runs on a thread-pool thread through the delegate's BeginInvoke. The
                // callback, when given, is invoked there once the scan ends, and the returned
                // IAsyncResult is what EndListObjects casts to get the delegate back.
                return func.BeginInvoke(filePath, "*", SearchOption.AllDirectories, callback, state);
            }

            /// <summary>
            /// Turns a file path back into a key relative to destDir, using
            /// ralveto.Utils.MakeRelativePath and replacing backslashes with '/'. ListObjects and
            /// GetObject both report keys through it, so keys come back in one form.
            /// </summary>
            private string GetKey(System.IO.FileInfo fi)
            {
                return ralveto.Utils.MakeRelativePath(destDir, fi.FullName).Replace('\\', '/');
            }

            /// <summary>
            /// Completes a listing started by BeginListObjects. Sidecars are skipped, and every
            /// other file becomes an S3Object with key, size and UTC last-write time. Only Prefix
            /// is read from the request; MaxKeys, Marker and Delimiter are not applied, so one call
            /// returns every file found.
            /// </summary>
            public override ListObjectsResponse EndListObjects(IAsyncResult asyncResult)
            {
                // The cast needs the IAsyncResult produced by BeginListObjects, and anything else
                // throws InvalidCastException here, before the try block, so that case is not
                // turned into an empty listing.
                System.Runtime.Remoting.Messaging.AsyncResult aysncResult = (System.Runtime.Remoting.Messaging.AsyncResult)asyncResult;
                GetFilesDelegate del = (GetFilesDelegate)aysncResult.AsyncDelegate;
                using (new ralveto.Utils.LogStopwatch("EndListObjects"))
                {
                    try
                    {
                        // EndInvoke waits for the scan and rethrows any exception from
                        // Directory.GetFiles; the catch blocks below turn it into an empty
                        // listing.
                        var files = del.EndInvoke(asyncResult);
                        var lst = new ListObjectsResponse();
                        // Capacity counts sidecars too, so it is an upper bound on the entries
                        // added.
                        lst.S3Objects.Capacity = files.Length;
                        // Up to 50 files are examined at once, and each Length and
                        // LastWriteTimeUtc read goes to the file system. The order of S3Objects
                        // follows the order in which workers finish, not directory order, and can
                        // differ between calls.
                        System.Threading.Tasks.Parallel.ForEach(new List<string>(files), new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = 50 }, (file) =>
                        {
                            var fi = new System.IO.FileInfo(file);
                            // An object and its sidecar give one entry, the object. The comparison
                            // ignores case, so a file ending in the extension in upper case is
                            // skipped as well.
                            if (string.Equals(fi.Extension, MetadataExt, StringComparison.OrdinalIgnoreCase))
                                return;
                            var key = GetKey(fi);
                            var obj = new S3Object { Key = key, Size = fi.Length, };
                            obj.LastModified = fi.LastWriteTimeUtc;
                            // List<T> is not thread-safe, so adds from the parallel workers are
                            // serialised on lst.
                            lock (lst)
                                lst.S3Objects.Add(obj);
                        });

                        return lst;
                    }
                    catch (IOException ioex)
                    {
                        // DirectoryNotFoundException from a missing prefix directory is an
                        // IOException; like the block below, this one logs and returns an empty
                        // response instead of throwing.
                        Log.Write("ERROR at EndListObjects : {0}", ioex.Message);
                        return new ListObjectsResponse();
                    }
                    catch (Exception e)
                    {
                        // Any other failure, such as denied access during the scan or an
                        // AggregateException from Parallel.ForEach, is also turned into an empty
                        // listing.
                        Log.Write("ERROR at EndListObjects : {0}", e.Message);
                        return new ListObjectsResponse();
                    }
                }
            }

            /// <summary>
            /// Copies inputStream into requestStream in 8 KB chunks, reporting cumulative progress
            /// after each chunk to the request's progress callback, when it has one. A null input
            /// writes nothing and leaves an empty file.
            /// </summary>
            private void writeStreamToService(PutObjectRequest request,
                long reqDataLen,
                Stream inputStream,
                Stream requestStream)
            {
                if (inputStream != null)
                {
                    long numb = 0L;
                    // Rewinds a seekable stream to the start so a stream that was already read is
                    // copied whole. A stream that cannot seek is copied from where it stands.
                    if (inputStream.CanSeek)
                        inputStream.Position = 0;

                    // One 8192-byte buffer is reused for every chunk. For a 20,000-byte input the
                    // loop writes 8192, 8192 and 3616 bytes and reports totals of 8192, 16384 and
                    // 20000, each against reqDataLen.
                    byte[] data = new byte[8192];

                    int bytesRead = 0;
                    // A Read that returns 0 ends the copy; a short read only makes a smaller
                    // chunk.
                    while ((bytesRead = inputStream.Read(data, 0, data.Length)) > 0)
                    {
                        numb += bytesRead;
                        requestStream.Write(data, 0, bytesRead);
                        // The callback is reached through IAmazonWebServiceRequest, with this
                        // LocalClient as sender. When reqDataLen is 0 for an unseekable input, the
                        // totals grow past the reported length.
                        if (request != null && ((Amazon.Runtime.Internal.IAmazonWebServiceRequest)request).StreamUploadProgressCallback != null)
                        {
                            ((Amazon.Runtime.Internal.IAmazonWebServiceRequest)request).StreamUploadProgressCallback(this,
                                new Amazon.Runtime.StreamTransferProgressArgs(bytesRead, numb, reqDataLen));
                        }
                    }
                }
            }

            /// <summary>
            /// Writes an object to destDir plus the key, creating any missing directories.
            /// Metadata, when present, goes to the sidecar first, and then the body replaces any
            /// existing file. The body comes from FilePath, else InputStream, else ContentBody as
            /// UTF-8. Returns an empty response with no ETag.
            /// </summary>
            public override PutObjectResponse PutObject(PutObjectRequest request)
            {
                string filename = Path.GetFileName(request.Key);
                string local_file = Path.Combine(destDir, request.Key);
                string dir = Path.GetDirectoryName(local_file);

                // Creates every missing level of the key's directory: key "a/b/c.txt" on an empty
                // store creates "a" and "a/b".
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // With no metadata, no sidecar is written or removed.
                if (request.Metadata.Count > 0)
                {
                    var metapath = ralveto.Utils.ChangeExtension(Path.Combine(dir, filename), MetadataExt);
                    // Any earlier sidecar is replaced, so the sidecar holds only this request's
                    // keys.
                    if(File.Exists(metapath))
                    {
                        File.Delete(metapath);
                    }
                    using (var fileStream = File.Create(metapath))
                    {
                        var data = new ObjectDescripData();
                        data.descriptions = new List<EntryStringString>();
                        var metadata = request.Metadata;
                        // Keys are stored as request.Metadata.Keys yields them. TryReadMetadata
                        // adds FileInfo._prefix to any key without it, so either stored form reads
                        // back prefixed.
                        foreach (var key in metadata.Keys)
                        {
                            data.descriptions.Add(new EntryStringString { key = key, value = metadata[key] });
                        }
                        ObjectDescripDataSerializer.Serialize(fileStream, data);
                    }
                }

                // closeFile records that the stream in InputStream was opened here and must be
                // closed in the finally block. A caller's stream, and the MemoryStream made from
                // ContentBody, stay open.
                bool closeFile = false;
                // FilePath takes precedence over any InputStream already set on the request, and
                // the request's InputStream property is replaced.
                if (!string.IsNullOrEmpty(request.FilePath))
                {
                    request.InputStream = new FileStream(request.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                    closeFile = true;
                }
                // With neither a file nor a stream, the string body is stored, as the S3 service does.
                else if (request.InputStream == null)
                {
                    request.InputStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(request.ContentBody ?? ""));
                }
                try
                {
                    // Only a seekable stream has a known length; an unseekable one reports 0 as
                    // the progress total.
                    long reqDataLen = request.InputStream.CanSeek ? request.InputStream.Length : 0;
                    // The existing object file is removed before a new one is created, so the key
                    // ends up holding only the new body.
                    if(File.Exists(local_file))
                    {
                        File.Delete(local_file);
                    }
                    // The using block closes the file before the finally block runs, so the
                    // written data is flushed whether or not the input stream is closed
                    // afterwards.
                    using (var fileStream = File.Create(local_file))
                    {
                        writeStreamToService(request,
                            reqDataLen,
                            request.InputStream,
                            fileStream);
                    }
                }
                catch
                {
                    throw;
                }
                finally
                {
                    if (closeFile)
                    {
                        request.InputStream.Close();
                    }
                }
                return new PutObjectResponse();
            }
        }
    }
}
