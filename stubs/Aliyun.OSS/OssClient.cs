// Stand-in for Alibaba Cloud's OSS SDK (Aliyun.OSS): the client calls that 002's AliyunClient makes,
// sent as S3 requests through the AWS SDK (OSS is S3-compatible), path-style to the given endpoint.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Amazon.S3;
using Amazon.S3.Model;
using Aliyun.OSS.Common;
using Aliyun.OSS.Common.Authentication;

namespace Aliyun.OSS.Common.Authentication
{
    public interface ICredentials
    {
        string AccessKeyId { get; }
        string AccessKeySecret { get; }
        string SecurityToken { get; }
    }

    public class DefaultCredentials : ICredentials
    {
        public string AccessKeyId { get; private set; }
        public string AccessKeySecret { get; private set; }
        public string SecurityToken { get; private set; }

        public DefaultCredentials(string accessKeyId, string accessKeySecret, string securityToken)
        {
            AccessKeyId = accessKeyId;
            AccessKeySecret = accessKeySecret;
            SecurityToken = securityToken;
        }
    }

    public interface ICredentialsProvider
    {
        void SetCredentials(ICredentials creds);
        ICredentials GetCredentials();
    }
}

namespace Aliyun.OSS.Common
{
    public class ClientConfiguration
    {
        public int ConnectionTimeout = -1;
        public int MaxErrorRetry = 3;
        internal long? customEpochSeconds;

        /// <summary>The client's clock for signing, in seconds since 1970 (UTC).</summary>
        public void SetCustomEpochTicks(long epochSeconds)
        {
            customEpochSeconds = epochSeconds;
        }
    }

    public class OssException : Exception
    {
        public string ErrorCode { get; private set; }
        public string RequestId { get; private set; }
        public string HostId { get; private set; }

        public OssException(AmazonS3Exception e) : base(e.Message, e)
        {
            ErrorCode = e.ErrorCode;
            RequestId = e.RequestId;
            HostId = e.AmazonId2;
        }
    }
}

namespace Aliyun.OSS.Util
{
    public static class OssUtils
    {
        /// <summary>Base64 MD5 of the next partSize bytes of the stream, which is left where it was.</summary>
        public static string ComputeContentMd5(Stream input, long partSize)
        {
            long start = input.Position;
            using (var md5 = MD5.Create())
            {
                var buffer = new byte[64 * 1024];
                long left = partSize;
                int n;
                while (left > 0 && (n = input.Read(buffer, 0, (int)Math.Min(buffer.Length, left))) > 0)
                {
                    md5.TransformBlock(buffer, 0, n, null, 0);
                    left -= n;
                }
                md5.TransformFinalBlock(new byte[0], 0, 0);
                input.Position = start;
                return Convert.ToBase64String(md5.Hash);
            }
        }
    }
}

namespace Aliyun.OSS
{
    public class PartETag
    {
        public int PartNumber { get; private set; }
        public string ETag { get; private set; }
        public PartETag(int partNumber, string eTag) { PartNumber = partNumber; ETag = eTag; }
    }

    public class InitiateMultipartUploadRequest
    {
        public string BucketName, Key;
        public InitiateMultipartUploadRequest(string bucketName, string key) { BucketName = bucketName; Key = key; }
    }

    public class InitiateMultipartUploadResult
    {
        public string BucketName { get; internal set; }
        public string Key { get; internal set; }
        public string UploadId { get; internal set; }
    }

    public class UploadPartRequest
    {
        public string BucketName, Key, UploadId;
        public int? PartNumber { get; set; }
        public long? PartSize { get; set; }
        public Stream InputStream { get; set; }
        public string Md5Digest { get; set; }
        public UploadPartRequest(string bucketName, string key, string uploadId) { BucketName = bucketName; Key = key; UploadId = uploadId; }
    }

    public class UploadPartResult
    {
        public int PartNumber { get; internal set; }
        public string ETag { get; internal set; }
    }

    public class CompleteMultipartUploadRequest
    {
        public string BucketName, Key, UploadId;
        public List<PartETag> PartETags { get; private set; }
        public CompleteMultipartUploadRequest(string bucketName, string key, string uploadId)
        {
            BucketName = bucketName; Key = key; UploadId = uploadId; PartETags = new List<PartETag>();
        }
    }

    public class CompleteMultipartUploadResult
    {
        public string BucketName { get; internal set; }
        public string Key { get; internal set; }
        public string ETag { get; internal set; }
        public string Location { get; internal set; }
    }

    public class AbortMultipartUploadRequest
    {
        public string BucketName, Key, UploadId;
        public AbortMultipartUploadRequest(string bucketName, string key, string uploadId) { BucketName = bucketName; Key = key; UploadId = uploadId; }
    }

