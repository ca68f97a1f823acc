/*
 * Holds nested helpers of Project that sit between stored records, server data and files on disk.
 * MiscFileItem merges incoming vim.SMiscFileItem data into a local item and reports whether
 * anything that counts as a change happened. TeamUser is filled from either of two JSON shapes or
 * from SProjectTeamUser. Content resolves each content slot from subtype or index to a relative
 * path, then a full path under the project folder, then an existence check or a read stream.
 * Document keeps its description and path location per project revision in the database, writing
 * only on non-main revisions and reading revision history through joins on DocumentContent.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Data.Common;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
using SQLite;
using amazon;
using amazon.lib;
using LitJson;
using ralveto;
using vim;



namespace ralveto {
	public partial class Project : IEnumerable<ProjectEntry>, IDisposable
	{
		/// <summary>
		/// Orders strings that each hold a serialized MiscFileItem by title. Both arguments are
		/// parsed from JSON on every comparison, so a sort parses each string many times, and a
		/// malformed string fails the compare.
		/// </summary>
		public class ScreenshotComparer : System.Collections.Generic.IComparer<string>
		{
			public int Compare (string x, string y)
			{
				var val_x = JsonMapper.ToObject<Project.MiscFileItem>( x );
				var val_y = JsonMapper.ToObject<Project.MiscFileItem>( y );

				// String.Compare without a comparison type is culture-sensitive, and a null title
				// sorts before any non-null one.
				return System.String.Compare( val_x.title, val_y.title );
			}
		}

		public partial class MiscFileItem
		{
			/// <summary>
			/// Two lists match when they are the same instance or when they have the same length
			/// and equal planes at each position. Order matters: the same planes in another order
			/// do not match.
			/// </summary>
			static bool planesListEquals( List<SPlane> a, List<SPlane> b )
			{
				if (object.ReferenceEquals( a, b ))
					return true;
				else if (a == null || b == null)
					return false;
				else {
					// empty only plane lists are equal
					bool a_empty = (a == null || a.Count == 0);
					bool b_empty = (b == null || b.Count == 0);
					if (a_empty && b_empty)
						return true;
					else if (a.Count != b.Count)
						return false;
					else {
						// now assume lists are equal, find non-equal planes
						for (int i = 0; i < a.Count; i++) {
							if (!planesEquals( a[i], b[i] ))
								return false;
						}
						return true;
					}
				}
			}

			/// <summary>
			/// Section settings match only when the single-section choice and the whole plane list
			/// both agree.
			/// </summary>
			static bool sectEquals( SSections a, SSections b )
			{
				if (object.ReferenceEquals( a, b ))
					return true;
				else if (a == null || b == null)
					return false;
				else
					return a.singleSectionToUse == b.singleSectionToUse && planesListEquals( a.planes, b.planes );
			}

			/// <summary>
			/// Guid and name are compared ignoring case, and camera height and sheet position use a
			/// 0.0001 tolerance; the remaining fields must match exactly. For example, guids "AB12"
			/// and "ab12" count as equal.
			/// </summary>
			static public bool ViewpointsEqual( SViewPoint a, SViewPoint b )
			{
				if (object.ReferenceEquals( a, b ))
					return true;
				else if (a == null || b == null)
					return false;
				else
					return cam3Equals( a.camera, b.camera )
						&& string.Equals( a.guid, b.guid, StringComparison.OrdinalIgnoreCase )
						&& string.Equals( a.name, b.name, StringComparison.OrdinalIgnoreCase )
						&& a.viewType == b.viewType
						&& visGroupEquals( a.visibilityRoot, b.visibilityRoot )
						&& a.itemPosition == b.itemPosition
						&& sectEquals( a.sections, b.sections )
						&& a.changedByUser == b.changedByUser
						&& a.walkMode == b.walkMode
						&& floatEq( a.cameraHeight, b.cameraHeight, 0.0001f )
						&& a.sheetGuid == b.sheetGuid
						&& vec3Equals( a.sheetPosition, b.sheetPosition, 0.0001f )
						&& a.sheetViewPortId == b.sheetViewPortId
						&& a.owningSourceId == b.owningSourceId;
			}

			// ret true if changed or new
			public bool from( vim.SMiscFileItem sm )
			{
				// The method copies every incoming field onto this item, but only some differences
				// set changed. This lets link and date updates for sheets, tracks and views be
				// stored without being reported.
				bool changed = false;

				// The check uses the type the item held before this call, because type is
				// reassigned from sm further down. With an existing sheet created at 10:00 and
				// sm.created at 10:00 or earlier, nothing is copied and false is returned.
				if (type == FileType.Sheets && dateCreated >= sm.created) {
					// Sheets: Screen Shot model date older. skip
					return false;
				}

				// A guid that is already set is never overwritten, and an empty incoming Id leaves
				// the guid untouched.
				if (!System.String.IsNullOrEmpty( sm.Id )) {
					if (System.String.IsNullOrEmpty( guid )) {
						//---take Id
						guid = sm.Id;
						changed = true;
					}					
				}

				// An empty incoming title never clears an existing one.
				if (!System.String.IsNullOrEmpty( sm.Title ))
				if (title != sm.Title)
				{ title = sm.Title; changed = true;	}

				// The type is overwritten on every call, yet a type change alone does not count as
				// a change.
				type = getFileType( sm.type );

				if (id != sm.belbevik_id)
				{ id = sm.belbevik_id; changed = true; }

				// For sheets and tracks the new preview link is stored but not reported, so
				// relinking images there returns false unless some other field differs.
				if (previewImageLink != sm.previewImageLink)
				{
					previewImageLink = sm.previewImageLink;
					if (type != FileType.Sheets && type != FileType.Track)
						changed = true;
				}

				if (fullImageLink != sm.fullImageLink)
				{
					fullImageLink = sm.fullImageLink;
					if (type != FileType.Sheets && type != FileType.Track)
						changed = true;
				}

				if (soundLink != sm.soundLink)
				{
					soundLink = sm.soundLink;
					changed = true;
				}

				// For views and sheets a new creation date is stored silently. For a sheet this is
				// reached only when sm.created is newer than the stored date.
				if (dateCreated != sm.created)
				{
					dateCreated = sm.created;
					if (type != FileType.Views && type != FileType.Sheets)
						changed = true;
				}

				if (durationMS != sm.durationSec)
				{ durationMS = sm.durationSec; changed = true; }

				if (firstFrame != sm.firstFrame)
				{ firstFrame = sm.firstFrame; changed = true; }

                // Replacing a null viewpoint with a new one is stored but not reported; only a
                // replacement of an existing viewpoint sets changed.
                if (!ViewpointsEqual( viewpoint, sm.viewpoint ))
				{
					if (viewpoint != null)
						changed = true;
					viewpoint = sm.viewpoint;
				}

				return changed;	
			}

			#region content methods
			
			/// <summary>
			/// Maps the local file type to the transfer enum; any type without its own case becomes
			/// Unknown.
			/// </summary>
			private SMiscFileItem.TypeEnum getSType( Project.FileType type )
			{
				switch (type) {
					case FileType.Screenshot: return SMiscFileItem.TypeEnum.Screenshot;
					case FileType.Track: return SMiscFileItem.TypeEnum.Track;
					case FileType.Sheets: return SMiscFileItem.TypeEnum.Sheet;
					case FileType.Views: return SMiscFileItem.TypeEnum.Viewpoint;
					default: return SMiscFileItem.TypeEnum.Unknown;
				}
			}

			#endregion

			/// <summary>
			/// Builds the transfer object from this item. The creation time comes from the
			/// argument, not from dateCreated, so the caller decides which timestamp is sent.
			/// </summary>
			public SMiscFileItem create( DateTime created )
			{
				var entry = new SMiscFileItem();
				entry.type = getSType( type );
				entry.Id = guid;
				entry.Title = title;
				entry.belbevik_id = id;
				entry.previewImageLink = previewImageLink;
				entry.fullImageLink = fullImageLink;
				entry.soundLink = soundLink;
				entry.created = created;
				entry.durationSec = durationMS;
				entry.firstFrame = firstFrame;
				entry.viewpoint = viewpoint;

				return entry;
			}


			/// <summary>
			/// Views, and screenshots with a negative id, are written as only title, guid and id.
			/// Every other item is serialized whole through JsonMapper. For example, a screenshot
			/// with id -1 yields just those three keys.
			/// </summary>
			public string ToBriefJson()
			{
				if (type == FileType.Views || (type == FileType.Screenshot && id < 0)) {
					JsonData json = new JsonData();
					json["title"] = title;
					json["guid"] = guid;
					json["id"] = id;
					return JsonMapper.ToJson( json );
				}
				else
					return JsonMapper.ToJson( this );
			}

			public override string ToString()
			{
				// Example output for a view with guid "g1" and id 7: "Views [g1] 7".
				return string.Format( "{0} [{1}] {2}", type, guid, id );
			}
		}

		/// <summary>
		/// Read-only descriptor for one kind of item: its type, folder, file and thumbnail
		/// extensions, whether it is a misc file, whether it needs a thumbnail, and the change flag
		/// to raise for it. Every field is set once in the constructor.
		/// </summary>
		protected struct ItemInfo
		{
			public readonly FileType Type;
			public readonly string Dir;
			public readonly bool IsMiscFile;
			public readonly bool NeedThumbnail;
			public readonly ChangesFlags changesFlag;
			public readonly string thumbExt;

			public readonly string Ext;

            public ItemInfo( FileType type, string dir, bool isMiscFile, bool needThumbnail, ChangesFlags changesFlag, string ext, string thumbExt )
			{
				Type = type;
				Dir = dir;
				IsMiscFile = isMiscFile;
				NeedThumbnail = needThumbnail;
				this.changesFlag = changesFlag;
				this.thumbExt = thumbExt;

				Ext = ext;
			}
		}

		public partial class TeamUser
		{
			public string AvatarUrl { get; private set; }

			public string FirstName { get; private set; }

			public string LastName { get; private set; }

			public int UserId { get; private set; }

			public int MemberId { get; private set; }

			public string EMail { get; private set; }

			/// <summary>
			/// Joins the names with one space and drops a missing part. For example, FirstName
			/// "Ann" with an empty LastName gives "Ann", and both empty give an empty string.
			/// </summary>
			public string FullName
			{
				get {
					if (string.IsNullOrEmpty( FirstName ) && string.IsNullOrEmpty( LastName ))
						return string.Empty;
					else if (string.IsNullOrEmpty( FirstName ))
						return LastName;
					else if (string.IsNullOrEmpty( LastName ))
						return FirstName;
					else
						return FirstName + " " + LastName;
				}
			}

			public int AccessLevel { get; private set; }

			public bool Invited { get; private set; }

			/// <summary>
			/// Same value as Invited under another name.
			/// </summary>
			public bool Pending { get { return Invited; } }

			public bool Suspended { get; private set; }

			public vim.UserInfo.UserRole Role { get; private set; }

			public int AccessRoleId { get; private set; }

			/// <summary>
			/// Access level 4 is the only value treated as owner.
			/// </summary>
			public bool IsOwner { get { return (AccessLevel == 4); } }

			/// <summary>
			/// An AccessRoleId of zero, the default when JSON gives no accessRole id, means the
			/// user is not in the project team.
			/// </summary>
			public bool InProjectTeam { get { return (AccessRoleId != 0); } }

			/// <summary>
			/// The JSON constructor starts UserId at -1, so a user whose JSON held no id, or who is
			/// still only invited, is not valid. The email-only constructor leaves UserId at 0,
			/// which passes this check.
			/// </summary>
			public bool IsValid()
			{
				return UserId != -1 && !Invited;
			}

			/// <summary>
			/// Writes eight fields into the given object and returns that same object so the call
			/// can be chained. Suspended, Role and AccessRoleId are not written.
			/// </summary>
			public SProjectTeamUser to( SProjectTeamUser u )
			{
				u.avatar = AvatarUrl;
				u.firstname = FirstName;
				u.lastname = LastName;
				u.id = UserId;
				u.email = EMail;
				u.accesslevel = AccessLevel;
				u.invited = Invited;
				u.member_id = MemberId;

				return u;
			}

			/// <summary>
			/// Copies every property from u, including Suspended, Role and AccessRoleId, so a copy
			/// made through it matches the source under Equals.
			/// </summary>
			public void set( Project.TeamUser u )
			{
				AvatarUrl = u.AvatarUrl;
				FirstName = u.FirstName;
				LastName = u.LastName;
				UserId = u.UserId;
				EMail = u.EMail;
				AccessLevel = u.AccessLevel;
				Invited = u.Invited;
				MemberId = u.MemberId;
				Suspended = u.Suspended;
				Role = u.Role;
				AccessRoleId = u.AccessRoleId;
			}

			public TeamUser( string EMail )
			{
				this.EMail = EMail;
			}

			public TeamUser( Project.TeamUser u )
			{
				set( u );
			}

			/// <summary>
			/// Role and AccessRoleId stay at their defaults here because SProjectTeamUser supplies
			/// no value for them in this mapping.
			/// </summary>
			public TeamUser( SProjectTeamUser u )
			{
				AvatarUrl = u.avatar;
				FirstName = u.firstname;
				LastName = u.lastname;
				UserId = u.id;
				EMail = u.email;
				AccessLevel = u.accesslevel;
				Invited = u.invited;
				MemberId = u.member_id;
				Suspended = u.suspended;
			}

			/// <summary>
			/// Reads the nested user object of a team entry. Any key that is missing leaves its
			/// property unchanged, and the email is lowercased so later string comparisons do not
			/// depend on case.
			/// </summary>
			void ParseUserData( JsonData data )
			{
				string s;
				int i;
				if (data.TryGetValue( "id", out i ))
					UserId = i;
				if (data.TryGetValue( "email", out s ))
					EMail = s.ToLowerInvariant();
				if (data.TryGetValue( "firstname", out s ))
					FirstName = s;
				if (data.TryGetValue( "lastname", out s ))
					LastName = s;
				if (data.TryGetValue( "avatar", out s ))
					AvatarUrl = s;
				bool b;
				// The server reports "activated"; an account that is not activated is stored as
				// invited.
				if (data.TryGetValue( "activated", out b ))
					Invited = !b;
				if (data.TryGetValue( "frozen", out b ))
					Suspended = b;
			}

			/// <summary>
			/// Accepts two JSON shapes. A team membership holds a "user" object, and its own "id"
			/// is the membership id. A search result is flat, with the user id under "id". A null
			/// data object yields a user with both ids at -1.
			/// </summary>
			public TeamUser( JsonData data )
			{
				UserId = -1;
				MemberId = -1;
				if (data != null) {
					string s;
					int i;
					bool active;
					JsonData iter;
					if (data.TryGetValue( "user", out iter )) {
						// team
						ParseUserData( iter );
						if (data.TryGetValue( "id", out i ))
							MemberId = i;
						// Role codes above 5 fall back to 0 before the cast. For example, a role
						// of 9 becomes role 0.
						if (data.TryGetValue( "role", out i )) {
							if (i > 5)
								i = 0;
							Role = (vim.UserInfo.UserRole)i;
						}
						if (data.TryGetValue( "access", out i ))
							AccessLevel = i;
						JsonData accessRole;
						if (data.TryGetValue( "accessRole", out accessRole )) {
							if (accessRole.TryGetValue( "id", out i ))
								AccessRoleId = i;
						}
					}
					else {
						// search user
						iter = data;
						if (data.TryGetValue( "avatar", out s ))
							AvatarUrl = s;
						if (data.TryGetValue( "firstname", out s ))
							FirstName = s;
						if (data.TryGetValue( "lastname", out s ))
							LastName = s;
						if (data.TryGetValue( "id", out i ))
							UserId = i;
						if (data.TryGetValue( "member_id", out i ))
							MemberId = i;
						if (data.TryGetValue( "email", out s ))
							EMail = s.ToLowerInvariant();
						if (iter.TryGetValue( "accesslevel", out i ))
							AccessLevel = i;
						// In the flat shape "invited" is read directly, unlike the team shape,
						// which inverts "activated".
						if (iter.TryGetValue( "invited", out active ))
							Invited = active;
					}
				}
			}

			/// <summary>
			/// Two users are equal when avatar, names, email, both ids, access level, invited flag,
			/// role and access role id all match; string fields compare case-sensitively.
			/// </summary>
			public override bool Equals( object obj )
			{
				if (object.ReferenceEquals( obj, this ))
					return true; 
				else if (!(obj is Project.TeamUser))
					return false;
				else {
					var u = (Project.TeamUser)obj;

					if (!string.Equals( AvatarUrl, u.AvatarUrl ))
						return false;
					else if (!string.Equals( FirstName, u.FirstName ))
						return false;
					else if (!string.Equals( LastName, u.LastName ))
						return false;
					else if (!string.Equals( EMail, u.EMail ))
						return false;
					else if (UserId != u.UserId)
						return false;
					else if (AccessLevel != u.AccessLevel)
						return false;
					else if (Invited != u.Invited)
						return false;
					else if (MemberId != u.MemberId)
						return false;
					else if (Role != u.Role)
						return false;
					else if (AccessRoleId != u.AccessRoleId)
						return false;
					return true;
				}
			}

			public override int GetHashCode()
			{
				return base.GetHashCode();
			}
		}


		/// <summary>
		/// Counters for a pass over content items, printed only for logging.
		/// </summary>
		private struct contentNumInfo
		{
			internal int skipped_empty;
			internal int skipped_zenrovex;
			internal int moved;
			internal int exists;
			/// <summary>
			/// Only counters above zero are printed, and every counter after the first starts with
			/// a space. For example, moved 2 and exists 1 give " moved: 2 exists: 1"; all zeros
			/// give an empty string.
			/// </summary>
			public override string ToString ()
			{
				var sb = new System.Text.StringBuilder();
				if (skipped_empty > 0) { sb.Append( "skipped_empty: "); sb.Append( skipped_empty ); }
				if (skipped_zenrovex > 0) { sb.Append( " skipped_zenrovex: "); sb.Append( skipped_zenrovex ); }
				if (moved > 0) { sb.Append( " moved: "); sb.Append( moved ); }
				if (exists > 0) { sb.Append( " exists: "); sb.Append( exists ); }
				return sb.ToString();
			}
		}

		/// <summary>
		/// Base for stored content. A subclass supplies commonPath, Pathes and
		/// contentSubtypeByIndx. With the defaults here there are no slots and every path is null,
		/// so existence checks return false and streams are null.
		/// </summary>
		public abstract class Content : IContent
		{
			public Project project { get; protected set; }

			public int revision_id { get; set; }
			public int content_id { get; protected set; }

			/// <summary>
			/// Folder of the revision branch. It is used as a path prefix unless a call passes its
			/// own branchFolder.
			/// </summary>
			protected string branch_folder;

			public bool isPart { get; protected set; }

			public Content( Project project ) { this.project = project; }

			protected virtual string commonPath( ContentSubtype subtype ) { return null; }

			/// <summary>
			/// An explicit branchFolder wins over the stored one. For example, a null argument, a
			/// stored "b1" and the path "img/a.png" give the normalised "b1/img/a.png". Passing an
			/// empty string leaves the path without a branch prefix.
			/// </summary>
			protected virtual string localPath( string path, string branchFolder = null )
			{
				if (String.IsNullOrEmpty( path ))
					return null;
				if (branchFolder != null)
					path = Path.Combine( branchFolder, path );
				else if (!String.IsNullOrEmpty( branch_folder ))
					path = Path.Combine( branch_folder, path );

				return Utils.PathNormalise( path );
			}

			protected virtual string fullLocalPath( string localPath )
			{
				if (System.String.IsNullOrEmpty( localPath ))
					return null;
				return Path.Combine( project.Prj4_FolderPath(), localPath );
			}
			protected virtual bool isLocalExist( string fullLocalPath )
			{
				if (string.IsNullOrEmpty( fullLocalPath ))
					return false;

				return System.IO.File.Exists( fullLocalPath );
			}

			/// <summary>
			/// Opens the file read-only while letting others read it too; the caller owns and must
			/// dispose the stream. A missing file makes FileStream throw rather than return null.
			/// </summary>
			protected virtual Stream getStream( string fullLocalPath )
			{
				if (string.IsNullOrEmpty( fullLocalPath ))
					return null;

				return new FileStream( fullLocalPath, FileMode.Open, FileAccess.Read, FileShare.Read );
			}

			public virtual string LocalPath( ContentSubtype subtype, string branchFolder = null ) { return localPath( commonPath( subtype ), branchFolder ); }
			public virtual string FullLocalPath( ContentSubtype subtype = ContentSubtype.Preview, string branchFolder = null ) { return fullLocalPath( LocalPath( subtype, branchFolder ) ); }

			public virtual string CloudPath( ContentSubtype subtype ) { return commonPath( subtype ); }

			public virtual bool IsLocalExist( ContentSubtype subtype = ContentSubtype.Preview, string branchFolder = null ) { return isLocalExist( FullLocalPath( subtype, branchFolder ) ); }

			public virtual Stream GetStream( ContentSubtype subtype, string branchFolder = null ) { return getStream( FullLocalPath( subtype, branchFolder ) ); }

			/// <summary>
			/// NumElems is the marker for "no subtype at this index"; every ByIndex method checks
			/// for it before doing anything.
			/// </summary>
			protected virtual ContentSubtype contentSubtypeByIndx( int indx ) { return ContentSubtype.NumElems; }
			/// <summary>
			/// Linear search over the slots; -1 means the subtype has no slot in this content.
			/// </summary>
			public virtual int GetIndexBySubtype( ContentSubtype subtype )
			{
				var size = Pathes();
				for (int i = 0; i < size; i++) {
					if (subtype == contentSubtypeByIndx( i ))
						return i;
				}
				return -1;
			}

			public virtual int Pathes() { return 0; }

			public virtual string LocalPathByIndex( int indx, string branchFolder = null )
			{
				var subtype = contentSubtypeByIndx( indx );
				if (subtype == Project.ContentSubtype.NumElems)
					return null;

				return LocalPath( subtype, branchFolder );
			}

			public virtual string FullLocalPathByIndex( int indx, string branchFolder = null )
			{
				var subtype = contentSubtypeByIndx( indx );
				if (subtype == Project.ContentSubtype.NumElems)
					return null;

				return FullLocalPath( subtype, branchFolder );
			}

			public virtual bool IsLocalExistByIndex( int indx, string branchFolder = null )
			{
				var subtype = contentSubtypeByIndx( indx );
				if (subtype == Project.ContentSubtype.NumElems)
					return false;

				return IsLocalExist( subtype, branchFolder );
			}

			public virtual Stream GetStreamByIndex( int indx, string branchFolder = null )
			{
				var subtype = contentSubtypeByIndx( indx );
				if (subtype == Project.ContentSubtype.NumElems)
					return null;

				return GetStream( subtype, branchFolder );
			}

			public virtual string CloudPathByIndex( int indx )
			{
				var subtype = contentSubtypeByIndx( indx );
				if (subtype == Project.ContentSubtype.NumElems)
					return null;

				return CloudPath( subtype );
			}

			public virtual vim.ItemLocation GetLocation( int indx ) { return null; }
			public virtual bool IsEmpty( int indx ) { return false; }
			public virtual bool UpdateLocation( int indx, vim.ItemLocation location ) { return false; }

			public virtual bool IsLocalEquals( byte[] otherLocation ) { return false; }


			/// <summary>
			/// The index may be -1 when the subtype has no slot; an override of the index method
			/// must accept that value.
			/// </summary>
			public virtual bool IsZENROVEXLink( Project.ContentSubtype subtype )
			{
				var index = GetIndexBySubtype( subtype );
				return IsZENROVEXLinkByIndex( index );
			}

			public virtual bool IsZENROVEXLinkByIndex( int indx )
			{
				return false;
			}

			public virtual Project.ZENROVEXLink GetZENROVEXLink( Project.ContentSubtype subtype )
			{
				var indx = GetIndexBySubtype( subtype );
				return GetZENROVEXLinkByIndex( indx );
			}

			public virtual Project.ZENROVEXLink GetZENROVEXLinkByIndex( int indx )
			{
				return null;
			}

			public virtual void Delete( string branchFolder = null )
			{
				var size = Pathes();
				for (int i = 0; i < size; i++) {
					// Empty slots and ZENROVEX links are skipped, so shared linked files are never
					// deleted; a failure to delete one file is logged and the loop goes on.
					if (IsEmpty( i ) || IsZENROVEXLinkByIndex(i))
						continue;

					try {
                        File.Delete( FullLocalPathByIndex( i, branchFolder ) );
					}
					catch (Exception e) {
						Log.Write( e.ToString() );
					}
				}
			}

			/// <summary>
			/// Packs the revision id, content id, branch folder and part flag into the database
			/// record. The setter restores them, which is how stored rows are loaded back into a
			/// content object.
			/// </summary>
			public virtual ralveto.db.Responce responce 
			{ 
				// for database
				get { 
					var qr = new ralveto.db.Responce();
					qr.project_revision_id = revision_id;
					qr.content_id = content_id;
					qr.branch_folder = branch_folder;
					qr.isPart = isPart;

					return qr;
				} 
				set { 
					revision_id = value.project_revision_id;
					content_id = value.content_id;
					branch_folder = value.branch_folder;
					isPart = value.isPart;
				}
			}
		}

		/// <summary>
		/// One transfer job: the cloud source path, the local target path, the item location, and
		/// the content it belongs to.
		/// </summary>
		public class RequestContentItem
		{
			public string cloudPath;
			public string localPath; // direction for save
			public vim.ItemLocation location;
			public IContent content;
		}

		/// <summary>
		/// Content with exactly one slot, index 0, whose file name comes from a serialized
		/// vim.ItemLocation and not from commonPath.
		/// </summary>
		public class ItemContent : Content
		{
			private vim.ItemLocation location;
			/// <summary>
			/// Extra folder placed between the branch folder and the file name, giving
			/// branch/prefix/file.
			/// </summary>
			private string folder_prefix;

			public override int Pathes() { return 1;	}

			public override bool IsEmpty( int indx )
			{
				if (indx != 0)
					return true;

				// A missing location counts as empty.
				return location == null || string.IsNullOrEmpty( location.file_name );
			}

			/// <summary>
			/// Applies the prefix first and then lets the base add the branch folder. With the
			/// prefix "items", the stored branch "b1" and the file "x.bin", the result is
			/// "b1/items/x.bin".
			/// </summary>
			protected override string localPath( string path, string branchFolder = null )
			{
				if (path == null)
					return null;

				string rel_path = path;
				if (!System.String.IsNullOrEmpty( folder_prefix ))
					rel_path = Path.Combine( folder_prefix, path ); 

				return base.localPath( rel_path, branchFolder );
			}

			#region override from base

			/// <summary>
			/// Indexes other than 0 give null. Index 0 reads location.file_name, so a location must
			/// have been set before this is called.
			/// </summary>
			public override string LocalPathByIndex( int indx, string branchFolder = null )
			{
				if (indx != 0)
					return null;

				return localPath( location.file_name, branchFolder );
			}

			public override string FullLocalPathByIndex( int indx, string branchFolder = null ) { return fullLocalPath( LocalPathByIndex( indx, branchFolder ) ); }

			public override bool IsLocalExistByIndex( int indx, string branchFolder = null ) { return isLocalExist( FullLocalPathByIndex( indx, branchFolder ) ); }

			public override Stream GetStreamByIndex( int indx, string branchFolder = null ) { return getStream( FullLocalPathByIndex( indx, branchFolder ) ); }

			/// <summary>
			/// Passing null still lets the base apply the stored branch_folder, so the cloud path
			/// has the same relative form as the local path.
			/// </summary>
			public override string CloudPathByIndex( int indx ) { return LocalPathByIndex( indx, null ); }

			public override vim.ItemLocation GetLocation( int indx )
			{
				if (indx != 0)
					return null;

				return location;
			}

			/// <summary>
			/// The new location replaces the one in memory before the database write, and stays
			/// replaced even if the commit fails. The row is looked up by content_id, and First
			/// expects that row to exist.
			/// </summary>
			public override bool UpdateLocation( int indx, vim.ItemLocation location )
			{
				if (indx != 0)
					return false;

				this.location = location;

				// make changes into database
				var res = project.try_transaction_commit( ( setc ) => {
					// The responce getter serializes the location that was just assigned, and only
					// that serialized location is written to the row.
					var dbres = responce;
					var table = setc.Table<ralveto.db.Content>();
					var entry = table.Where( row => row.id == this.content_id ).First();
					entry.location = dbres.location;
					setc.Update( entry );
					return ResultInfo.Ok;
				} );

				return res.res == Result.Ok;
			}

			/// <summary>
			/// Null bytes are compared as a null location. Bytes that cannot be deserialized are
			/// logged and count as not equal.
			/// </summary>
			public override bool IsLocalEquals( byte[] otherLocation )
			{
				vim.ItemLocation otherLoc = null;
				if (otherLocation != null) {
					try {
						otherLoc = vim.ItemLocation.Deserialize( otherLocation );
					}
					catch (Exception e) {
						Log.Write( e.ToString() );
						return false;
					}
				}

				return vim.ItemLocation.IsLocalEquals( location, otherLoc );
			}

			#endregion

			/// <summary>
			/// The location travels as serialized bytes. A null location leaves the record's
			/// location unset, and a record without one leaves the current location in place.
			/// </summary>
			public override ralveto.db.Responce responce 
			{ 
				get { 
					var qr = base.responce;
					if (location != null)
						qr.location = vim.ItemLocation.SerializeToBytes( location ); 

					return qr;
				} 

				set { 
					base.responce = value;
					if (value.location != null)
						location = vim.ItemLocation.Deserialize( value.location );
				}
			}

			/// <summary>
			/// Sets the prefix before applying the record, so that paths built afterwards already
			/// include it.
			/// </summary>
			public ItemContent( Project project, ralveto.db.Responce responce, string folder_prefix = null ) : this( project, folder_prefix ) { this.responce = responce; }
			public ItemContent( Project project, string folder_prefix = null ) : base( project ) { this.folder_prefix = folder_prefix; }
		}

		public abstract partial class Document : IDocument
		{
			public Project project { get; private set; }

			public int id { get; protected set; }
			protected string uuid { get; set; }
			public string external_uuid { get; protected set; }

			public virtual string UUID { get { return external_uuid; } }
			public virtual bool IsPart { get; protected set; }

			public virtual string author { get; protected set; }
			public virtual System.DateTime created { get; protected set; }

			/// <summary>
			/// Marks a document deleted in this session only; it is not read back from the
			/// database.
			/// </summary>
			public bool removed { get; set; } // only for session when data removed

			public List<string> path { get; protected set; }
			public List<string> tags { get; set; }
			public vim.ObjectDescripData desc { get; set; }

			/// <summary>
			/// Location bytes last loaded or saved. SaveChanges and IsChanged compare the current
			/// responce against them to detect edits.
			/// </summary>
			protected byte[] path_location_origin { get; set; }
			public ralveto.db.DocumentContentSubType path_sub_type { get; protected set; }
			protected int path_revision_id { get; set; }

			/// <summary>
			/// A null value removes the key and any other value adds or replaces it; an empty key
			/// is ignored. Every other call ends with SaveChanges, so each edit may write to the
			/// database at once.
			/// </summary>
			public void SetDesc( string key, string value )
			{
				if (string.IsNullOrEmpty( key ))
					return;

				if (value != null) {
					// add key if not already exists
					if (desc == null)
						desc = new ObjectDescripData();
					if (desc.descriptions == null) 
						desc.descriptions = new List<EntryStringString>();
					var d = desc.descriptions.Find( item => item.key == key );
					if (d != null)
						d.value = value;
					else
						desc.descriptions.Add( new EntryStringString() { key = key, value = value } );
				}
				else 
				{
					// remove key if exists
					if (desc != null && desc.descriptions != null) {
						var i = desc.descriptions.FindIndex( item => item.key == key );
						if (i >= 0) 
							desc.descriptions.RemoveAt( i );
					}
				}

				SaveChanges();
			}

			public string GetDesc( string key )
			{
				if (desc == null || desc.descriptions == null || string.IsNullOrEmpty( key ))
					return null;

				var item = desc.descriptions.Find( it => it.key == key );
				if (item == null)
					return null;

				return item.value;
			}

			public virtual IContent Body { get { return null;  } }

			public virtual bool Remove() 
			{ 
				return project.removeDocument( id, this ); 
			}

			/// <summary>
			/// Writes are refused while the current revision is main, so edits only land in a
			/// branch revision. The document's existing content row is updated if it belongs to the
			/// current revision. Otherwise a new row is inserted for this revision, keeping the old
			/// sub type so earlier revisions stay intact.
			/// </summary>
			protected bool saveChangesDocumentContent(ralveto.db.DocumentContentType content_type, ralveto.db.Responce res)
			{
				// return true if succeses
				if (project.CurrentProjectRevIsMain())
					return false;

				var res_tr = project.try_transaction_commit( ( setc ) => {
					var resp = project.queryDocumentContent( id, content_type, null );
					if (resp.project_revision_id == project.currentProjectRev.id) {
						// entry for current revision exists - update
						var table = setc.Table<ralveto.db.DocumentContent>();
						var entry = table.Where( row => row.id == resp.content_id ).First();
						entry.location = res.location;
						setc.Update( entry );
					} else {
						// entry for current revision not exists - create
						var entry = new ralveto.db.DocumentContent();
						// The "N" format gives 32 hex digits without hyphens.
						entry.uuid = Guid.NewGuid().ToString( "N" );
						entry.type = content_type;
						entry.sub_type = resp.sub_type;
						entry.document_id = id;
						entry.project_revision_id = project.currentProjectRev.id;
						entry.location = res.location;

						setc.Insert( entry );
					}

					return ResultInfo.Ok;
				} );

                return res_tr.res == Result.Ok;
			}

			/// <summary>
			/// Returns false both when nothing changed and when the write was refused or failed.
			/// Only a successful write moves the saved baseline and notifies the project cache.
			/// </summary>
			public virtual bool SaveChanges()
			{
				ralveto.db.Responce res = responce;
				if (Utils.IsEquals( path_location_origin, res.location ))
					return false; // no change

				// make changes into database
                var ret = saveChangesDocumentContent( ralveto.db.DocumentContentType.path, res);
				if (ret) {
					path_location_origin = res.location;

                    // Current DocumentContent's projectRevId is saved to prevent overwritting when loading more recent revision in SelectRevision()
					path_revision_id = project.currentProjectRev.id;

					// notify project
					project.documentsCacheChange( UUID, this, DocumentChange.Field.Path, true );
				}
				
				return ret;
			}

			public virtual bool IsChanged()
			{
				ralveto.db.Responce res = responce;
				return (! Utils.IsEquals( path_location_origin, res.location ));
			}

            /// <summary>
            /// Revisions of each content row the document uses. The base has only the path content;
            /// subclasses with more parts add their ids.
            /// </summary>
            protected virtual List<int> getContentRevisionIds() 
			{
				var l = new List<int>();
				l.Add( path_revision_id );
				return l;
			}

			public List<int> GetContentRevisionIds() { return getContentRevisionIds(); }

			/// <summary>
			/// Picks the revision with the highest number among the content revisions, and on equal
			/// numbers a non-main branch wins. For example, revision 3 main and revision 3 viewer
			/// give the viewer one. An empty id list gives null. A rollback transaction is used
			/// because this only reads.
			/// </summary>
			public ralveto.db.ProjectRev Revision()
			{
				var lst = getContentRevisionIds();
				ralveto.db.ProjectRev max = null;

				project.try_transaction_rollback( ( setc ) =>
				{
					foreach (int id in lst) {
						var entry = setc.Table<ralveto.db.ProjectRev>().Where( row => row.id == id ).First();
						if (max == null) {
							max = entry;
						} else {
							if (entry.number > max.number) {
								max = entry;
							} else if (entry.number == max.number) {
								if (entry.branch_type != ralveto.db.ProjectBranchType.main)
									max = entry;
							}
						}
					}
					return ResultInfo.Ok;
				} );

				return max;
			}

			/// <summary>
			/// Lists each distinct revision, up to the current revision number, that has any
			/// DocumentContent row for this document.
			/// </summary>
			public virtual List<ralveto.db.ProjectRev> Revisions()
			{
				List<ralveto.db.ProjectRev> ret = new List<ralveto.db.ProjectRev>();
				project.try_transaction_rollback( ( setc ) =>
				{
					var current = project.currentProjectRev;
					List<ralveto.db.ProjectRev> list = setc.Query<ralveto.db.ProjectRev>( "SELECT DISTINCT pr.id AS id, pr.uuid AS uuid, pr.branch_type AS branch_type, pr.branch_folder AS branch_folder, pr.number AS number, pr.author AS author, pr.created AS created, pr.notes AS notes, pr.description as description, pr.project_version AS project_version, pr.home_viewpoint_uuid AS home_viewpoint_uuid FROM DocumentContent dc INNER JOIN Document d ON dc.document_id == d.id INNER JOIN ProjectRev pr ON dc.project_revision_id == pr.id WHERE pr.number <= ? AND d.id == ? ", current.number, id );
					foreach (var value in list) {
						ret.Add( value );
					}
					return ResultInfo.Ok;
				} );

				return ret;
			}

			/// <summary>
			/// Same query as above, limited to content rows of the given type.
			/// </summary>
			public virtual List<ralveto.db.ProjectRev> Revisions( ralveto.db.DocumentContentType documentContentType )
			{
				List<ralveto.db.ProjectRev> ret = new List<ralveto.db.ProjectRev>();

				project.try_transaction_rollback( ( setc ) =>
				{
					var current = project.currentProjectRev;
					List<ralveto.db.ProjectRev> list = setc.Query<ralveto.db.ProjectRev>( "SELECT DISTINCT pr.id AS id, pr.uuid AS uuid, pr.branch_type AS branch_type, pr.branch_folder AS branch_folder, pr.number AS number, pr.author AS author, pr.created AS created, pr.notes AS notes, pr.description as description, pr.project_version AS project_version, pr.home_viewpoint_uuid AS home_viewpoint_uuid FROM DocumentContent dc INNER JOIN Document d ON dc.document_id == d.id INNER JOIN ProjectRev pr ON dc.project_revision_id == pr.id WHERE pr.number <= ? AND d.id == ? AND dc.type == ? ", current.number, id, documentContentType );
					foreach (var value in list) {
						ret.Add( value );
					}
					return ResultInfo.Ok;
				} );

				return ret;
			}

			public virtual IDocument SelectRevision( ralveto.db.ProjectRev revision )
			{
				return null;
			}

			/// <summary>
			/// Only checks whether a restore is allowed: the target must be a main revision that is
			/// not the current one, and the current revision must not be main. It restores nothing
			/// itself.
			/// </summary>
			public virtual bool RestoreRevision( ralveto.db.ProjectRev revision )
			{
				if (revision.branch_type != ralveto.db.ProjectBranchType.main)
					return false;

				// can't restore current revision
				if (revision.id == project.currentProjectRev.id)
					return false;

				if (project.CurrentProjectRevIsMain())
					return false;

				return true;
			}

			/// <summary>
			/// Works only on a viewer branch. It deletes this document's content rows stored for
			/// the current revision, and after a successful commit calls the UpdateAfterSynk hook
			/// so the document can reload the older state.
			/// </summary>
			public virtual bool RemoveViewerRevision()
			{
				if (project.currentProjectRev.branch_type != ralveto.db.ProjectBranchType.viewer)
					return false;

				var restr = project.try_transaction_commit( ( setc ) => 
				{
					ralveto.db.ProjectRev current = project.currentProjectRev;
					var table = setc.Table<ralveto.db.DocumentContent>();
					var list = table.Where( row => row.document_id == id && row.project_revision_id == current.id );
					if (list != null) {
						foreach (var entry in list) {
							setc.Delete<ralveto.db.DocumentContent>( entry.id );
						}
					}

					return ResultInfo.Ok;
				} );

				if (restr.IsOk)
					UpdateAfterSynk();

				return restr.IsOk;
			}

			/// <summary>
			/// Hook for subclasses to refresh after their stored rows change; the base does
			/// nothing.
			/// </summary>
			public virtual void UpdateAfterSynk()
			{
			}
		}
	}
}
