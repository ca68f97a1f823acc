/*
 * Keeps a cache of markers on a pluggable storage backend and reconciles local edits with server
 * responses. Storage defines the backend contract with do-nothing defaults. FolderStorage maps
 * entries to files under a per-bucket cache folder, and ZipStorage keeps them under a prefix
 * inside a project zip. For both backends, snapshot images are written to and read from the disk
 * cache folder, and missing files are extracted from the zip on demand. OperationExec applies a
 * local operation to the cached markers at once and appends it to the log; OperationComplete later
 * merges the server's answer, records errors and removes the operation from that log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;


namespace vim
{
	public partial class MarkerAPI
	{
		public partial class Cache
		{
			#region Storage

			/// <summary>
			/// Base backend in which every member is a no-op or returns null, so a bare Storage
			/// acts as an empty store that discards writes; subclasses override what they support.
			/// </summary>
			public class Storage
			{
				/// <summary>
				/// Per-instance lock object; ZipStorage replaces it with the zip file's monitor so
				/// marker access and zip updates serialize on one object.
				/// </summary>
				protected object updateMonitor = new object();
				public virtual object UpdateMonitor => updateMonitor;

				/// <summary>
				/// Returns marker directory names relative to the backend root; null stands for
				/// none or unavailable.
				/// </summary>
				public virtual List<string> GetMarkerDirs() => null;
				public virtual Stream OpenEntry(string path) => null;
				/// <summary>
				/// Replaces the entry at path with the contents of stream, then lets writeFunc
				/// write more bytes to the same output; disposeStream hands ownership of stream to
				/// the callee.
				/// </summary>
				public virtual void ReplaceEntry(string path, Stream stream, bool disposeStream = false, Action<Stream> writeFunc = null)
				{
				}
				public virtual void DeleteDir(string path)
				{
				}
				/// <summary>
				/// Only ZipStorage does work here, because folder writes take effect as soon as
				/// each file is written.
				/// </summary>
				public virtual void CommitUpdates()
				{
				}
			}

			#endregion

			#region FolderStorage

			/// <summary>
			/// Backend that maps each entry path directly to a file below a per-bucket directory of
			/// the shared cache folder.
			/// </summary>
			public class FolderStorage : Storage
			{
				/// <summary>
				/// Bucket root ending in '/', so entry paths are appended by plain concatenation,
				/// e.g. root + "guid/file.png".
				/// </summary>
				public string project_folder_path;

				/// <summary>
				/// Shared by all instances and copied into project_folder_path by the constructor,
				/// so it must be set through SetWorkingFolder before any FolderStorage is created.
				/// </summary>
				public static string folder_path { get; set; }

				/// <summary>
				/// Points the shared cache root at the ".markers_cache" subfolder of the globally
				/// configured working folder.
				/// </summary>
				public static void SetWorkingFolder(string projectsWorkingFolder)
				{
					folder_path = System.IO.Path.Combine(ralveto.Utils.GlobalConfig.GetWorkingFolder(), ".markers_cache");
				}

				public FolderStorage(string bucketName)
				{
					// Joined with '/', so paths derived from this root always contain the
					// separator that DoReplaceEntry splits on.
					project_folder_path = $@"{folder_path}/{bucketName}/";
				}

				/// <summary>
				/// Because the root ends in '/', stripping its length leaves only the subdirectory
				/// name. Returns null when the root is missing or an error is logged; an existing
				/// empty root gives an empty list.
				/// </summary>
				public override List<string> GetMarkerDirs()
				{
					try
					{
						if (!System.IO.Directory.Exists(project_folder_path))
							return null;

						var pp = System.IO.Directory.GetDirectories(project_folder_path);
						if (pp != null)
						{
							var res = new List<string>(pp.Length);

							foreach (var p in pp)
							{
								res.Add(p.Substring(project_folder_path.Length));
							}

							return res;
						}
					}
					catch (Exception ex)
					{
						amazon.lib.Log.Write("{0}", ex.ToString());
					}
					return null;
				}

				/// <summary>
				/// The caller must dispose the returned read stream. A missing file or a failure to
				/// open it yields null, with the exception logged rather than thrown.
				/// </summary>
				public override Stream OpenEntry(string path)
				{
					System.IO.Stream res = null;
					try
					{
						var rel_path = project_folder_path + path;
						if (File.Exists(rel_path))
							res = new FileStream(rel_path, FileMode.Open, FileAccess.Read);
					}
					catch (Exception ex)
					{
						amazon.lib.Log.Write("{0}", ex.ToString());
					}
					return res;
				}

				/// <summary>
				/// Writes a whole file: creates the parent directory, creates or truncates the
				/// file, copies stream into it, then runs writeFunc on the same output, so both can
				/// contribute content. Exceptions are logged and swallowed, so callers cannot tell
				/// a failure from success.
				/// </summary>
				public static void DoReplaceEntry(string full_path, Stream stream, bool disposeStream = false, Action<Stream> writeFunc = null)
				{
					try
					{
						// With no '/' in the path, i is -1 and Substring throws; the catch below
						// logs it and nothing is written.
						var i = full_path.LastIndexOf('/');
						var dir_name = full_path.Substring(0, i);
						if (!System.IO.Directory.Exists(dir_name))
							System.IO.Directory.CreateDirectory(dir_name);

						using (var outStream = new FileStream(full_path, FileMode.Create, FileAccess.Write))
						{
							if (stream != null)
							{
								// Rewinding lets a stream that was just written to be copied from
								// its start; a non-seekable stream is copied from its current
								// position.
								if (stream.CanSeek)
									stream.Seek(0, SeekOrigin.Begin);

								StreamUtils.Copy(stream, outStream, new byte[56636]);

								// The stream is disposed only after a successful copy; if Copy
								// throws, it stays open whatever disposeStream says.
								if (disposeStream)
									stream.Dispose();
							}
							if (writeFunc != null)
								writeFunc(outStream);
						}
					}
					catch (Exception ex)
					{
						amazon.lib.Log.Write("{0}", ex.ToString());
					}
				}

				public override void ReplaceEntry(string path, Stream stream, bool disposeStream = false, Action<Stream> writeFunc = null)
				{
					DoReplaceEntry(project_folder_path + path, stream, disposeStream, writeFunc);
				}

				/// <summary>
				/// Recursively removes the marker directory and everything in it; a missing
				/// directory is ignored and errors are logged.
				/// </summary>
				public override void DeleteDir(string path)
				{
					try
					{
						var rel_path = project_folder_path + path;
						if (Directory.Exists(rel_path))
						{
							System.IO.Directory.Delete(rel_path, true);
						}
					}
					catch (Exception ex)
					{
						amazon.lib.Log.Write("{0}", ex.ToString());
					}
				}
			}
			#endregion

			#region ZipStorage

			/// <summary>
			/// Backend that stores entries inside the project's zip under the markers_folder
			/// prefix, forwarding reads, writes and commits to the project wrapper.
			/// </summary>
			public class ZipStorage : Storage
			{
				public ralveto.ZipManager project;

				public ZipStorage(ralveto.ZipManager project)
				{
					this.project = project;

				}

				/// <summary>
				/// Shares the zip file's own lock, so cache operations and other users of the zip
				/// take the same monitor.
				/// </summary>
				public override object UpdateMonitor => project.zipFile.UpdateMonitor;

				/// <summary>
				/// Every entry path gets this prefix, e.g. "guid/a.png" is stored as
				/// ".markers3/guid/a.png".
				/// </summary>
				public static readonly string markers_folder = ".markers3/";

				/// <summary>
				/// Derives directory names from entry names because the zip is scanned entry by
				/// entry. For example, ".markers3/abc/x.png" yields "abc". The dictionary keeps
				/// each name once, and the list keeps first-seen order. Entries lying directly
				/// under the prefix, with no further '/', are skipped.
				/// </summary>
				public override List<string> GetMarkerDirs()
				{
					var res = new List<string>();
					var exist_map = new Dictionary<string, string>();
					foreach (ICSharpCode.SharpZipLib.Zip.ZipEntry zip_entry in project.zipFile)
					{
						var path = zip_entry.Name;
						if (path.StartsWith(markers_folder))
						{
							var j = path.IndexOf('/', markers_folder.Length);
							if (j > 0)
							{
								var dir_path = path.Substring(markers_folder.Length, j - markers_folder.Length);
								if (!exist_map.ContainsKey(dir_path))
								{
									res.Add(dir_path);
									exist_map.Add(dir_path, dir_path);
								}
							}
						}
					}
					return res;
				}

				public bool ExistEntry(string path)
				{
					return project.IsEntryExist(markers_folder + path);
				}

				public override Stream OpenEntry(string path)
				{
					// The entry's timestamp, returned through the out parameter, is discarded.
					return project.GetFileStream(markers_folder + path, out DateTime _, false, null);
				}

				public override void ReplaceEntry(string path, Stream stream, bool disposeStream = false, Action<Stream> writeFunc = null)
				{
					project.ReplaceFileInZIP(markers_folder + path, stream, null, disposeStream, writeFunc, null);
				}

				/// <summary>
				/// A zip has no real directories, so this removes every entry whose name starts
				/// with the prefixed path.
				/// </summary>
				public override void DeleteDir(string path)
				{
					var full_path = $@"{markers_folder}{path}";
					var files = new List<string>();

					// Names are gathered first and deleted in a second pass so the zip is not
					// modified while it is being enumerated.
					foreach (ICSharpCode.SharpZipLib.Zip.ZipEntry zip_entry in project.zipFile)
					{
						var rel_path = zip_entry.Name;
						if (rel_path.StartsWith(full_path))
						{
							files.Add(rel_path);
						}
					}

					if (files.Count > 0)
					{
						// An update session is opened only when at least one entry matches; this
						// method does not commit it, which CommitUpdates forwards to the project.
						project.zipFile.TryBeginUpdate();
						foreach (var rel_path in files)
						{
							project.zipFile.Delete(rel_path);
						}
					}
				}

				public override void CommitUpdates()
				{
					project.CommitUpdates();
				}
			}
			#endregion

			#region snapshot

			/// <summary>
			/// Writes a snapshot's original and small image streams to disk, then clears them so a
			/// later call with the same snapshot does not write them again. Folder storage stores
			/// them through the backend at "guid/filename" and "guid/small_filename". Zip storage
			/// skips the zip and writes the same layout into the shared cache folder under the
			/// cache id. getSnapshotFullPath resolves both cases to these files.
			/// </summary>
			protected internal void addSnapshot(SMarker s, SMarker.Snapshot snapshot, bool disposeStream = false)
			{
				if (snapshot == null)
					return;

				if (storage is FolderStorage)
				{
					var marker_folder = s.guid + '/';

					if (snapshot.data_original != null)
					{
						storage.ReplaceEntry(marker_folder + snapshot.filename, snapshot.data_original, disposeStream);
						snapshot.data_original = null;
					}
					if (snapshot.data_small != null)
					{
						storage.ReplaceEntry(marker_folder + "small_" + snapshot.filename, snapshot.data_small, disposeStream);
						snapshot.data_small = null;
					}
				}
				else if (storage is ZipStorage)
				{
					// Same path that getSnapshotFullPath builds for zip storage: cache root, cache
					// id, marker guid, each followed by a separator.
					var marker_folder = FolderStorage.folder_path + '/' + cacheId.guid + "/" + s.guid + '/';

					if (snapshot.data_original != null)
					{
						FolderStorage.DoReplaceEntry(marker_folder + snapshot.filename, snapshot.data_original, disposeStream);
						snapshot.data_original = null;
					}
					if (snapshot.data_small != null)
					{
						FolderStorage.DoReplaceEntry(marker_folder + "small_" + snapshot.filename, snapshot.data_small, disposeStream);
						snapshot.data_small = null;
					}
				}
			}
			private string getSnapshotFullPath(SMarker s, bool small)
			{
				return getSnapshotFullPath(s, s.snapshot, small);
			}
			/// <summary>
			/// Computes the on-disk location of a snapshot file, never a path inside the zip.
			/// Returns null when there is no snapshot or the backend is neither of the two known
			/// types.
			/// </summary>
			private string getSnapshotFullPath(SMarker s, SMarker.Snapshot snapshot, bool small)
			{
				if (snapshot == null)
					return null;

				var rel_path = s.guid + '/' + (small ? "small_" : "") + snapshot.filename;

				if (storage is FolderStorage)
				{
					return (storage as FolderStorage).project_folder_path + rel_path;
				}
				else if (storage is ZipStorage)
				{
					return FolderStorage.folder_path + '/' + cacheId.guid + "/" + rel_path;
				}

				return null;
			}
			public bool GetSnapshotFile(SMarker s, bool small, out string full_path)
			{
				return GetSnapshotFile(s, s.snapshot, small, out full_path);
			}

			/// <summary>
			/// Returns true with a full disk path when the image is available locally. On a disk
			/// miss with zip storage, the entry "guid/[small_]filename" is extracted from the zip
			/// into that path under the storage lock, so later calls hit the File.Exists check. A
			/// folder-storage miss returns false, with full_path still set.
			/// </summary>
			public bool GetSnapshotFile(SMarker s, SMarker.Snapshot snapshot, bool small, out string full_path)
			{
				full_path = getSnapshotFullPath(s, snapshot, small);

				if (full_path == null)
				{
					return false;
				}

				// Normalizes the '/'-joined path to the platform form before testing it and
				// handing it back to the caller.
				full_path = Path.GetFullPath(full_path);
				if (File.Exists(full_path))
					return true;

				var res = false;

				if (storage is ZipStorage)
				{
					var storage2 = storage as ZipStorage;
					try
					{
						// The lock is held across opening and copying, so zip updates cannot
						// interleave with reading the entry.
						lock (storage.UpdateMonitor)
						{
							var marker_folder = s.guid + '/' + (small ? "small_" : "") + snapshot.filename;

							var stream = storage.OpenEntry(marker_folder);
							if (stream != null)
							{
								using (stream)
								{
									var folderPath = Path.GetDirectoryName(full_path);
									if (!Directory.Exists(folderPath))
										Directory.CreateDirectory(folderPath);

									// FileMode.Create overwrites any earlier partial copy at this
									// path.
									using (var output = new FileStream(full_path, FileMode.Create, FileAccess.Write))
									{
										if (stream.CanSeek)
											stream.Seek(0, SeekOrigin.Begin);

										StreamUtils.Copy(stream, output, new byte[56636]);
									}
								}

								res = true;
							}
						}
					}
					catch (Exception ex)
					{
						amazon.lib.Log.Write("{0}", ex.ToString());
					}
				}
				// Extraction failures are logged and reported as false.
				return res;
			}
			#endregion

			#region tags

			/// <summary>
			/// Returns false for a null list, otherwise true if at least one tag was new.
			/// </summary>
			private bool addTags(List<string> tags)
			{
				if (tags == null)
					return false;

				var added = false;
				// Every tag is offered to addTag even after the first success, because the call
				// comes before the flag is tested.
				foreach (var tag in tags)
					if (addTag(tag))
						added = true;
				return added;
			}
			/// <summary>
			/// Skips null or empty tags and exact (ordinal) duplicates; the Contains check is a
			/// linear scan of tagsList.
			/// </summary>
			private bool addTag(string tag)
			{
				if (string.IsNullOrEmpty(tag))
					return false;
				else if (!tagsList.Contains(tag))
				{
					tagsList.Add(tag);
					return true;
				}
				return false;
			}

			#endregion

			#region permissions

			/// <summary>
			/// Checks are made in order. No project means deny, a local project allows everything,
			/// and a cloud project without permissions means deny. Next, a connected marker may not
			/// change status or close. Project-wide operations are checked against the User role
			/// whatever the marker. All other operations need a marker and use the role that
			/// permissions.Role gives for it.
			/// </summary>
			public bool IsEnable(SMarker sm, Marker.OP op)
			{
				if (projectReference == null)
				{
					return false;
				}
				else if (!projectReference.IsCloudProject())
				{
					return true;//Local Project 
				}
				else if (permissions == null)
				{
					return false;//Cloud Project without permissions
				}

				{
					if (sm != null)
					{
						// A marker counts as connected if its connection object has a non-empty
						// id, or if the loaded Marker is still uploading that field.
						var procore_connected = sm.procore != null && !string.IsNullOrEmpty(sm.procore.id);
						if (!procore_connected)
						{
							var m = Marker.api.GetLoaded(sm.GUID);
							if (m != null)
								procore_connected = (m.UploadingFields & Marker.Field.Procore) != 0;
						}

						if (procore_connected)
						{
							switch (op)
							{
								case Marker.OP.EditStatus:
								case Marker.OP.CloseIssue:
									return false;
							}
						}
					}

					switch (op)
					{
						case Marker.OP.CreateMarker:
						case Marker.OP.CreateTag:
						case Marker.OP.ViewPublicIssue:
						case Marker.OP.ChangeProjectOwner:
						case Marker.OP.ManageIssueTagsAcrossProject:
						case Marker.OP.ManageIssueFilterSet:
						case Marker.OP.ExportSheetsToPdf:
						case Marker.OP.ExportProjectToExe:
						case Marker.OP.ManageIssuePreset:
						case Marker.OP.AttachProjectToProcore:
						case Marker.OP.AttachIssueToProcore:
						case Marker.OP.DetachIssueFromProcore:
						case Marker.OP.DetachProjectFromProcore:
						case Marker.OP.ChangeProjectConnectionToProcore:
						case Marker.OP.AttachProjectToBox:
						case Marker.OP.DetachProjectFromBox:
						case Marker.OP.ChangeConnectedShortcutsToExternalService:
							return permissions.IsEnable(Marker.PermissionRole.User, op);
					}

					// A marker-scoped operation asked without a marker is denied.
					if (sm == null)
						return false;

					return permissions.IsEnable(permissions.Role(sm), op);
				}
			}

			/// <summary>
			/// Installs a new permission set and returns whether it differs from the old one.
			/// isViewPublicChanged tells the caller whether visibility of markers must be
			/// rechecked, e.g. through updateVisibility. Going from none to some, or from some to
			/// none, counts as a change of both. When every compared entry matches, nothing is
			/// replaced and false is returned.
			/// </summary>
			protected internal bool setPermissions(SPermissions p, out bool isViewPublicChanged)
			{
				if (permissions == null && p == null)
				{
					isViewPublicChanged = false;
					return false;
				}

				if (permissions == null || p == null)
				{
					isViewPublicChanged = true;
				}
				else
				{
					var permissions_changed = false;

					// Compares the author/assigned/user flags entry by entry and stops at the
					// first difference; both ops arrays need at least 67 entries.
					for (int i = 0; i < 67; i++)
					{
						var pm = permissions.ops[i];
						var pp = p.ops[i];
						if (pm.author != pp.author || pm.assigned != pp.assigned || pm.user != pp.user)
						{
							permissions_changed = true;
							break;
						}
					}

					if (!permissions_changed)
					{
						isViewPublicChanged = false;
						return false;
					}

					// The OP enum value is used directly as the array index, so enum values double
					// as positions in ops.
					var isViewPublicPrev = permissions.ops[(int)Marker.OP.ViewPublicIssue];
					var isViewPublicCurr = p.ops[(int)Marker.OP.ViewPublicIssue];
					isViewPublicChanged = isViewPublicPrev.author != isViewPublicCurr.author || isViewPublicPrev.assigned != isViewPublicCurr.assigned || isViewPublicPrev.user != isViewPublicCurr.user;
				}

				permissions = p;
				permissions_changed = true;
				Changed = true;

				return true;
			}

			/// <summary>
			/// Moves each marker that is no longer available under the given view-public flag out
			/// of the map and list into markersDeleted, and clears its pending log entries. A
			/// second pass does the removal so markersList is not changed while it is enumerated.
			/// </summary>
			protected internal void updateVisibility(bool IsEnableViewPublic)
			{
				var del_markers = new List<SMarker>();
				foreach (var m in markersList)
				{
					if (!m.isAvailable(IsEnableViewPublic))
						del_markers.Add(m);
				}
				foreach (var m in del_markers)
				{
					markersMap.Remove(m.GUID);
					markersList.Remove(m);
					markersDeleted.Add(m);
					clearLogDeletedMarker(m);
				}
				// Raised whenever log_changed is set, including by the clearLogDeletedMarker calls
				// above.
				if (log_changed)
					Changed = true;
			}

			#endregion

			#region OperationExec

			/// <summary>
			/// Applies a local operation to the cache at once and appends it to the log for upload;
			/// OperationComplete removes it when the server answers. Every path appends the
			/// operation except a Delete whose log clearing returns true.
			/// </summary>
			public void OperationExec(SMarkerOperation op)
			{
				switch (op.code)
				{
					case SMarkerOperation.Code.Add:
						{
							var m = new SMarker();
							m.from(op.in_marker, false, true, true);
							m.changed = true;
							if (m.snapshot != null)
								addSnapshot(m, op.src == SMarkerOperation.Src.Import || op.src == SMarkerOperation.Src.Convert);
							// Dictionary.Add throws if a marker with the same GUID is already
							// cached.
							markersMap.Add(m.GUID, m);
							markersList.Add(m);

							if (addTags(m.tags))
								tags_changed = true;
							// A GUID added again is no longer kept among deleted markers.
							removeFromDeleted(m.GUID);
						}
						break;
					case SMarkerOperation.Code.Change:
						{
							var m = Get(op.in_marker.GUID);
							if (m != null)
							{
								m.changed = true;
								if (op.in_marker.snapshot != null)
									addSnapshot(m, op.src == SMarkerOperation.Src.Import || op.src == SMarkerOperation.Src.Convert);
								if (addTags(m.tags))
									tags_changed = true;
							}
						}
						break;
					case SMarkerOperation.Code.Delete:
						{
							var m = Get(op.in_marker.GUID);
							if (m != null)
							{
								markersMap.Remove(m.GUID);
								markersList.Remove(m);
								markersDeleted.Add(m);

								// When clearLogDeletedMarker returns true, this Delete is not
								// appended to the log, though Changed is still raised.
								if (clearLogDeletedMarker(m))
								{
									Changed = true;
									return;
								}
							}
						}
						break;
					case SMarkerOperation.Code.Readed:
						{
							var m = Get(op.in_marker.GUID);
							if (m != null)
							{
								m.unread = false;
								m.changed = true;
							}
						}
						break;
					case SMarkerOperation.Code.AddComments:
						{
							var m = Get(op.in_marker.GUID);
							if (m != null)
							{
								m.insertComments(op.in_comments);

								// Stays true only if every added comment is a Differences comment.
								// With one Differences and one other comment, unread_comments is
								// reset to 0; with only Differences comments it is left alone.
								var unread = true;
								foreach (var c in op.in_comments)
								{
									if ((c.type == SMarker.Comment.CommentType.Attachment || c.type == SMarker.Comment.CommentType.Markups) && c.data_original != null)
									{
										addAttachment(m, c, op.src == SMarkerOperation.Src.Import || op.src == SMarkerOperation.Src.Convert);
									}
									if (c.type != SMarker.Comment.CommentType.Differences)
										unread = false;
								}

								// For a marker whose id is 0, both counters advance by the number
								// of added comments, e.g. 5 and 5 become 7 and 7 for two comments,
								// so their difference is unchanged.
								if (m.id == 0)
								{
									m.last_order_comments += op.in_comments.Count;
									m.last_request_order_comments += op.in_comments.Count;
								}

								if (!unread)
								{
									m.unread_comments = 0;
								}
								m.changed = true;
							}
						}
						break;

					case SMarkerOperation.Code.ReadedComments:
						{
							var m = Get(op.in_marker.GUID);
							if (m != null)
							{
								m.unread_comments = 0;
								m.changed = true;
							}
						}
						break;
				}

				log.AddLast(op);
				log_changed = true;
				Changed = true;
			}

			/// <summary>
			/// Linear search that removes at most the first marker with this GUID.
			/// </summary>
			private void removeFromDeleted(System.Guid GUID)
			{
				if (markersDeleted.Count > 0)
				{
					SMarker m = null;
					foreach (var mm in markersDeleted)
					{
						if (mm.GUID == GUID)
						{
							m = mm;
							break;
						}
					}

					if (m != null)
						markersDeleted.Remove(m);
				}
			}
			#endregion

			#region OperationComplete

			/// <summary>
			/// For a completed local Change with upload fields, checks that the server's copy
			/// matches the client's lines, snapshot metadata and internal properties. Fields that
			/// still differ are recorded as an error with result id 6 and uploading_fields narrowed
			/// to them. For example, uploading Lines|MetaData where only the lines match gives an
			/// error carrying MetaData alone.
			/// </summary>
			private void checkModificationIgnored(SMarkerOperation op)
			{
				if (op.code == SMarkerOperation.Code.Change && op.src != SMarkerOperation.Src.Remote && op.src != SMarkerOperation.Src.Convert && op.in_marker != null && op.out_marker != null && op.uploading_fields != 0)
				{
					var diff = (Marker.Field)op.uploading_fields;
					// Only these three fields are verified; other upload bits are dropped before
					// comparing.
					diff &= (Marker.Field.Lines | Marker.Field.MetaData | Marker.Field.InternalProperties);

					if ((diff & Marker.Field.MetaData) != 0)
					{
						if (Marker.Snapshot.IsEquals(op.in_marker.snapshot, op.out_marker.snapshot, true))
							diff &= ~(Marker.Field.MetaData);
					}
					if ((diff & Marker.Field.Lines) != 0)
					{
						if (Marker.Line.IsEquals(op.in_marker.lines, op.out_marker.lines)) // "in_marker" is client version
							diff &= ~Marker.Field.Lines;
					}
					if ((diff & Marker.Field.InternalProperties) != 0)
					{
						if (SMarker.InternalProperties.isEquals(op.in_marker.internal_properties, op.out_marker.internal_properties)) // "in_marker" is client version
							diff &= ~Marker.Field.InternalProperties;
					}
					if (diff != 0)
					{
						op.uploading_fields = (long)diff;
						op.result = new SMarkerOperation.Result() { id = 6 };
						ErrorsAdd(op);
					}
				}
			}

			/// <summary>
			/// Turns the error flags on a returned Differences comment into separate error
			/// operations: one for errTime with result id 6, and one for errPermission with id -6.
			/// Each carries the server comment, the client comment with the same GUID if present,
			/// and the flag value in uploading_fields. A single comment can raise both.
			/// </summary>
			void CheckDiffErrors(SMarkerOperation op, SMarker.Comment cs)
			{
				if (cs == null)
					return;
				if (cs.type == SMarker.Comment.CommentType.Differences)
				{
					if (cs.errTime != 0)
					{
						SMarkerOperation diff_op = new SMarkerOperation()
						{
							code = SMarkerOperation.Code.Change,
							in_marker = op.in_marker,
							in_comments = new List<SMarker.Comment>(),
							out_marker = op.in_marker,
							out_comments = new List<SMarker.Comment>()
						};

						diff_op.out_comments.Add(cs);
						if (op.in_comments != null)
						{
							foreach (var c in op.in_comments)
							{
								if (c.GUID == cs.GUID)
								{
									diff_op.in_comments.Add(c);
									break;
								}
							}
						}

						diff_op.uploading_fields = (long)cs.errTime;
						diff_op.result = new SMarkerOperation.Result() { id = 6 };
						diff_op.results = new List<SMarkerOperation.Result>();
						diff_op.results.Add(diff_op.result);
						ErrorsAdd(diff_op);
					}
					if (cs.errPermission != 0)
					{
						SMarkerOperation diff_op = new SMarkerOperation()
						{
							code = SMarkerOperation.Code.Change,
							in_marker = op.in_marker,
							in_comments = new List<SMarker.Comment>(),
							out_marker = op.in_marker,
							out_comments = new List<SMarker.Comment>()
						};

						diff_op.out_comments.Add(cs);
						if (op.in_comments != null)
						{
							foreach (var c in op.in_comments)
							{
								if (c.GUID == cs.GUID)
								{
									diff_op.in_comments.Add(c);
									break;
								}
							}
						}

						diff_op.uploading_fields = (long)cs.errPermission;
						diff_op.result = new SMarkerOperation.Result() { id = -6 };
						diff_op.results = new List<SMarkerOperation.Result>();
						diff_op.results.Add(diff_op.result);
						ErrorsAdd(diff_op);
					}
				}
			}

			/// <summary>
			/// After a snapshot upload returns links, copies them into Differences comments whose
			/// previous-marker snapshot has the same filename. This is done in pending AddComments
			/// log entries, including those with no in_marker, and in the cached marker's comments.
			/// Only the first match per comment list is updated.
			/// </summary>
			void FixDiffAndOps(SMarker marker, SMarkerOperation op)
			{
				// Requires op.out_marker and its snapshot to be non-null; both callers check this
				// before calling.
				var snapshot_filename = op.out_marker.snapshot.filename;

				foreach (var _op in this.log)
				{
					if (_op.code == SMarkerOperation.Code.AddComments)
					{
						if (_op.in_marker == null || _op.in_marker.GUID == marker.GUID)
						{
							var comments = _op.in_comments;
							if (comments != null)
							{
								foreach (var comment in comments)
								{
									if (comment.type == SMarker.Comment.CommentType.Differences)
									{
										if (comment.prev_marker != null && comment.prev_marker.snapshot != null && string.Equals(comment.prev_marker.snapshot.filename, snapshot_filename))
										{
											comment.prev_marker.snapshot.links = op.out_marker.snapshot.links;
											log_changed = true;
											break;
										}
									}
								}
							}
						}
					}
				}

				var comments2 = marker.comments;
				if (comments2 != null)
				{
					foreach (var comment in comments2)
					{
						if (comment.type == SMarker.Comment.CommentType.Differences)
						{
							if (comment.prev_marker != null && comment.prev_marker.snapshot != null && string.Equals(comment.prev_marker.snapshot.filename, snapshot_filename))
							{
								comment.prev_marker.snapshot.links = op.out_marker.snapshot.links;
								break;
							}
						}
					}
				}
			}

			/// <summary>
			/// Merges a server response into the cache and returns whether the operation was found
			/// in the log and removed. A successful GetChanges merges a page of remote markers and
			/// returns log_changed instead. Other successes update the matching cached marker.
			/// Failures undo optimistic comments and record the operation as an error.
			/// </summary>
			public bool OperationComplete(SMarkerOperation op)
			{
				if (op.ResInfo.IsOk)
				{
					if (op.code == SMarkerOperation.Code.GetChanges)
					{
						if (op.tags != null)
						{
							if (addTags(op.tags))
								tags_changed = true;
						}

						var changed = false;

						// A full sync records every cached marker that has no pending local Add,
						// and markers returned by the server are struck off. Whatever remains when
						// sync_complete arrives is removed as deleted, and the map persists across
						// GetChanges calls until then.
						if (op.sync_full && existMapGetChanges == null)
						{
							existMapGetChanges = new Dictionary<Guid, SMarker>();
							foreach (var m in markersList)
							{
								if (!existLogAddMarker(m.GUID))
									existMapGetChanges.Add(m.GUID, m);
							}
						}

						var markes = new List<SMarker>();

						if (op.out_markers != null)
						{
							foreach (var out_marker in op.out_markers)
							{
								var cached = Get(out_marker.GUID);
								if (out_marker.status == SMarker.StatusEnum.Deleted)
								{
									if (cached != null)
										markes.Add(cached);
								}
								else
								{
									if (cached != null)
									{
										if (cached.from(out_marker, true, true))
										{
											cached.changed = true;
											if (cached.changed)
												changed = true;
										}
									}
									else
									{
										// An unknown marker is not created when a local Delete for
										// it is still pending or when it has no creation time.
										if (existLogDeleteMarker(out_marker.GUID))
											continue;
										if (out_marker.created == DateTime.MinValue)
											continue;

										cached = new SMarker();
										cached.from(out_marker, true, true);
										markersMap.Add(cached.GUID, cached);
										markersList.Add(cached);
										changed = cached.changed = true;
									}
									if (addTags(cached.tags))
										tags_changed = true;
								}

								if (existMapGetChanges != null && existMapGetChanges.ContainsKey(out_marker.GUID))
									existMapGetChanges.Remove(out_marker.GUID);
							}
						}

						foreach (var deleted in markes)
						{
							markersMap.Remove(deleted.GUID);
							markersList.Remove(deleted);
							markersDeleted.Add(deleted);
							clearLogDeletedMarker(deleted);
						}

						if (op.sync_complete)
						{
							if (existMapGetChanges != null && existMapGetChanges.Count > 0)
							{
								foreach (var kp in existMapGetChanges)
								{
									var stale = kp.Value;
									markersMap.Remove(stale.GUID);
									markersList.Remove(stale);
									markersDeleted.Add(stale);
									clearLogDeletedMarker(stale);
								}
							}
							existMapGetChanges = null;
						}

						// The returned log_changed is not reset here, so it may reflect changes
						// from earlier calls as well.
						this.Changed = tags_changed || (changed | log_changed);
						return log_changed;
					}

					SMarker marker = null;
					if (op.in_marker != null)
						marker = Get(op.in_marker.GUID);
					// A successful Add or Get for an uncached marker builds it from the client
					// copy overlaid with the server copy. If current permissions hide it, it is
					// dropped and false is returned before the log is touched.
					if (marker == null && (op.code == SMarkerOperation.Code.Add || op.code == SMarkerOperation.Code.Get))
					{
						marker = new SMarker();
						marker.from(op.in_marker, true, false);
						if (op.out_marker != null)
							marker.from(op.out_marker, true, false);

						if (!marker.isAvailable(IsEnable(marker, Marker.OP.ViewPublicIssue)))
						{
							return false;
						}

						// New markers are unread unless authored by the current user, comparing
						// emails without regard to case.
						marker.unread = !String.Equals(UserInfo.CurrentUserEMail, marker.author, StringComparison.InvariantCultureIgnoreCase);
						markersMap.Add(marker.GUID, marker);
						markersList.Add(marker);
						marker.changed = true;
						this.Changed = true;
						if (addTags(marker.tags))
							tags_changed = true;

						removeFromDeleted(marker.GUID);
					}
					else if (marker != null)
					{
						switch (op.code)
						{
							case SMarkerOperation.Code.Add:
								{
									if (op.out_marker != null)
									{
										marker.from(op.out_marker, true, false);
										marker.fromWebDefaults(op.out_marker);
										marker.changed = true;
										this.Changed = true;

										if (op.out_marker.snapshot != null && !string.IsNullOrEmpty(op.out_marker.snapshot.links.original))
										{
											FixDiffAndOps(marker, op);
										}
										if (addTags(marker.tags))
											tags_changed = true;
									}
								}
								break;
							case SMarkerOperation.Code.Get:
							case SMarkerOperation.Code.Change:
								{
									// For remote operations, in_marker holds server data and is
									// applied first, then out_marker overrides it.
									if (op.src == SMarkerOperation.Src.Remote)
										marker.from(op.in_marker, true, false);

									if (op.out_marker != null)
									{
										marker.from(op.out_marker, true, false);
										marker.changed = true;
										this.Changed = true;

										if (op.out_marker.snapshot != null && !string.IsNullOrEmpty(op.out_marker.snapshot.links.original))
										{
											FixDiffAndOps(marker, op);
										}
									}

									if (addTags(marker.tags))
									{
										this.Changed = true;
										tags_changed = true;
									}

									checkModificationIgnored(op);
								}
								break;
							case SMarkerOperation.Code.Delete:
								{
									markersMap.Remove(marker.GUID);
									markersList.Remove(marker);
									markersDeleted.Add(marker);
									this.Changed = true;

									// When delete_not_available is set, the marker leaves the
									// cache but its log entries are kept. Otherwise, a true result
									// from clearLogDeletedMarker returns at once, without
									// searching the log for op.
									if (!op.delete_not_available) // delete is complete
									{
										if (clearLogDeletedMarker(marker))
										{
											return true;
										}
									}
								}
								break;
							case SMarkerOperation.Code.Readed:
								break;
							case SMarkerOperation.Code.AddComments:
								{
									if (op.out_comments != null)
									{
										marker.insertComments(op.out_comments);
										if (op.src == SMarkerOperation.Src.Remote)
										{
											// Only remote comments by other authors raise the
											// count, e.g. three new comments with one by the
											// current user add 2.
											var diff_unread_count = 0;
											foreach (var m in op.out_comments)
											{
												if (m != null && !String.Equals(UserInfo.CurrentUserEMail, m.author, StringComparison.InvariantCultureIgnoreCase))
													diff_unread_count++;
											}
											marker.unread_comments += diff_unread_count;
										}

										marker.changed = true;
										this.Changed = true;

										foreach (var sc in op.out_comments)
										{
											CheckDiffErrors(op, sc);
										}
									}
									if (op.out_empty_diffs != null)
									{
										foreach (var sc in op.out_empty_diffs)
										{
											CheckDiffErrors(op, sc);
										}
									}

									// Results line up with in_comments by index, and failed
									// comments are removed from the marker. An empty-diff failure
									// is dropped silently; any other failure records the whole
									// operation as an error.
									if (op.in_comments != null && op.results != null && op.in_comments.Count == op.results.Count)
									{
										var count = op.in_comments.Count;
										var build_err = false;
										for (int i = 0; i < count; i++)
										{
											if (!op.results[i].ResInfo.IsOk)
											{
												marker.removeComment(op.in_comments[i]);
												if (op.results[i].ResInfo.res != amazon.lib.Result.DiffCommentIsEmpty)
													build_err = true;
											}
										}

										if (build_err)
											ErrorsAdd(op);
									}
								}
								break;
							case SMarkerOperation.Code.ReadedComments:
								break;
							case SMarkerOperation.Code.GetComments:
								{
									var all = false;
									if (op.out_marker != null)
									{
										marker.from(op.out_marker, true, false);
										all = true;
									}
									if (op.out_comments != null)
									{
										marker.insertComments(op.out_comments);
										all = true;
									}
									// Bringing the requested counter up to the current one marks
									// the marker changed even when the server returned no data.
									if (marker.last_request_order_comments != marker.last_order_comments)
									{
										marker.last_request_order_comments = marker.last_order_comments;
										all = true;
									}
									if (all)
									{
										marker.changed = true;
										this.Changed = true;
									}
								}
								break;
						}
					}
				}
				else
				{
					// On failure an Add is left in place, while AddComments removes the comments
					// inserted optimistically; every failure is then recorded with ErrorsAdd.
					switch (op.code)
					{
						case SMarkerOperation.Code.Add:
							break;
						case SMarkerOperation.Code.AddComments:
							if (op.in_marker != null && op.in_comments != null)
							{
								var marker = Get(op.in_marker.GUID);
								if (marker != null)
								{
									marker.removeComments(op.in_comments);
									marker.changed = true;
								}
							}
							break;
					}

					ErrorsAdd(op);
				}

				var log_node = log.Find(op);
				if (log_node != null)
				{
					log.Remove(log_node);
					log_changed = true;
					Changed = true;
					return true;
				}
				else
				{
					return false;
				}
			}
			#endregion

			public partial class FilterPresets
			{
				/// <summary>
				/// Owning cache, which both flag setters below update; it must be assigned before
				/// either flag is set to true.
				/// </summary>
				Cache THIS;

				bool _log_changed = false;

				/// <summary>
				/// Setting true also marks the owning cache changed; setting false leaves the
				/// cache's flag alone.
				/// </summary>
				private bool log_changed
				{
					get { return _log_changed; }
					set
					{
						_log_changed = value;
						if (value)
							THIS.Changed = true;
					}
				}

				private bool _changed = false;

				private bool changed
				{
					get { return _changed; }
					set
					{
						_changed = value;
						if (value)
							THIS.Changed = value;
					}
				}

				public MarkerFilterPreset Get(System.Guid GUID)
				{
					map.TryGetValue(GUID, out MarkerFilterPreset res);
					return res;
				}

				#region convert

				/// <summary>
				/// Turns every preset Personal and puts a single Add of copies of all presets at
				/// the head of the log, followed by the earlier pending operations in their
				/// original order. Those operations are copied into log2 first because log is
				/// cleared before being rebuilt.
				/// </summary>
				public void ConvertCloudToLocal()
				{
					var log2 = new LinkedList<MarkerFilterPresetOperation>();
					foreach (var op in log)
					{
						log2.AddLast(op);
					}

					log.Clear();

					foreach (var p in list)
						p.Share = MarkerFilterPreset.ShareEnum.Personal;

					var op2 = new MarkerFilterPresetOperation() { code = MarkerFilterPresetOperation.Code.Add, in_presets = list.ConvertAll(p => new MarkerFilterPreset(p)) };

					log.AddLast(op2);

					foreach (var op in log2)
					{
						log.AddLast(op);
					}

					log_changed = true;
					changed = true;
				}
				#endregion

				/// <summary>
				/// Written into every saved file and required exactly on load.
				/// </summary>
				public const string FileIdend = "EvvirelFilterPresets";
				public const int FileVersionMajor = 1;
				public const int FileVersionMinor = 0;

				/// <summary>
				/// Sets the header fields on the caller's object itself before serializing it.
				/// </summary>
				protected internal static void Save(Stream stream, MarkerFilterPresetsFile filterPresetsFile)
				{
					filterPresetsFile.Ident = FileIdend;
					filterPresetsFile.VersionMajor = FileVersionMajor;
					filterPresetsFile.VersionMinor = FileVersionMinor;
					MarkerFilterPresetsFile.Serialize(stream, filterPresetsFile);
				}
				protected internal static MarkerFilterPresetsFile Load(Stream stream)
				{
					vim.MarkerFilterPresetsFile v = MarkerFilterPresetsFile.Deserialize(stream);
					if (v.Ident != FileIdend)
						throw new Exception($"Unknown File Ident: {v.Ident}");
					// The major version must match exactly, and the minor may not be newer: 1.0
					// loads, while 1.1 or 2.0 throws.
					if (v.VersionMajor != FileVersionMajor || v.VersionMinor > FileVersionMinor)
						throw new Exception($"Unknown File Version: {v.VersionMajor}.{v.VersionMinor}");

					return v;
				}
			}
		}

	}
}
