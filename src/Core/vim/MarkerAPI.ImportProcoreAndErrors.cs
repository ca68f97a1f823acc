/*
 * Moves markers between projects and the disk cache, and runs marker requests that need an open
 * project. The import reads an archive through a temporary second Cache, resets each marker's
 * identity and then replays its comments in order, so snapshots and attachments are read from
 * files named by the old GUIDs. Converting a local project to the cloud chains export, that import
 * and deletion. The external issue requests first poll the main thread until the markers have left
 * the upload log, then drop any answer that arrives after the project has changed. Cache clearing
 * can keep either the database files or the content files. Last-access times live in a map that is
 * loaded lazily and merged with a shared file before each save.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Linq;
using System.IO;
using ralveto;
using amazon;
using ICSharpCode.SharpZipLib.Zip;
using amazon.lib;
using ralveto.db;


namespace vim
{
	public partial class MarkerAPI
	{
		/// <summary>
		/// Imports every marker in the archive into the open project. Markers lose their server id,
		/// author, links and times, so they are stored as new local markers. With renameGuids set,
		/// the marker and its comments get fresh GUIDs. Any failure is logged and swallowed; the
		/// result is false then.
		/// </summary>
		private bool import(string file_name, bool renameGuids, SMarkerOperation.Src src)
		{
			try
			{
				// The archive is opened as a project and read through its own Cache, so its
				// markers and files are reached without touching the destination cache; the
				// project is disposed when the using block ends.
				using (var prj_origin = Project.OpenZIP(file_name))
				{
					Cache storage_origin = new Cache();
					storage_origin.OpenProjectZIP(prj_origin.GetProjectReference(), prj_origin);
					// makeCacheId gives storage_origin the cacheId whose folder is deleted after
					// all markers are processed.
					storage_origin.makeCacheId();

					// Tags are merged only when the user may create tags; otherwise markers keep
					// their tags as they stand and no tags are added to the list.
					if (cache.IsEnable(null, Marker.OP.CreateTag))
					{
						// destTags holds the project's tags and newTags gathers archive tags not
						// already present, with duplicates collapsing in the sets. Example:
						// tagsList {a,b} and archive markers tagged {b,c} and {c,d} give AddTags
						// with c and d, in set order.
						HashSet<string> destTags = new HashSet<string>();
						HashSet<string> newTags = new HashSet<string>();

						foreach (var tag in tagsList)
							if (!destTags.Contains(tag))
								destTags.Add(tag);

						foreach (var smarker in storage_origin.All())
						{
							if (smarker.tags != null)
							{
								foreach (var tag in smarker.tags)
								{
									if (!destTags.Contains(tag) && !newTags.Contains(tag))
										newTags.Add(tag);
								}
							}
						}

						if (newTags.Count > 0)
						{
							List<String> add_tags = newTags.ToList();
							AddTags(add_tags);
						}
					}

					foreach (var smarker in storage_origin.All())
					{
						// Zero id, no author, no links and reset times make the marker look like a
						// new local one to the rest of the API.
						smarker.id = 0;
						smarker.author = null;
						smarker.ClearLinks();
						smarker.ClearProcore();
						resetTimes(smarker);

						// The old values are kept because archive files are found by the old
						// GUIDs. old_annotationsGUID becomes the new markups-comment GUID, so the
						// comment holding that GUID gets the same new value later and the link
						// stays intact.
						var old_markups_comment_GUID = smarker.markups_comment_GUID;
						var old_annotationsGUID = old_markups_comment_GUID;
						var old_guid = smarker.guid;

						if (renameGuids)
						{
							// An empty markups GUID means there is no markups comment to relink,
							// so it stays empty.
							if (old_markups_comment_GUID != Guid.Empty)
							{
								old_annotationsGUID = Guid.NewGuid();
								smarker.markups_comment_GUID = old_annotationsGUID;
							}

							smarker.GUID = Guid.NewGuid();
							smarker.update_guid();
						}

						// find Marker

						Marker marker = GetLoaded(smarker.GUID);

						// load snapshot
						
						if (smarker.snapshot != null)
						{
							// When a Differences comment carries the previous marker's snapshot,
							// the first such snapshot replaces the current one and is dated at
							// creation. Later diff comments then set the newer snapshots in order.
							string file_path;
							if (smarker.comments != null && smarker.comments.Count > 0)
							{
								foreach (var comm in smarker.comments)
								{
									if (comm.type == SMarker.Comment.CommentType.Differences && comm.prev_marker != null && comm.prev_marker.snapshot != null)
									{
										smarker.snapshot = comm.prev_marker.snapshot;
										smarker.t_snapshot = smarker.created;
										break;
									}
								}
							}

							// The renamed string guid is put aside and the old one restored,
							// because storage_origin locates snapshot files by the marker's old
							// guid.
							string renameGuidsStr = smarker.guid;
							smarker.guid = old_guid;

							// The small (true) and original (false) files are opened as read
							// streams. A failure to open is logged and leaves that stream null.
							if (storage_origin.GetSnapshotFile(smarker, true, out file_path))
							{
								try
								{
									smarker.snapshot.data_small = new FileStream(file_path, FileMode.Open, FileAccess.Read);
								}
								catch (Exception ex)
								{
									Log.Write("{0}", ex.ToString());
								}
							}

							if (storage_origin.GetSnapshotFile(smarker, false, out file_path))
							{
								try
								{
									smarker.snapshot.data_original = new FileStream(file_path, FileMode.Open, FileAccess.Read);
								}
								catch (Exception ex)
								{
									Log.Write("{0}", ex.ToString());
								}
							}

							// Without the original file the snapshot is dropped completely, and
							// the small stream is disposed so its file handle is released.
							if (smarker.snapshot.data_original == null)
							{
								if (smarker.snapshot.data_small != null)
									smarker.snapshot.data_small.Dispose();
								smarker.snapshot = null;
								smarker.t_snapshot = DateTime.MinValue;
								Log.Write("MarkerImport: skip Snapshot {0}", file_path);
							}
							// The renamed guid is put back once the file lookups are done.
							smarker.guid = renameGuidsStr;
						}

						// A loaded marker with the same GUID can exist when GUIDs are not renamed;
						// it is updated in place instead of being added a second time.
						if (marker != null)
						{
							var change = marker.from(smarker, true, false, false, true, false, false);
							// If from reports no snapshot change, the opened streams would never
							// be read, so they are disposed and cleared.
							if ((change & Marker.Field.Snapshot) == 0 && smarker.snapshot != null)
							{
								// not need load snapshot
								if (smarker.snapshot.data_original != null)
								{
									smarker.snapshot.data_original.Dispose();
									smarker.snapshot.data_original = null;
								}
								if (smarker.snapshot.data_small != null)
								{
									smarker.snapshot.data_small.Dispose();
									smarker.snapshot.data_small = null;
								}
							}
							Change(marker, false, src);
						}
						else
						{
							// No marker with this GUID is loaded, so one is built from the
							// imported data and added.
							marker = new Marker(smarker, true, true, false, false);
							add(marker, src);
						}


						// load coments
						if (smarker.comments != null && smarker.comments.Count > 0)
						{
							// add_list batches plain comments. check_add sends the batch through
							// addCommentsSplit and starts a new list; it runs before any comment
							// that is added alone, so comments stay in their original order.
							List<Marker.Comment> add_list = new List<Marker.Comment>();
							Action check_add = () => {
								if (add_list.Count > 0) {
									addCommentsSplit(marker, add_list, false, false, src, false);
									add_list = new List<Marker.Comment>();
								}
							};

							foreach (var scomm in smarker.comments)
							{
								// The comment's old guid is kept because its attachment files are
								// named by it.
								var old_comm_guid = scomm.guid;

								if (renameGuids)
								{
									// The comment that held the markups GUID gets the GUID already
									// stored on the marker; every other comment gets a fresh one.
									if (scomm.GUID == old_markups_comment_GUID)
										scomm.GUID = old_annotationsGUID;
									else
										scomm.GUID = Guid.NewGuid();
									scomm.update_guid();
								}

								// skip exists
								if (marker.orderComments != null)
								{
									// Comments whose GUID the marker already has are skipped, so
									// importing the same archive again without renaming adds no
									// duplicates. The check scans the marker's whole comment list
									// for each comment.
									bool skip = false;
									foreach (var comm2 in marker.orderComments)
									{
										if (scomm.GUID == comm2.GUID)
										{
											skip = true;
											break;
										}
									}
									if (skip)
										continue;
								}

								// create & load special comment
								Marker.Comment comment = Marker.Comment.create(scomm);
								// Attachment comments need their files loaded as streams before
								// they can be added.
								if (comment is Marker.BaseAttachmentComment)
								{
									Marker.BaseAttachmentComment bac = comment as Marker.BaseAttachmentComment;

									// load attachment
									string file_path;

									// Both the marker and the comment get their old guids back for
									// the file lookup; both are restored afterwards.
									string renameGuidsStr = smarker.guid;
									smarker.guid = old_guid;

									var old_comm_guid2 = scomm.guid;
									scomm.guid = old_comm_guid;

									// The small attachment file is looked for only when the
									// comment says one exists; the original file is always looked
									// for.
									if (scomm.ExistSmall())
									{
										if (storage_origin.GetAttachmentFile(smarker, scomm, true, out file_path))
										{
											try
											{
												bac.Data_small = new FileStream(file_path, FileMode.Open, FileAccess.Read);
											}
											catch (Exception ex)
											{
												Log.Write("{0}", ex.ToString());
											}
										}
									}

									if (storage_origin.GetAttachmentFile(smarker, scomm, false, out file_path))
									{
										try
										{
											bac.Data_original = new FileStream(file_path, FileMode.Open, FileAccess.Read);
										}
										catch (Exception ex)
										{
											Log.Write("{0}", ex.ToString());
										}
									}

									smarker.guid = renameGuidsStr;
									scomm.guid = old_comm_guid2;

									// An attachment without its original file is dropped: the
									// small stream is disposed and a null comment is never added.
									if (bac.Data_original == null)
									{
										if (bac.Data_small != null)
											bac.Data_small.Dispose();
										Log.Write("MarkerImport: skip comment {0} / {1}", comment.GetType().ToString(), file_path);
										comment = null;
									}
								}
								else if (comment is Marker.DiffComment && scomm.new_marker != null && scomm.new_marker.snapshot != null)
								{
									// A diff comment with a new snapshot loads that snapshot's
									// files in the same way as the marker snapshot, under the old
									// marker guid.
									string file_path;

									string renameGuidsStr = smarker.guid;
									smarker.guid = old_guid;

									SMarker.Snapshot snapshot = scomm.new_marker.snapshot;

									if (storage_origin.GetSnapshotFile(smarker, snapshot, true, out file_path))
									{
										try
										{
											snapshot.data_small = new FileStream(file_path, FileMode.Open, FileAccess.Read);
										}
										catch (Exception ex)
										{
											Log.Write("{0}", ex.ToString());
										}
									}

									if (storage_origin.GetSnapshotFile(smarker, snapshot, false, out file_path))
									{
										try
										{
											snapshot.data_original = new FileStream(file_path, FileMode.Open, FileAccess.Read);
										}
										catch (Exception ex)
										{
											Log.Write("{0}", ex.ToString());
										}
									}


									smarker.guid = renameGuidsStr;

									// With the original file present, the pending batch is
									// flushed, the diff comment is added alone and the marker
									// snapshot is replaced. The new time must be later than the
									// current one: created 10:00 with t_snapshot 10:05 gives 10:05
									// plus one tick.
									if (snapshot.data_original != null)
									{
										//define snapshot
										check_add();
										addComments(marker, new List<Marker.Comment>() { comment }, false, false, src, false);

										DateTime upd_snapshot = scomm.created;
										if (upd_snapshot <= marker.t_snapshot)
											upd_snapshot = marker.t_snapshot.Add(new TimeSpan(1));
										marker.setSnapshot(new Marker.Snapshot(snapshot), upd_snapshot);

										// The change is generated and applied here, and the
										// comment is set to null so that the common path below
										// does not add it again.
										generateChange(marker, scomm);

										Change(marker, false, src);
										comment = null;
									}
									else
									{
										// Without the original file the snapshot is removed from
										// both sides of the comment and the Snapshot bit from its
										// differences. The comment is then rebuilt and added as an
										// ordinary change.
										if (snapshot.data_small != null)
										{
											snapshot.data_small.Dispose();
											snapshot.data_small = null;
										}

										Log.Write("MarkerImport: skip Change snapshot {0}", file_path);

										//поправить скомм убрать снимок из него и из маркера
										scomm.prev_marker.snapshot = null;
										scomm.new_marker.snapshot = null;
										scomm.differences &= ~SMarker.Field.Snapshot;

										comment = Marker.Comment.create(scomm);
									}
								}

								if (comment != null)
								{
									// A comment that changes the marker is added alone and
									// followed by Change, after the batch has been flushed.
									// Comments that change nothing are batched.
									if (generateChange(marker, scomm))
									{
										check_add();
										addComments(marker, new List<Marker.Comment>() { comment }, false, false, src, false);
										Change(marker, false, src);
									}
									else
									{
										add_list.Add(comment);
									}
								}
							}
							// Flushes the last batch once all comments are processed.
							check_add();

							checkIAmWatcher(marker, src);
						}
					}

					// Files unpacked for storage_origin sit in a folder named by its cacheId; the
					// folder is removed once every marker has been processed.
					var folder = Cache.FolderStorage.folder_path + "/" + storage_origin.cacheId.guid;

					if (Directory.Exists(folder))
						Directory.Delete(folder, true);
				}
			}
			catch (Exception ex)
			{
				// Markers already imported before the exception stay imported; only the return
				// value reports the failure.
				Log.Write("{0}", ex.ToString());
				return false;
			}
			return true;
		}

		/// <summary>
		/// Moves a local project's markers to the cloud. It exports them to a temporary archive,
		/// reimports them with new GUIDs, and deletes the originals. Export must succeed before
		/// anything is imported, and the import before anything is deleted: after a failed import the
		/// originals stay (beside any copies it made). Import errors are only logged, so res
		/// reflects just the open step.
		/// </summary>
		public ResultInfo ConvertLocalToCloud(ProjectReference _projectReference)
		{
			// A reference with only the file path (no bucket) opens the project's local copy.
			ProjectReference localPrjRef = new ProjectReference(null, _projectReference.FilePath, null);
			var res = OpenProject(localPrjRef, null, false, false, false);

			if (!res.IsOk)
				return res;

			List<Marker> list;
			GetAllLoaded(out list);

			// With no markers, nothing is exported or deleted; the project is just closed and the
			// open result is returned.
			if (list.Count > 0)
			{
				//export all in file
				var tempName = System.IO.Path.GetTempFileName();
				if (!Export(list, tempName))
				{
					CloseProject();
					return new ResultInfo(Result.IOError, null, null);
				}

				// The originals are deleted only when the import succeeds. The reimport renames
				// all GUIDs, so the copies and the originals can exist side by side.
				if (import(tempName, true, SMarkerOperation.Src.Convert))
					foreach (var marker in list)
						Delete(marker);

				// Temporary-file cleanup errors are ignored; they do not change the result.
				try
				{
					if (File.Exists(tempName))
						File.Delete(tempName);
				}
				catch { }

				// Flushes the cache so the deletions and new markers are written before the
				// project closes.
				cache.Flush();
			}

			CloseProject();

			return res;
		}

		/// <summary>
		/// Applies one clash-import operation to the open project, marked with the ClashImport
		/// source. Nothing happens when no project is open. Except for Add, operations act only on
		/// markers already loaded, and markers that are not found are skipped silently. Codes
		/// without a case do nothing.
		/// </summary>
		public void addImportClashOp(SMarkerOperation op)
		{
			if (projectReference == null)
				return;

			op.src = SMarkerOperation.Src.ClashImport;

			switch (op.code)
			{
				case SMarkerOperation.Code.Add:
					// Add works on a new Marker built from in_marker, and the added event is
					// posted only when Add succeeds, events are enabled and a handler is attached.
					if (op.in_marker != null)
					{
						// need create copy
						Marker marker = new Marker(op.in_marker, false, false, false, false);
						if (Add(marker, op.src))
						{
							if (enable_events && OnMarkersAdded != null)
							{
								var _add_marker_list = new List<Marker>(1);
								_add_marker_list.Add(marker);
								postOnMarkersAdded(_add_marker_list);
							}
						}
					}
					break;

				case SMarkerOperation.Code.Readed:
					if (op.in_marker != null)
					{
						Marker marker = GetLoaded(op.in_marker.GUID);
						if (marker != null)
							Readed(marker);
					}
					break;

				case SMarkerOperation.Code.Change:
					if (op.in_marker != null)
					{
						Marker marker = GetLoaded(op.in_marker.GUID);
						if (marker != null)
						{
							marker.from(op.in_marker, true, false, false, true, false, false);
							Change(marker, false, op.src);
						}
					}
					break;

				case SMarkerOperation.Code.AddComments:
					if (op.in_marker != null && op.in_comments != null)
					{
						Marker marker = GetLoaded(op.in_marker.GUID);
						if (marker != null)
						{
							List<Marker.Comment> add_comments = new List<Marker.Comment>();

							foreach (var scomm in op.in_comments)
							{
								Marker.Comment comment = Marker.Comment.create(scomm);
								add_comments.Add(comment);
							}

							// The last argument tells addCommentsSplit whether the marker already
							// had comments before this batch.
							bool isComments = marker.orderComments != null && marker.orderComments.Count != 0;
							addCommentsSplit(marker, add_comments, false, false, op.src, isComments);
						}
					}
					break;

				case SMarkerOperation.Code.ReadedComments:
					if (op.in_marker != null)
					{
						Marker marker = GetLoaded(op.in_marker.GUID);
						if (marker != null)
							ReadedComments(marker);
					}
					break;
			}
		}

		// возвращает false если не нашли источник, преобразование отменять
		public bool GetBindTransform(ulong SceneId, out Transform_d transform)
		{
			transform = null;

			if (SceneId == 0)
				return true;

			if (project == null || project.IsDisposed)
				return false;

			var node = project.Prj4_GetBind3d(SceneId);
			if (node == null)
				return false;

			transform = node.transform;
			return true;
		}

		/// <summary>
		/// A null bind is treated like scene id 0: true with a null transform.
		/// </summary>
		public bool GetBindTransform(Marker.Bind3d bind, out Transform_d transform)
		{
			transform = null;
			if (bind == null) return true;
			return GetBindTransform(bind.SceneId, out transform);
		}

		/// <summary>
		/// Same as the Marker.Bind3d overload, but for the stored form of the binding.
		/// </summary>
		public bool GetBindTransform(SMarker.Bind3d bind, out Transform_d transform)
		{
			transform = null;
			if (bind == null) return true;
			return GetBindTransform(bind.scene_id, out transform);
		}


		/// <summary>
		/// Re-queues itself on MainThreadActions with a 0.1 delay while any marker still has an
		/// entry in the cache log, and calls answer once none has. On cancellation, answer runs at
		/// once and must check the cancellation itself. If a marker stays in the log, the polling
		/// never stops.
		/// </summary>
		void waitUploading(List<Marker> markers, ProgressAsyncInterface progress, Action answer)
        {
			if (progress != null && progress.isCancelRequest())
			{
				//Просили прервать - выходим (добавит на выходе)
				answer();
				return;
			}

			// A single marker still waiting is enough to wait again, so the scan stops at the
			// first one.
			bool flag = false;

			foreach (var marker in markers)
			{
				if (cache.existLogMarker(marker.GUID))
				{
					//Маркер ещё не закинулся
					flag = true;
					break;
				}
			}

			if (flag)
			{
				List<Marker> _markers = markers;
				ProgressAsyncInterface _progress = progress;
				Action _answer = answer;
				MainThreadActions.Add( 0.1f, () => {
					waitUploading(_markers, _progress, _answer);
				});
			}
			else
			{
				answer();
			}
		}

		/// <summary>
		/// Asks the web service to create an external issue from the markers and passes the link to
		/// answer. Parameters are checked first: a marker missing from the cache or a missing
		/// permission is answered at once. Otherwise the request waits until the markers are
		/// uploaded.
		/// </summary>
		public void RequestProcoreCreate(string subject, string question, string manager, List<Marker> markers, ProgressAsyncInterface progress, Action<ResultInfo, string> answer)
		{
			// doAnswer logs exceptions thrown by the caller's callback, so they do not escape into
			// the main-thread or web callback chain; a null answer is ignored.
			Action<ResultInfo, string> doAnswer = (ResultInfo resInfo, string url) => {
				if (answer != null)
				{
					try
					{
						answer(resInfo, url);
					}
					catch (Exception ex)
					{
						Log.Write(ex.ToString());
					}
				}
			};

			// manager is not checked, so it may be null or empty.
			if (projectReference == null || string.IsNullOrEmpty(subject) || string.IsNullOrEmpty(question) || markers == null || markers.Count == 0)
			{
				doAnswer( new ResultInfo(Result.WrongParameters, null, null), null);
				return;
			}

			var guids = new List<string>(markers.Count);

			foreach (var marker in markers)
			{
				SMarker smarker = cache.Get(marker.GUID);
				if (smarker == null)
				{
					doAnswer( new ResultInfo(Result.WrongParameters, String.Format("Marker {0} not found", marker.GUID), null), null);
					return;
				}

				// The request sends the cache's string guids, not the loaded markers.
				guids.Add(smarker.guid);
			}

			if (!cache.IsEnable( null, Marker.OP.AttachIssueToProcore))
			{
				doAnswer(new ResultInfo(Result.AccessDenied, null, null), null );
				return;
			}

			// The project reference is captured so that a project switched during the wait or the
			// request drops the answer; no callback is made at all in that case.
			ProjectReference prjRef = projectReference;

			waitUploading(markers, progress, () => {
				if (prjRef != projectReference)
					return;

				if (progress != null && progress.isCancelRequest())
				{
					doAnswer( new ResultInfo(Result.UserCancel, null, null), null);
				}
				else
					web.Request_ProcoreCreate(projectReference, subject, question, manager, guids, (ResultInfo resInfo, ProjectReference _prjRef, string url) => {
						if (_prjRef != projectReference)
							return;

						doAnswer(resInfo, url);
					});
			});
		}

		/// <summary>
		/// Same flow as RequestProcoreCreate, but attaches the markers to the existing issue RfiId
		/// instead of creating one.
		/// </summary>
		public void RequestProcoreAttach(string RfiId, List<Marker> markers, ProgressAsyncInterface progress, Action<ResultInfo, string> answer)
		{
			Action<ResultInfo, string> doAnswer = (ResultInfo resInfo, string url) => {
				if (answer != null)
				{
					try
					{
						answer(resInfo, url);
					}
					catch (Exception ex)
					{
						Log.Write(ex.ToString());
					}
				}
			};

			if (projectReference == null || string.IsNullOrEmpty(RfiId) || markers == null || markers.Count == 0)
			{
				doAnswer( new ResultInfo(Result.WrongParameters, null, null), null);
				return;
			}

			var guids = new List<string>(markers.Count);

			foreach (var marker in markers)
			{
				SMarker smarker = cache.Get(marker.GUID);
				if (smarker == null)
				{
					doAnswer( new ResultInfo(Result.WrongParameters, String.Format("Marker {0} not found", marker.GUID), null), null);
					return;
				}

				guids.Add(smarker.guid);
			}

			if (!cache.IsEnable( null, Marker.OP.AttachIssueToProcore))
			{
				doAnswer(new ResultInfo(Result.AccessDenied, null, null), null );
				return;
			}

			ProjectReference prjRef = projectReference;

			waitUploading(markers, progress, () => {
				if (prjRef != projectReference)
					return;

				if (progress != null && progress.isCancelRequest())
				{
					doAnswer(new ResultInfo(Result.UserCancel, null, null), null );
				}
				else
					web.Request_ProcoreAttach(projectReference, RfiId, guids, (ResultInfo resInfo, ProjectReference _prjRef, string url) => {

						if (_prjRef != projectReference)
							return;

						doAnswer(resInfo, url);
						
					} );
			});
		}

		/// <summary>
		/// True when the result is one of the nine listed codes or
		/// ProcoreAttachToClosedIssueException, false for every other code. Example: AccessDenied
		/// gives true, because the negated AND of inequalities is false for it.
		/// </summary>
		public static bool ErrorSkip(ResultInfo res)
		{
			// ошибки при которых дальнейшие запросы не имеют смысла и их нужно авторизовать
			return !(res.res != Result.WrongParameters &&
					res.res != Result.NoSuchMarker &&
					res.res != Result.AccessDenied &&
					res.res != Result.RequestEntityTooLarge &&
					res.res != Result.IssueStampABBRUniqueViolation &&
					res.res != Result.ExternalConnectionException &&
					res.res != Result.ExternalConnectionBadStatusException &&
					res.res != Result.ProcoreException &&
					res.res != Result.ProcoreCreationIssueException) ||
					res.res == Result.ProcoreAttachToClosedIssueException;
		}

		/// <summary>
		/// Builds a new list on each read, one MarkerError per MarkerError notification of the open
		/// project; the list is empty when no project is open.
		/// </summary>
		public List<MarkerError> Errors
		{
			get
			{
				var list = new List<MarkerError>();
				if (project != null && !project.IsDisposed)
				{
					project.NotificationForeach(Notification.TypeEnum.MarkerError, (Notification item) =>
					{
						list.Add(new MarkerError(project, item, null));
					});
				}
				return list;
			}
		}

		/// <summary>
		/// Deletes all MarkerError notifications; without an open project it does nothing.
		/// </summary>
		public void ErrorsClear()
		{
			if (project!=null && !project.IsDisposed)
			{
				project.NotificationDeleteAll(Notification.TypeEnum.MarkerError);
			}
		}

		// стирает файлы закрытых меток, которых точно больше не нужны
		public void UnloadClosedIssuesContent()
		{
			if (projectReference == null)
				return;

			var list = cache.All();
			foreach (var m in list)
			{
				// Закрытая метка
				if (m.id != 0 && m.status == SMarker.StatusEnum.Closed)
				{
					if (m.snapshot != null && String.IsNullOrEmpty(m.snapshot.links.original))
					{
						// снимок не выгружен, стирать нельзя
						continue;
					}

					// стираем снимок

					string filePath;
					if (cache.GetSnapshotFile(m, true, out filePath))
					{
						try { File.Delete(filePath); } catch { }
					}

					if (cache.GetSnapshotFile(m, false, out filePath))
					{
						try { File.Delete(filePath); } catch { }
					}

					// стираем вложения
					if (m.comments != null && m.comments.Count > 0)
					{
						foreach (var scomm in m.comments)
						{
							// Within comments, continue skips only the current comment, so other
							// uploaded attachments of the same marker are still deleted.
							if (scomm.type == SMarker.Comment.CommentType.Attachment ||
								scomm.type == SMarker.Comment.CommentType.Markups)
							{
								if (String.IsNullOrEmpty(scomm.links.original))
								{
									// вложение не выгружено, стирать нельзя
									continue;
								}

								if (cache.GetAttachmentFile(m, scomm, true, out filePath))
								{
									try { File.Delete(filePath); } catch { }
								}

								if (cache.GetAttachmentFile(m, scomm, false, out filePath))
								{
									try { File.Delete(filePath); } catch { }
								}
							}
							else if (scomm.type == SMarker.Comment.CommentType.Differences)
							{
								// For diff comments only the previous snapshot's files are
								// deleted, and only when that snapshot has an uploaded original.
								if (scomm.prev_marker != null && scomm.prev_marker.snapshot != null)
								{
									if (String.IsNullOrEmpty(scomm.prev_marker.snapshot.links.original))
									{
										// снимок не выгружен, стирать нельзя
										continue;
									}

									// стираем снимок

									if (cache.GetSnapshotFile(m, scomm.prev_marker.snapshot, true, out filePath))
									{
										try { File.Delete(filePath); } catch { }
									}

									if (cache.GetSnapshotFile(m, scomm.prev_marker.snapshot, false, out filePath))
									{
										try { File.Delete(filePath); } catch { }
									}
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Clears one project's cache folder. Both flags delete the whole folder; a single flag
		/// walks the tree and deletes only the database files (isClearDb) or only the rest
		/// (isClearContent). The results stay Ok when the folder name is empty or the folder is
		/// missing. An unexpected exception sets both results to IOError.
		/// </summary>
		public static void ClearCache(ProjectReference projectReference, bool isClearDb, bool isClearContent, out ResultInfo resClearDb, out ResultInfo resClearContent)
		{
			resClearDb = ResultInfo.Ok;
			resClearContent = ResultInfo.Ok;

			if (!isClearDb && !isClearContent)
				return;

			try
			{
				if (String.IsNullOrEmpty(projectReference.FolderName))
					return;

				var projectCacheFolder = Path.Combine(Cache.FolderStorage.folder_path, Cache.folderName(projectReference));

				if (!Directory.Exists(projectCacheFolder))
					return;

				Log.Write("MarkerAPI.ClearCache {0}/{1}: {2}", isClearDb, isClearContent, projectCacheFolder);

				if (isClearDb & isClearContent)
				{
					Directory.Delete(projectCacheFolder, true);
				}
				else
				{
					var db_path_files = new HashSet<String>();
					var db_name_files = new HashSet<String>();

					ResultInfo _resClearDb = ResultInfo.Ok;
					ResultInfo _resClearContent = ResultInfo.Ok;

					// clear is declared null first so the lambda can call itself for subfolders.
					// It returns true only when the folder was left empty.
					Func<DirectoryInfo, bool> clear = null;

					clear = (DirectoryInfo folder) =>
					{
						bool empty = true;

						var fileObjects = folder.GetFiles();
						if (fileObjects != null)
						{
							foreach (var entry in fileObjects)
							{
								string name = entry.Name;
								if (".".Equals(name) || "..".Equals(name))
								{
									continue;
								}

								// Comparing lowercased full paths makes the match
								// case-insensitive: projectCacheFolder/Tags matches the tags
								// entry. Files named marker count as database files in any
								// subfolder.
								string lname = Path.GetFullPath(entry.FullName).ToLowerInvariant();
								bool isDb = db_path_files.Contains(lname);
								if (!isDb)
									isDb = db_name_files.Contains(entry.Name.ToLowerInvariant());

								if (isClearContent)
								{
									if (isDb)
									{
										empty = false;
										continue;
									}
								}
								else if (isClearDb)
								{
									if (!isDb)
									{
										empty = false;
										continue;
									}
								}

								try
								{
									entry.Delete();
								}
								catch (Exception ex)
								{
									Log.Write(ex.ToString());
									var resInfo = new ResultInfo(Result.IOError, ex.Message, ex);
									// A failed delete sets the result of the flag being cleared; a
									// later failure overwrites an earlier one.
									if (isClearContent) _resClearContent = resInfo; else if (isClearDb) _resClearDb = resInfo;
									empty = false;
								}
							}
						}

						var folderObjects = folder.GetDirectories();
						if (folderObjects != null)
						{
							foreach (var entry in folderObjects)
							{
								string name = entry.Name;
								if (".".Equals(name) || "..".Equals(name))
								{
									continue;
								}

								// A subfolder is deleted only when its recursive clear left it
								// empty; a kept file anywhere inside keeps the whole chain of
								// parent folders.
								if (clear(entry))
								{
									try
									{
										entry.Delete();
									}
									catch (Exception ex)
									{
										Log.Write(ex.ToString());
										var resInfo = new ResultInfo(Result.IOError, ex.Message, ex);
										if (isClearContent) _resClearContent = resInfo; else if (isClearDb) _resClearDb = resInfo;
										empty = false;
									}
								}
								else
								{
									empty = false;
								}
							}
						}

						return empty;
					};

					// Database files are listed by full path at the top of the project cache
					// folder; only marker is matched by name alone.
					db_path_files.Add(Path.GetFullPath(Path.Combine(projectCacheFolder, "tags")).ToLowerInvariant());
					db_path_files.Add(Path.GetFullPath(Path.Combine(projectCacheFolder, "permissions")).ToLowerInvariant());
					db_path_files.Add(Path.GetFullPath(Path.Combine(projectCacheFolder, "log")).ToLowerInvariant());
					db_path_files.Add(Path.GetFullPath(Path.Combine(projectCacheFolder, "sync")).ToLowerInvariant());
					db_path_files.Add(Path.GetFullPath(Path.Combine(projectCacheFolder, "id")).ToLowerInvariant());
					db_path_files.Add(Path.GetFullPath(Path.Combine(projectCacheFolder, "team")).ToLowerInvariant());
					db_path_files.Add(Path.GetFullPath(Path.Combine(projectCacheFolder, "FilterPresets")).ToLowerInvariant());
					db_path_files.Add(Path.GetFullPath(Path.Combine(projectCacheFolder, "FilterPresetsLog")).ToLowerInvariant());
					db_path_files.Add(Path.GetFullPath(Path.Combine(projectCacheFolder, "Presets")).ToLowerInvariant());
					db_path_files.Add(Path.GetFullPath(Path.Combine(projectCacheFolder, "PresetsLog")).ToLowerInvariant());
					db_name_files.Add("marker");

					clear(new DirectoryInfo(projectCacheFolder));

					resClearDb = _resClearDb;
					resClearContent = _resClearContent;
				}
			}
			catch (Exception ex)
			{
				Log.Write(ex.ToString());
				var resInfo = new ResultInfo(Result.IOError, ex.Message, ex);
				resClearDb = resInfo;
				resClearContent = resInfo;
			}
		}

		public TaskExportFile NewTaskExportFile()
		{
			return new TaskExportFile(this);
		}

		/// <summary>
		/// Without answer the export is not started at all. The task runs on the thread pool and
		/// the answer is posted to the main thread. If the task fails, t.Result throws, the error
		/// is logged and answer is never called.
		/// </summary>
		public void RequestExportFile(Action<MarkerAPI, ResultInfo, List<Marker>> answer = null, List<Marker> markers = null, bool asBCF = false, bool asUpdateBCF = false, bool loadFullCache = false, string file_name = null,
										Action<MarkerAPI, TaskExportFile.Operation, ResultInfo, Action<bool?>> _requestSkip = null, ProgressAsyncInterface _progress = null
										)
		{
			if (answer == null)
				return;

			Task.Run(() => {
				var res_task = NewTaskExportFile().DoAsync(markers, asBCF, asUpdateBCF, loadFullCache, file_name, _requestSkip, _progress);
				res_task.ContinueWith((t) => {
					try
					{
						var res = t.Result;
						MainThreadActions.Add(() => {
							answer(res.api, res.resInfo, res.err_markers);
						});
					}
					catch (Exception ex)
					{
						Log.Write("{0}", ex.ToString());
					}
				});
			});
		}

		/// <summary>
		/// Loads the shared file on first use; a project with no entry returns DateTime.MinValue.
		/// </summary>
		public DateTime ProjectLastAccess(ProjectReference prj)
		{
			if (lastAccessMap_updateTime == DateTime.MinValue)
				lastAccessLoad();

			if (lastAccessMap.TryGetValue(prj, out SProjectLastAccess lastAccess))
				return lastAccess.lastAccess;
			else
				return DateTime.MinValue;
		}

		/// <summary>
		/// Merges the file's entries into lastAccessMap by key and keeps entries that are only in
		/// memory. The update time is set even when the file is missing or unreadable, so failed
		/// loads are not retried on every call.
		/// </summary>
		private void lastAccessLoad()
		{
			string fileName = Path.Combine(Cache.FolderStorage.folder_path, lastAccessFileName);
			try
			{
				if (File.Exists(fileName))
				{
					SProjectsLastAccess sProjectsLastAccess = null;
					using (FileStream fs = File.OpenRead(fileName))
					{
						sProjectsLastAccess = SProjectsLastAccess.Deserialize(fs);
					}
					if (sProjectsLastAccess != null && sProjectsLastAccess.list != null)
					{
						foreach (var item in sProjectsLastAccess.list)
						{
							// packed item
							ProjectReference prj = new ProjectReference(item.projectReference.bucketName, item.projectReference.filePath, null);
							lastAccessMap[prj] = item;
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.Write("{0}", ex);
			}
			lastAccessMap_updateTime = DateTime.UtcNow;
		}

		/// <summary>
		/// Records the access in memory only; it is written to disk by lastAccessSave.
		/// </summary>
		private void lastAccessOpen(ProjectReference prj)
		{
			if(lastAccessMap_updateTime == DateTime.MinValue)
				lastAccessLoad();
			SProjectReference refPrj = new SProjectReference() { bucketName = prj.BucketName, filePath = prj.FilePath };
			SProjectLastAccess lastAccess = new SProjectLastAccess() { projectReference = refPrj, lastAccess = DateTime.UtcNow };
			lastAccessMap[prj] = lastAccess;
		}

		/// <summary>
		/// Reloads first when the file was written after this map's last load or save, so entries
		/// written by another instance are merged before the whole map is written back.
		/// </summary>
		private void lastAccessSave(ProjectReference prj)
		{
			string fileName = Path.Combine(Cache.FolderStorage.folder_path, lastAccessFileName);
			if (lastAccessMap_updateTime == DateTime.MinValue)
			{
				lastAccessLoad();
			}
			else
			{
				// check if último acesso has been changed to any other instance of vim.dll
				try
				{ 
					if (File.Exists(fileName))
					{
						DateTime fileLastWriteTimeUtc = File.GetLastWriteTimeUtc(fileName);
						if(fileLastWriteTimeUtc > lastAccessMap_updateTime)
							lastAccessLoad();
					}
				}
				catch (Exception ex)
				{
					Log.Write("{0}", ex);
				}
			}

			try
			{
				SProjectReference refPrj = new SProjectReference() { bucketName = prj.BucketName, filePath = prj.FilePath };
				SProjectLastAccess lastAccess = new SProjectLastAccess() { projectReference = refPrj, lastAccess = DateTime.UtcNow };
				
				// update dic.
				lastAccessMap[prj] = lastAccess;


				// new SProjectsLastAccess from lastAccessMap
				SProjectsLastAccess sProjectsLastAccess = new SProjectsLastAccess() { list = new List<SProjectLastAccess>() };
				foreach(var kv in lastAccessMap)
					sProjectsLastAccess.list.Add(kv.Value);

				// save
				var folder_path = Path.GetDirectoryName(fileName);
				if (!Directory.Exists(folder_path))
					Directory.CreateDirectory(folder_path);

				using (FileStream fs = File.Open(fileName, FileMode.OpenOrCreate, FileAccess.Write))
				{
					SProjectsLastAccess.Serialize(fs, sProjectsLastAccess);
				}
				// The update time is set after the write, so this instance's own save does not
				// count as a newer file at the next check.
				lastAccessMap_updateTime = DateTime.UtcNow;
			}
			catch (Exception ex)
			{
				Log.Write("{0}", ex);
			}
		}

	}
}
