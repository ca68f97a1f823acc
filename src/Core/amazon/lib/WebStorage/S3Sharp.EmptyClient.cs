/*
 * Gives a set of S3 operation signatures bodies that do nothing but throw NotImplementedException:
 * each synchronous call, each Begin and End pair, the endpoint lookup and the Config getter. No
 * argument is read before the throw, so a null or malformed request fails exactly like a valid
 * one. A Begin call never returns an IAsyncResult and never invokes its callback. Operations
 * appear three to a group (synchronous, Begin, End) in alphabetical order by name, with one extra
 * bucket-name overload and two standalone members at the end.
 */
using System;
using Amazon.Runtime;
using Amazon.Runtime.Endpoints;
using Amazon.S3;
using Amazon.S3.Model;

namespace amazon.lib.WebStorage
{
    internal partial class S3Sharp
    {
        /// <summary>
        /// The operations that IAmazonS3 gained after this client was written; like the rest of
        /// EmptyClient they are not supported.
        /// </summary>
        internal abstract partial class EmptyClient
        {
            /// <summary>
            /// S3 Express session creation: no session or session credentials come back, so a
            /// caller that needs a directory-bucket session from this object fails here.
            /// </summary>
            public CreateSessionResponse CreateSession(CreateSessionRequest request) { throw new NotImplementedException(); }
            /// <summary>
            /// Throws before scheduling any work, so the callback is never invoked and the state
            /// object is dropped. The caller therefore never holds an IAsyncResult to pass to the
            /// End form.
            /// </summary>
            public IAsyncResult BeginCreateSession(CreateSessionRequest request, AsyncCallback callback, object state) { throw new NotImplementedException(); }
            /// <summary>
            /// Throws for any IAsyncResult it receives, including null or one produced by another
            /// client's Begin call.
            /// </summary>
            public CreateSessionResponse EndCreateSession(IAsyncResult asyncResult) { throw new NotImplementedException(); }
            /// <summary>
            /// Removal of a bucket analytics configuration; the bucket name and configuration id in
            /// the request are never examined.
            /// </summary>
            public DeleteBucketAnalyticsConfigurationResponse DeleteBucketAnalyticsConfiguration(DeleteBucketAnalyticsConfigurationRequest request) { throw new NotImplementedException(); }
            /// <summary>
            /// Like every Begin member in this type, the callback here is never called, so code
            /// waiting on it would wait indefinitely unless it also catches the exception thrown
            /// here.
            /// </summary>
            public IAsyncResult BeginDeleteBucketAnalyticsConfiguration(DeleteBucketAnalyticsConfigurationRequest request, AsyncCallback callback, object state) { throw new NotImplementedException(); }
            public DeleteBucketAnalyticsConfigurationResponse EndDeleteBucketAnalyticsConfiguration(IAsyncResult asyncResult) { throw new NotImplementedException(); }
            /// <summary>
            /// Removal of a bucket's default encryption fails before any request is formed, so
            /// encryption settings cannot change through this object.
            /// </summary>
            public DeleteBucketEncryptionResponse DeleteBucketEncryption(DeleteBucketEncryptionRequest request) { throw new NotImplementedException(); }
            public IAsyncResult BeginDeleteBucketEncryption(DeleteBucketEncryptionRequest request, AsyncCallback callback, object state) { throw new NotImplementedException(); }
            public DeleteBucketEncryptionResponse EndDeleteBucketEncryption(IAsyncResult asyncResult) { throw new NotImplementedException(); }
            /// <summary>
            /// Removal of an Intelligent-Tiering configuration by id; the call throws with the
            /// configuration untouched.
            /// </summary>
            public DeleteBucketIntelligentTieringConfigurationResponse DeleteBucketIntelligentTieringConfiguration(DeleteBucketIntelligentTieringConfigurationRequest request) { throw new NotImplementedException(); }
            public IAsyncResult BeginDeleteBucketIntelligentTieringConfiguration(DeleteBucketIntelligentTieringConfigurationRequest request, AsyncCallback callback, object state) { throw new NotImplementedException(); }
            public DeleteBucketIntelligentTieringConfigurationResponse EndDeleteBucketIntelligentTieringConfiguration(IAsyncResult asyncResult) { throw new NotImplementedException(); }
            /// <summary>
            /// Removal of an inventory configuration; the request is discarded unread.
            /// </summary>
            public DeleteBucketInventoryConfigurationResponse DeleteBucketInventoryConfiguration(DeleteBucketInventoryConfigurationRequest request) { throw new NotImplementedException(); }
            public IAsyncResult BeginDeleteBucketInventoryConfiguration(DeleteBucketInventoryConfigurationRequest request, AsyncCallback callback, object state) { throw new NotImplementedException(); }
            public DeleteBucketInventoryConfigurationResponse EndDeleteBucketInventoryConfiguration(IAsyncResult asyncResult) { throw new NotImplementedException(); }
            /// <summary>
            /// Removal of a metrics configuration, with the same three-member shape as the groups
            /// around it.
            /// </summary>
            public DeleteBucketMetricsConfigurationResponse DeleteBucketMetricsConfiguration(DeleteBucketMetricsConfigurationRequest request) { throw new NotImplementedException(); }
            public IAsyncResult BeginDeleteBucketMetricsConfiguration(DeleteBucketMetricsConfigurationRequest request, AsyncCallback callback, object state) { throw new NotImplementedException(); }
            public DeleteBucketMetricsConfigurationResponse EndDeleteBucketMetricsConfiguration(IAsyncResult asyncResult) { throw new NotImplementedException(); }
            /// <summary>
            /// Removal of the object-ownership controls of a bucket; nothing about the bucket's
            /// ownership setting is read or changed.
            /// </summary>
            public DeleteBucketOwnershipControlsResponse DeleteBucketOwnershipControls(DeleteBucketOwnershipControlsRequest request) { throw new NotImplementedException(); }
            public IAsyncResult BeginDeleteBucketOwnershipControls(DeleteBucketOwnershipControlsRequest request, AsyncCallback callback, object state) { throw new NotImplementedException(); }
            public DeleteBucketOwnershipControlsResponse EndDeleteBucketOwnershipControls(IAsyncResult asyncResult) { throw new NotImplementedException(); }
            /// <summary>
            /// Tag removal for a single object: the key and version id in the request go unread,
            /// and the object's tags are left as they are.
            /// </summary>
            public DeleteObjectTaggingResponse DeleteObjectTagging(DeleteObjectTaggingRequest request) { throw new NotImplementedException(); }
            public IAsyncResult BeginDeleteObjectTagging(DeleteObjectTaggingRequest request, AsyncCallback callback, object state) { throw new NotImplementedException(); }
            public DeleteObjectTaggingResponse EndDeleteObjectTagging(IAsyncResult asyncResult) { throw new NotImplementedException(); }
            /// <summary>
            /// Removal of the public access block; the call throws before the bucket in the request
            /// is looked at.
            /// </summary>
            public DeletePublicAccessBlockResponse DeletePublicAccessBlock(DeletePublicAccessBlockRequest request) { throw new NotImplementedException(); }
            public IAsyncResult BeginDeletePublicAccessBlock(DeletePublicAccessBlockRequest request, AsyncCallback callback, object state) { throw new NotImplementedException(); }
            public DeletePublicAccessBlockResponse EndDeletePublicAccessBlock(IAsyncResult asyncResult) { throw new NotImplementedException(); }
            /// <summary>
            /// The only member here that takes a bare bucket name instead of a request object. It
            /// throws on its own, without building a request and forwarding it to the overload
            /// below.
            /// </summary>
            public GetBucketAccelerateConfigurationResponse GetBucketAccelerateConfiguration(string bucketName) { throw new NotImplementedException(); }
            /// <summary>
            /// Request form of the accelerate lookup; no transfer-acceleration status is returned.
            /// </summary>
            public GetBucketAccelerateConfigurationResponse GetBucketAccelerateConfiguration(GetBucketAccelerateConfigurationRequest request) { throw new NotImplementedException(); }
            /// <summary>
            /// The Begin form of the accelerate lookup exists only for the request overload; there
            /// is none for the bare bucket name.
            /// </summary>
            public IAsyncResult BeginGetBucketAccelerateConfiguration(GetBucketAccelerateConfigurationRequest request, AsyncCallback callback, object state) { throw new NotImplementedException(); }
            public GetBucketAccelerateConfigurationResponse EndGetBucketAccelerateConfiguration(IAsyncResult asyncResult) { throw new NotImplementedException(); }
            /// <summary>
            /// Lookup of one analytics configuration by id; the call throws instead of returning an
            /// empty response.
            /// </summary>
            public GetBucketAnalyticsConfigurationResponse GetBucketAnalyticsConfiguration(GetBucketAnalyticsConfigurationRequest request) { throw new NotImplementedException(); }
            public IAsyncResult BeginGetBucketAnalyticsConfiguration(GetBucketAnalyticsConfigurationRequest request, AsyncCallback callback, object state) { throw new NotImplementedException(); }
            public GetBucketAnalyticsConfigurationResponse EndGetBucketAnalyticsConfiguration(IAsyncResult asyncResult) { throw new NotImplementedException(); }
            /// <summary>
            /// A caller checking a bucket's default encryption gets the exception, not an empty
            /// rule list, so it cannot read "no encryption" from this call.
            /// </summary>
            public GetBucketEncryptionResponse GetBucketEncryption(GetBucketEncryptionRequest request) { throw new NotImplementedException(); }
            public IAsyncResult BeginGetBucketEncryption(GetBucketEncryptionRequest request, AsyncCallback callback, object state) { throw new NotImplementedException(); }
            public GetBucketEncryptionResponse EndGetBucketEncryption(IAsyncResult asyncResult) { throw new NotImplementedException(); }
            /// <summary>
            /// Lookup of one Intelligent-Tiering configuration; the call throws before the id is
            /// read.
            /// </summary>
            public GetBucketIntelligentTieringConfigurationResponse GetBucketIntelligentTieringConfiguration(GetBucketIntelligentTieringConfigurationRequest request) { throw new NotImplementedException(); }
            public IAsyncResult BeginGetBucketIntelligentTieringConfiguration(GetBucketIntelligentTieringConfigurationRequest request, AsyncCallback callback, object state) { throw new NotImplementedException(); }
            public GetBucketIntelligentTieringConfigurationResponse EndGetBucketIntelligentTieringConfiguration(IAsyncResult asyncResult) { throw new NotImplementedException(); }
            /// <summary>
            /// Lookup of one inventory configuration by id.
            /// </summary>
            public GetBucketInventoryConfigurationResponse GetBucketInventoryConfiguration(GetBucketInventoryConfigurationRequest request) { throw new NotImplementedException(); }
            public IAsyncResult BeginGetBucketInventoryConfiguration(GetBucketInventoryConfigurationRequest request, AsyncCallback callback, object state) { throw new NotImplementedException(); }
            public GetBucketInventoryConfigurationResponse EndGetBucketInventoryConfiguration(IAsyncResult asyncResult) { throw new NotImplementedException(); }
            /// <summary>
            /// Lookup of one metrics configuration by id.
            /// </summary>
            public GetBucketMetricsConfigurationResponse GetBucketMetricsConfiguration(GetBucketMetricsConfigurationRequest request) { throw new NotImplementedException(); }
            public IAsyncResult BeginGetBucketMetricsConfiguration(GetBucketMetricsConfigurationRequest request, AsyncCallback callback, object state) { throw new NotImplementedException(); }
            public GetBucketMetricsConfigurationResponse EndGetBucketMetricsConfiguration(IAsyncResult asyncResult) { throw new NotImplementedException(); }
            /// <summary>
            /// Lookup of the ownership controls; no ownership rule is reported.
            /// </summary>
            public GetBucketOwnershipControlsResponse GetBucketOwnershipControls(GetBucketOwnershipControlsRequest request) { throw new NotImplementedException(); }
            public IAsyncResult BeginGetBucketOwnershipControls(GetBucketOwnershipControlsRequest request, AsyncCallback callback, object state) { throw new NotImplementedException(); }
            public GetBucketOwnershipControlsResponse EndGetBucketOwnershipControls(IAsyncResult asyncResult) { throw new NotImplementedException(); }
            /// <summary>
            /// Lookup of whether the bucket policy makes the bucket public; the call throws rather
            /// than answering either way.
            /// </summary>
            public GetBucketPolicyStatusResponse GetBucketPolicyStatus(GetBucketPolicyStatusRequest request) { throw new NotImplementedException(); }
            public IAsyncResult BeginGetBucketPolicyStatus(GetBucketPolicyStatusRequest request, AsyncCallback callback, object state) { throw new NotImplementedException(); }
            public GetBucketPolicyStatusResponse EndGetBucketPolicyStatus(IAsyncResult asyncResult) { throw new NotImplementedException(); }
            /// <summary>
            /// Lookup of object attributes such as checksum, parts, size and storage class; the
            /// list of requested attributes is never examined.
            /// </summary>
            public GetObjectAttributesResponse GetObjectAttributes(GetObjectAttributesRequest request) { throw new NotImplementedException(); }
            public IAsyncResult BeginGetObjectAttributes(GetObjectAttributesRequest request, AsyncCallback callback, object state) { throw new NotImplementedException(); }
            public GetObjectAttributesResponse EndGetObjectAttributes(IAsyncResult asyncResult) { throw new NotImplementedException(); }
            /// <summary>
            /// Lookup of an object's legal hold status.
            /// </summary>
            public GetObjectLegalHoldResponse GetObjectLegalHold(GetObjectLegalHoldRequest request) { throw new NotImplementedException(); }
            public IAsyncResult BeginGetObjectLegalHold(GetObjectLegalHoldRequest request, AsyncCallback callback, object state) { throw new NotImplementedException(); }
            public GetObjectLegalHoldResponse EndGetObjectLegalHold(IAsyncResult asyncResult) { throw new NotImplementedException(); }
            /// <summary>
            /// Lookup of the bucket's Object Lock configuration.
            /// </summary>
            public GetObjectLockConfigurationResponse GetObjectLockConfiguration(GetObjectLockConfigurationRequest request) { throw new NotImplementedException(); }
            public IAsyncResult BeginGetObjectLockConfiguration(GetObjectLockConfigurationRequest request, AsyncCallback callback, object state) { throw new NotImplementedException(); }
            public GetObjectLockConfigurationResponse EndGetObjectLockConfiguration(IAsyncResult asyncResult) { throw new NotImplementedException(); }
            /// <summary>
            /// Lookup of an object's retention mode and date.
            /// </summary>
            public GetObjectRetentionResponse GetObjectRetention(GetObjectRetentionRequest request) { throw new NotImplementedException(); }
            public IAsyncResult BeginGetObjectRetention(GetObjectRetentionRequest request, AsyncCallback callback, object state) { throw new NotImplementedException(); }
            public GetObjectRetentionResponse EndGetObjectRetention(IAsyncResult asyncResult) { throw new NotImplementedException(); }
            /// <summary>
            /// Lookup of an object's tag set; the call throws rather than returning an empty tag
            /// set.
            /// </summary>
            public GetObjectTaggingResponse GetObjectTagging(GetObjectTaggingRequest request) { throw new NotImplementedException(); }
            public IAsyncResult BeginGetObjectTagging(GetObjectTaggingRequest request, AsyncCallback callback, object state) { throw new NotImplementedException(); }
            public GetObjectTaggingResponse EndGetObjectTagging(IAsyncResult asyncResult) { throw new NotImplementedException(); }
            /// <summary>
            /// Lookup of the public access block of a bucket.
            /// </summary>
            public GetPublicAccessBlockResponse GetPublicAccessBlock(GetPublicAccessBlockRequest request) { throw new NotImplementedException(); }
            public IAsyncResult BeginGetPublicAccessBlock(GetPublicAccessBlockRequest request, AsyncCallback callback, object state) { throw new NotImplementedException(); }
            public GetPublicAccessBlockResponse EndGetPublicAccessBlock(IAsyncResult asyncResult) { throw new NotImplementedException(); }
            /// <summary>
            /// Listing of analytics configurations. No continuation token comes back, so a paging
            /// loop built on this stops at its first call.
            /// </summary>
            public ListBucketAnalyticsConfigurationsResponse ListBucketAnalyticsConfigurations(ListBucketAnalyticsConfigurationsRequest request) { throw new NotImplementedException(); }
            public IAsyncResult BeginListBucketAnalyticsConfigurations(ListBucketAnalyticsConfigurationsRequest request, AsyncCallback callback, object state) { throw new NotImplementedException(); }
            public ListBucketAnalyticsConfigurationsResponse EndListBucketAnalyticsConfigurations(IAsyncResult asyncResult) { throw new NotImplementedException(); }
            /// <summary>
            /// Listing of Intelligent-Tiering configurations, one page at most, and that page
            /// throws.
            /// </summary>
            public ListBucketIntelligentTieringConfigurationsResponse ListBucketIntelligentTieringConfigurations(ListBucketIntelligentTieringConfigurationsRequest request) { throw new NotImplementedException(); }
            public IAsyncResult BeginListBucketIntelligentTieringConfigurations(ListBucketIntelligentTieringConfigurationsRequest request, AsyncCallback callback, object state) { throw new NotImplementedException(); }
            public ListBucketIntelligentTieringConfigurationsResponse EndListBucketIntelligentTieringConfigurations(IAsyncResult asyncResult) { throw new NotImplementedException(); }
            /// <summary>
            /// Listing of inventory configurations.
            /// </summary>
            public ListBucketInventoryConfigurationsResponse ListBucketInventoryConfigurations(ListBucketInventoryConfigurationsRequest request) { throw new NotImplementedException(); }
            public IAsyncResult BeginListBucketInventoryConfigurations(ListBucketInventoryConfigurationsRequest request, AsyncCallback callback, object state) { throw new NotImplementedException(); }
            public ListBucketInventoryConfigurationsResponse EndListBucketInventoryConfigurations(IAsyncResult asyncResult) { throw new NotImplementedException(); }
            /// <summary>
            /// Listing of metrics configurations.
            /// </summary>
            public ListBucketMetricsConfigurationsResponse ListBucketMetricsConfigurations(ListBucketMetricsConfigurationsRequest request) { throw new NotImplementedException(); }
            public IAsyncResult BeginListBucketMetricsConfigurations(ListBucketMetricsConfigurationsRequest request, AsyncCallback callback, object state) { throw new NotImplementedException(); }
            public ListBucketMetricsConfigurationsResponse EndListBucketMetricsConfigurations(IAsyncResult asyncResult) { throw new NotImplementedException(); }
            /// <summary>
            /// Listing of directory buckets; the call throws instead of returning an empty bucket
            /// list.
            /// </summary>
            public ListDirectoryBucketsResponse ListDirectoryBuckets(ListDirectoryBucketsRequest request) { throw new NotImplementedException(); }
            public IAsyncResult BeginListDirectoryBuckets(ListDirectoryBucketsRequest request, AsyncCallback callback, object state) { throw new NotImplementedException(); }
            public ListDirectoryBucketsResponse EndListDirectoryBuckets(IAsyncResult asyncResult) { throw new NotImplementedException(); }
            /// <summary>
            /// Version 2 object listing: neither keys nor a continuation token come back, so a
            /// caller paging through a prefix gets the exception on the first page.
            /// </summary>
            public ListObjectsV2Response ListObjectsV2(ListObjectsV2Request request) { throw new NotImplementedException(); }
            public IAsyncResult BeginListObjectsV2(ListObjectsV2Request request, AsyncCallback callback, object state) { throw new NotImplementedException(); }
            public ListObjectsV2Response EndListObjectsV2(IAsyncResult asyncResult) { throw new NotImplementedException(); }
            /// <summary>
            /// Writing of the transfer acceleration status; the bucket keeps whatever setting it
            /// had.
            /// </summary>
            public PutBucketAccelerateConfigurationResponse PutBucketAccelerateConfiguration(PutBucketAccelerateConfigurationRequest request) { throw new NotImplementedException(); }
            public IAsyncResult BeginPutBucketAccelerateConfiguration(PutBucketAccelerateConfigurationRequest request, AsyncCallback callback, object state) { throw new NotImplementedException(); }
            public PutBucketAccelerateConfigurationResponse EndPutBucketAccelerateConfiguration(IAsyncResult asyncResult) { throw new NotImplementedException(); }
            /// <summary>
            /// Writing of an analytics configuration.
            /// </summary>
            public PutBucketAnalyticsConfigurationResponse PutBucketAnalyticsConfiguration(PutBucketAnalyticsConfigurationRequest request) { throw new NotImplementedException(); }
            public IAsyncResult BeginPutBucketAnalyticsConfiguration(PutBucketAnalyticsConfigurationRequest request, AsyncCallback callback, object state) { throw new NotImplementedException(); }
            public PutBucketAnalyticsConfigurationResponse EndPutBucketAnalyticsConfiguration(IAsyncResult asyncResult) { throw new NotImplementedException(); }
            /// <summary>
            /// Writing of default encryption rules; the rules in the request are never applied.
            /// </summary>
            public PutBucketEncryptionResponse PutBucketEncryption(PutBucketEncryptionRequest request) { throw new NotImplementedException(); }
            public IAsyncResult BeginPutBucketEncryption(PutBucketEncryptionRequest request, AsyncCallback callback, object state) { throw new NotImplementedException(); }
            public PutBucketEncryptionResponse EndPutBucketEncryption(IAsyncResult asyncResult) { throw new NotImplementedException(); }
            /// <summary>
            /// Writing of an Intelligent-Tiering configuration.
            /// </summary>
            public PutBucketIntelligentTieringConfigurationResponse PutBucketIntelligentTieringConfiguration(PutBucketIntelligentTieringConfigurationRequest request) { throw new NotImplementedException(); }
            public IAsyncResult BeginPutBucketIntelligentTieringConfiguration(PutBucketIntelligentTieringConfigurationRequest request, AsyncCallback callback, object state) { throw new NotImplementedException(); }
            public PutBucketIntelligentTieringConfigurationResponse EndPutBucketIntelligentTieringConfiguration(IAsyncResult asyncResult) { throw new NotImplementedException(); }
            /// <summary>
            /// Writing of an inventory configuration.
            /// </summary>
            public PutBucketInventoryConfigurationResponse PutBucketInventoryConfiguration(PutBucketInventoryConfigurationRequest request) { throw new NotImplementedException(); }
            public IAsyncResult BeginPutBucketInventoryConfiguration(PutBucketInventoryConfigurationRequest request, AsyncCallback callback, object state) { throw new NotImplementedException(); }
            public PutBucketInventoryConfigurationResponse EndPutBucketInventoryConfiguration(IAsyncResult asyncResult) { throw new NotImplementedException(); }
            /// <summary>
            /// Writing of a metrics configuration.
            /// </summary>
            public PutBucketMetricsConfigurationResponse PutBucketMetricsConfiguration(PutBucketMetricsConfigurationRequest request) { throw new NotImplementedException(); }
            public IAsyncResult BeginPutBucketMetricsConfiguration(PutBucketMetricsConfigurationRequest request, AsyncCallback callback, object state) { throw new NotImplementedException(); }
            public PutBucketMetricsConfigurationResponse EndPutBucketMetricsConfiguration(IAsyncResult asyncResult) { throw new NotImplementedException(); }
            /// <summary>
            /// Writing of ownership controls.
            /// </summary>
            public PutBucketOwnershipControlsResponse PutBucketOwnershipControls(PutBucketOwnershipControlsRequest request) { throw new NotImplementedException(); }
            public IAsyncResult BeginPutBucketOwnershipControls(PutBucketOwnershipControlsRequest request, AsyncCallback callback, object state) { throw new NotImplementedException(); }
            public PutBucketOwnershipControlsResponse EndPutBucketOwnershipControls(IAsyncResult asyncResult) { throw new NotImplementedException(); }
            /// <summary>
            /// Writing of an object's legal hold; the hold status is left as it was.
            /// </summary>
            public PutObjectLegalHoldResponse PutObjectLegalHold(PutObjectLegalHoldRequest request) { throw new NotImplementedException(); }
            public IAsyncResult BeginPutObjectLegalHold(PutObjectLegalHoldRequest request, AsyncCallback callback, object state) { throw new NotImplementedException(); }
            public PutObjectLegalHoldResponse EndPutObjectLegalHold(IAsyncResult asyncResult) { throw new NotImplementedException(); }
            /// <summary>
            /// Writing of the Object Lock configuration of a bucket.
            /// </summary>
            public PutObjectLockConfigurationResponse PutObjectLockConfiguration(PutObjectLockConfigurationRequest request) { throw new NotImplementedException(); }
            public IAsyncResult BeginPutObjectLockConfiguration(PutObjectLockConfigurationRequest request, AsyncCallback callback, object state) { throw new NotImplementedException(); }
            public PutObjectLockConfigurationResponse EndPutObjectLockConfiguration(IAsyncResult asyncResult) { throw new NotImplementedException(); }
            /// <summary>
            /// Writing of an object's retention; mode and retain-until date are never read.
            /// </summary>
            public PutObjectRetentionResponse PutObjectRetention(PutObjectRetentionRequest request) { throw new NotImplementedException(); }
            public IAsyncResult BeginPutObjectRetention(PutObjectRetentionRequest request, AsyncCallback callback, object state) { throw new NotImplementedException(); }
            public PutObjectRetentionResponse EndPutObjectRetention(IAsyncResult asyncResult) { throw new NotImplementedException(); }
            /// <summary>
            /// Replacement of an object's tag set; the tags in the request are discarded.
            /// </summary>
            public PutObjectTaggingResponse PutObjectTagging(PutObjectTaggingRequest request) { throw new NotImplementedException(); }
            public IAsyncResult BeginPutObjectTagging(PutObjectTaggingRequest request, AsyncCallback callback, object state) { throw new NotImplementedException(); }
            public PutObjectTaggingResponse EndPutObjectTagging(IAsyncResult asyncResult) { throw new NotImplementedException(); }
            /// <summary>
            /// Writing of the public access block.
            /// </summary>
            public PutPublicAccessBlockResponse PutPublicAccessBlock(PutPublicAccessBlockRequest request) { throw new NotImplementedException(); }
            public IAsyncResult BeginPutPublicAccessBlock(PutPublicAccessBlockRequest request, AsyncCallback callback, object state) { throw new NotImplementedException(); }
            public PutPublicAccessBlockResponse EndPutPublicAccessBlock(IAsyncResult asyncResult) { throw new NotImplementedException(); }
            /// <summary>
            /// SQL-style selection over an object's content throws before any event stream is
            /// opened, so the caller has nothing to dispose on this path.
            /// </summary>
            public SelectObjectContentResponse SelectObjectContent(SelectObjectContentRequest request) { throw new NotImplementedException(); }
            public IAsyncResult BeginSelectObjectContent(SelectObjectContentRequest request, AsyncCallback callback, object state) { throw new NotImplementedException(); }
            public SelectObjectContentResponse EndSelectObjectContent(IAsyncResult asyncResult) { throw new NotImplementedException(); }
            /// <summary>
            /// Object Lambda response writing. The body stream carried by the request is neither
            /// read nor disposed here, so whoever created that stream still owns it after the
            /// exception.
            /// </summary>
            public WriteGetObjectResponseResponse WriteGetObjectResponse(WriteGetObjectResponseRequest request) { throw new NotImplementedException(); }
            public IAsyncResult BeginWriteGetObjectResponse(WriteGetObjectResponseRequest request, AsyncCallback callback, object state) { throw new NotImplementedException(); }
            public WriteGetObjectResponseResponse EndWriteGetObjectResponse(IAsyncResult asyncResult) { throw new NotImplementedException(); }
            /// <summary>
            /// Endpoint resolution for a request throws instead of returning an Endpoint, so no URL
            /// or signing properties are derived through this object.
            /// </summary>
            public Endpoint DetermineServiceOperationEndpoint(AmazonWebServiceRequest request) { throw new NotImplementedException(); }
            /// <summary>
            /// Reading Config throws, so code that asks this object for its region, service URL or
            /// timeouts gets NotImplementedException instead of a configuration.
            /// </summary>
            public IClientConfig Config { get { throw new NotImplementedException(); } }
        }
    }
}
