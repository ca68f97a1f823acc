using System;
using System.Collections.Generic;
using System.IO;
using Amazon.S3;
using Amazon.S3.Model;

namespace amazon.lib.WebStorage
{
	partial class ClientS3Sharp
	{
		/// <summary>
		/// The storage client of a project (ClientFactory.External): the folder store when the
		/// project keeps its content in a local folder, else the S3 service of the configuration.
		/// </summary>
		internal static Client New(ClientConfig config, CredentialsProvider credentialsProvider, string localStoragePath)
		{
			if (!string.IsNullOrEmpty(localStoragePath))
				return new ClientS3Sharp(config, localStoragePath);
			return new ClientS3Sharp(config, credentialsProvider);
		}

		public override ResultInfo DeleteObjects(IList<string> fullKeys)
		{
			if (fullKeys.Count == 0)
				return ResultInfo.Ok;
			var request = new DeleteObjectsRequest { BucketName = config.ProjectsBucket };
			foreach (var key in fullKeys)
				request.AddKey(key);
			try
			{
				client.DeleteObjects(request);
				return ResultInfo.Ok;
			}
			catch (AmazonS3Exception e)
			{
				return new ResultInfo(Result.ClientAmazonS3Error, e.Message, e);
			}
		}

		/// <summary>
		/// Opens an object of the folder store by its "file://" link
		/// (RevisionControl.ReadLocalObjectExternal).
		/// </summary>
		internal static Stream ReadLocalObject(string destDir, string url, RevisionControl.ReadLocalObjectResult result)
		{
			var key = Uri.IsWellFormedUriString(url, UriKind.Absolute) ? new Uri(url).LocalPath : url;
			return S3Sharp.ReadLocalObject(destDir, key, result);
		}
	}
}