    public class OssClient
    {
        readonly ICredentialsProvider credentials;
        readonly AmazonS3Config config;
        readonly ClientConfiguration configuration;

        public OssClient(Uri endpoint, ICredentialsProvider credentialsProvider, ClientConfiguration configuration)
        {
            credentials = credentialsProvider;
            this.configuration = configuration;
            config = new AmazonS3Config { ServiceURL = endpoint.ToString(), ForcePathStyle = true, MaxErrorRetry = configuration.MaxErrorRetry };
            if (configuration.ConnectionTimeout > 0)
                config.Timeout = TimeSpan.FromMilliseconds(configuration.ConnectionTimeout);
        }

        /// <summary>An S3 client with the provider's current keys (they may rotate between calls).</summary>
        AmazonS3Client s3()
        {
            // This stub writes the offset into the AWS SDK's process-wide clock correction on
            // every call. That shifts request signing for every other AWS client in the process,
            // which the OSS SDK's own setting never touches.
            if (configuration.customEpochSeconds.HasValue)
                Amazon.AWSConfigs.ManualClockCorrection = TimeSpan.FromSeconds(configuration.customEpochSeconds.Value - DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            var c = credentials.GetCredentials();
            var keys = string.IsNullOrEmpty(c.SecurityToken)
                ? (Amazon.Runtime.AWSCredentials)new Amazon.Runtime.BasicAWSCredentials(c.AccessKeyId, c.AccessKeySecret)
                : new Amazon.Runtime.SessionAWSCredentials(c.AccessKeyId, c.AccessKeySecret, c.SecurityToken);
            return new AmazonS3Client(keys, config);
        }

        static T call<T>(Func<T> f)
        {
            try { return f(); }
            catch (AmazonS3Exception e) { throw new OssException(e); }
        }

        public Uri GeneratePresignedUri(string bucketName, string key, DateTime expiration)
        {
            // The AWS SDK builds this URL locally, with no request sent, and signs it with its S3
            // query signature. It does not carry the signature parameters that the OSS SDK puts in
            // its presigned URLs.
            using (var c = s3())
                return new Uri(c.GetPreSignedURL(new GetPreSignedUrlRequest { BucketName = bucketName, Key = key, Expires = expiration, Verb = HttpVerb.GET }));
        }

        public void PutObject(string bucketName, string key, Stream content)
        {
            using (var c = s3())
                call(() => c.PutObject(new PutObjectRequest { BucketName = bucketName, Key = key, InputStream = content, AutoCloseStream = false }));
        }

        public InitiateMultipartUploadResult InitiateMultipartUpload(InitiateMultipartUploadRequest request)
        {
            using (var c = s3())
            {
                var r = call(() => c.InitiateMultipartUpload(new Amazon.S3.Model.InitiateMultipartUploadRequest { BucketName = request.BucketName, Key = request.Key }));
                return new InitiateMultipartUploadResult { BucketName = r.BucketName, Key = r.Key, UploadId = r.UploadId };
            }
        }

        public UploadPartResult UploadPart(UploadPartRequest request)
        {
            using (var c = s3())
            {
                var part = new Amazon.S3.Model.UploadPartRequest
                {
                    BucketName = request.BucketName, Key = request.Key, UploadId = request.UploadId,
                    PartNumber = request.PartNumber ?? 1, InputStream = request.InputStream, MD5Digest = request.Md5Digest,
                };
                if (request.PartSize.HasValue)
                    part.PartSize = request.PartSize.Value;
                var r = call(() => c.UploadPart(part));
                return new UploadPartResult { PartNumber = r.PartNumber, ETag = r.ETag };
            }
        }

        public CompleteMultipartUploadResult CompleteMultipartUpload(CompleteMultipartUploadRequest request)
        {
            using (var c = s3())
            {
                var complete = new Amazon.S3.Model.CompleteMultipartUploadRequest { BucketName = request.BucketName, Key = request.Key, UploadId = request.UploadId };
                foreach (var p in request.PartETags)
                    complete.PartETags.Add(new Amazon.S3.Model.PartETag(p.PartNumber, p.ETag));
                var r = call(() => c.CompleteMultipartUpload(complete));
                return new CompleteMultipartUploadResult { BucketName = r.BucketName, Key = r.Key, ETag = r.ETag, Location = r.Location };
            }
        }

        public void AbortMultipartUpload(AbortMultipartUploadRequest request)
        {
            using (var c = s3())
                call(() => c.AbortMultipartUpload(new Amazon.S3.Model.AbortMultipartUploadRequest { BucketName = request.BucketName, Key = request.Key, UploadId = request.UploadId }));
        }
    }
}
