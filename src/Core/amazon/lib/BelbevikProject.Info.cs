/*
 * Plain data classes for project metadata: an author, a revision and a project header.
 * BelbevikProjectInfo records its preview links at construction, sets an expiry 120 minutes after
 * that moment, and keeps the current user's token from that same moment. Its static helpers read a
 * project header through BelbevikProject.GetHeader and return the header's access level, or
 * UserHelper.NoAccessValue when the lookup result is not Result.Ok.
 */
using System;
using System.Net.Sockets;
using System.Collections.Generic;
using ralveto;
using vim;
using static ralveto.Utils;
using Newtonsoft.Json;


namespace amazon.lib
{
	public class Author
	{
		public string fullName;
		public int id;
	}

	public class ProjectRevision
	{
		/// <summary>
		/// Starts at -1 until a revision number is assigned.
		/// </summary>
		public int number = -1;
		public long size;

		public DateTime date;
		public string description;

		public Author author = new Author();

		public RevisionDesc desc;
		public RevisionDesc4 desc4;

		/// <summary>
		/// Uses desc.size when it is positive; otherwise it falls back to two thirds of size with
		/// integer division. For example, a size of 300 gives 200, and a size of 100 gives 66.
		/// </summary>
		public long RevisionSize { get { return desc.size > 0 ? desc.size : 2 * size / 3; } }
	}


	public class BelbevikProjectInfo
	{
		public string creator;
		public string bucketName;
		public string uuid;
		public string Name;
		public string abbreviate;
		public ProjectAccess accessLevel;
		public ProjectRevision revision = new ProjectRevision();

		public string localStorage;

		public int viewpoint = -1;

		public const int lifeTimeMinutes = 120;
		public int license_id;
		public UserInfo.UserRole license_role;
		public int memberLicenseId = -1;
		public List<ProjectRevision> revisions;

		public bool suspended;
		public bool archived;

		public SPermissions Permisions;

		public List<string> markerTags;
		public ProjectExternalLinks ExternalLinks;

		public BelbevikProjectInfo(string preview, string smallPreview)
		{
			PreviewLink = preview;
			SmallPreviewLink = smallPreview;
			// Local time taken once at construction; nothing in this class moves the expiry later.
			Expired = DateTime.Now.AddMinutes(lifeTimeMinutes);
			// Snapshot of the token at construction time; it is null when no user is signed in.
			UserToken = UserInfo.CurrentUser == null ? null : UserInfo.CurrentUser.Token;
		}

		public string PreviewLink
		{
			get; private set;
		}
		public string SmallPreviewLink
		{
			get; private set;
		}

		public DateTime Expired
		{
			get; private set;
		}

		public string UserToken
		{
			get; private set;
		}

		public static ProjectAccess GetAccessLevel(ProjectReference reference)
		{
			BelbevikProjectInfo project;
			if (BelbevikProject.GetHeader(reference, out project).res == Result.Ok)
			{
				return project.accessLevel;
			}
			return UserHelper.NoAccessValue;
		}

		public static ProjectAccess GetAccessLevel(ProjectReference reference, out bool suspended, out bool archived)
		{
			// Both flags stay false when the header lookup fails, so callers get NoAccessValue
			// with no suspended or archived state.
			suspended = false;
			archived = false;
			BelbevikProjectInfo project;
			if (BelbevikProject.GetHeader(reference, out project).res == Result.Ok)
			{
				suspended = project.suspended;
				archived = project.archived;
				return project.accessLevel;
			}
			return UserHelper.NoAccessValue;
		}
	}
}
