/*
 * Keeps the loaded markers (markersMap and markersList, which are always changed together) in step
 * with the cloud store, and queues local edits for upload. SyncList pulls server changes made
 * since the stored synchronized stamp and merges them into loaded markers. It adds new markers,
 * removes deleted ones, and after a full sync drops local markers the server did not return.
 * SyncComments and SyncAllComments fetch comment history. Add, Change, Delete and Readed apply an
 * edit locally, then hand an SMarkerOperation to beginOperation; permission or size failures are
 * recorded with cache.ErrorsAdd instead of being uploaded. The uploadingFields helpers rebuild
 * each marker's UploadingFields from the Change operations in the cache log.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net;
using System.IO;
using System.Data;
using amazon.lib;
using ralveto;
using static ralveto.Utils;

using ICSharpCode.SharpZipLib.GZip;

namespace vim
{
	public partial class MarkerAPI
	{
		/// <summary>
		/// Runs the incremental marker download. answer gets progress 0 when the request is sent
		/// and 100 on every finishing path. A call made while a sync is already running is answered
		/// with Conflict at once.
		/// </summary>
		public void SyncList(Action<ResultInfo, int> answer = null, bool detach = false)
		{
			if (projectReference == null) return;

			if (syncList_execute)
			{
				doSyncListEvent(new ResultInfo(Result.Conflict), 100, answer);
				return;
			}

			syncList_executed = true;

			// Detach or do-not-disturb mode uses MarkerWebOperationEnabled instead of
			// MarkerOperationEnabled; a false result answers Offline at 100.
			bool res = (detach || GlobalConfig.IsDoNotDisturbMode) ? web.MarkerWebOperationEnabled() : web.MarkerOperationEnabled();
			if (!res)
			{
				doSyncListEvent(new ResultInfo(Result.Offline), 100, answer);
				return;
			}

			// A local project has nothing to pull, so the call reports Ok at 100 without
			// contacting the server.
			if (!projectReference.IsCloudProject()) 
			{
				doSyncListEvent(ResultInfo.Ok, 100, answer);
				return;
			}

			SMarkerOperation request = new SMarkerOperation
			{
				projectReference = projectReference,
				code = SMarkerOperation.Code.GetChanges
			};

			// updateVer45 makes m.from refresh comments on every merged marker. It is set when
			// there is no stored sync state, or when that state predates Ver45. In the second case
			// synchronized is also reset to a fixed early stamp, so the server sends the changes
			// again from that point.
			bool updateVer45 = false;

			if (cache.cloud_sync != null)
			{
				request.synchronized = cache.cloud_sync.synchronized;
				if (cache.cloud_sync.version < SMarkerCloudSync.Version.Ver45)
				{
					request.synchronized = "2000-01-01 00:00:00";
					updateVer45 = true;
				}
			}
			else updateVer45 = true;

			// syncList_execute is cleared only by a reply with sync_complete, so overlapping calls
			// get Conflict instead of a second download.
			syncList_execute = true;
			doSyncListEvent(new ResultInfo(Result.Ok), 0, answer);

			Dictionary<System.Guid, Marker> existMap = null;

			// The callback can run several times for one request, and only the reply with
			// sync_complete finishes the sync. Replies whose projectReference differs from the
			// current one are ignored entirely.
			web.MarkerOperationExec(request, (op) =>
			{
				ResultInfo ri = op.ResInfo;
				if (!object.Equals(projectReference, op.projectReference)) return;
				if (op.sync_complete) syncList_execute = false;
				if (ri.IsOk)
				{
					if (op.tags != null)
					{
						if (addTags(op.tags)) postOnTagsChanged();
					}
					// On a full sync, existMap starts as every loaded marker with no pending local
					// add in the cache log. Each marker the server returns is struck from it, so
					// whatever remains at completion exists only locally. The map is built once,
					// on the first full-sync batch.
					if (op.sync_full && existMap == null)
					{
						existMap = new Dictionary<Guid, Marker>();
						foreach (Marker m in markersList)
						{
							if (!cache.existLogAddMarker(m.GUID)) existMap.Add(m.GUID, m);
						}
					}

					List<Marker> addMarkers = new List<Marker>();
					List<Marker> removeMarkers = new List<Marker>();

					if (op.out_markers != null)
					{
						foreach (SMarker sm in op.out_markers)
						{
							// GetLoaded returns null when the server marker is not loaded, so a
							// server deletion of such a marker is ignored.
							Marker m = GetLoaded(sm.GUID);

							if (sm.status == SMarker.StatusEnum.Deleted)
							{
								if (m != null) removeMarkers.Add(m);
							}
							else
							{
								if (m != null)
								{
									// fixUnread runs before the merge, while m still holds its
									// pre-merge state.
									fixUnread(m, sm);

									// The merge saves no snapshot, commits no transaction and
									// keeps existing comments. It returns the set of changed
									// fields, and only a non-empty set raises a change event.
									Marker.Field changes = m.from(sm, out_noSaveSnapshot: true, out_noCommitTransaction: true, isReplaceComments: false, updateComments: updateVer45);
									if (changes != Marker.Field.None) postOnMarkerChanged(m, changes);
								}
								else
								{
									if (cache.existLogDeleteMarker(sm.GUID))
									{
										//marker deleting in progress (but not sync not yet responded about it) 
										//=> do not add marker from web
										continue;
									}

									// A server marker with no creation time is not added.
									if (sm.created == DateTime.MinValue)
									{
										continue;
									}

									//new marker
									m = new Marker(sm);
									// A marker built from server data is marked as posted, unlike
									// markers created locally by Add. It goes into both
									// collections and is reported in one batched added event after
									// the loop.
									m.isPosted = true;
									markersMap.Add(m.GUID, m);
									markersList.Add(m);

									addMarkers.Add(m);

									addClash(m);
								}


								// Tags of both merged and new markers join the project tag list;
								// the tag event fires only when addTags reports something new.
								if (addTags(m.Tags)) postOnTagsChanged();
							}

							//remove marker from existMap for check on sync all markers
							if (existMap != null && existMap.ContainsKey(sm.GUID)) existMap.Remove(sm.GUID);
						}
					}

					// cache.OperationComplete receives each successful batch before the deletions
					// collected in removeMarkers are applied.
					cache.OperationComplete(op);

					// Deletions gathered during the loop are applied after the merge. Each one
					// leaves both collections and the clash data and raises a delete event.
					foreach (Marker m in removeMarkers)
					{
						markersMap.Remove(m.GUID);
						markersList.Remove(m);

						postOnMarkerDeleted(m);

						delClash(m);
					}
					// This is called for every successful batch, even when addMarkers is empty.
					postOnMarkersAdded(addMarkers);

					// Only the final batch stores the server's synchronized stamp and marks the
					// state as Ver45, so the next SyncList asks only for later changes.
					// cloud_sync_changed and Changed flag the cache as modified.
					if (op.sync_complete)
					{
						if (cache.cloud_sync == null)
						{
							cache.cloud_sync = new SMarkerCloudSync();
						}
						cache.cloud_sync.synchronized = op.synchronized;
						cache.cloud_sync.version = SMarkerCloudSync.Version.Ver45;
						cache.cloud_sync_changed = true;
						cache.Changed = true;

						// Markers still in existMap were not returned by the full sync and have no
						// pending add. Example: A, B and C are loaded and C is awaiting upload;
						// the server returns only A; existMap ends as {B}, and B is removed.
						if (existMap != null && existMap.Count > 0)
						{
							foreach (KeyValuePair<Guid, Marker> kv in existMap)
							{
								Marker m = kv.Value;
								markersMap.Remove(m.GUID);
								markersList.Remove(m);
								postOnMarkerDeleted(m);
								delClash(m);
							}
						}

						// Each operation held in cacheOpInExecSyncList is ended with Ok here. The
						// list is cleared below whether or not the sync succeeded.
						if (cacheOpInExecSyncList != null)
						{
							foreach (SMarkerOperation opCheck in cacheOpInExecSyncList)
							{
								endOperation(ResultInfo.Ok, opCheck);
							}
						}

						updateMarkersUnreadedComments();
					}
				}

				// Completion handling also runs for failed replies: the list is cleared, the
				// synced event fires, answer gets the result at 100, and uploadStep is started.
				if (op.sync_complete)
				{
					cacheOpInExecSyncList = null;
					postOnMarkersSynced();
					doSyncListEvent(ri, 100, answer);
						
					uploadStep(); //for check pending operations
				}
			});
		}

		/// <summary>
		/// Fetches comments newer than marker.LastRequestOrderComments. It answers Ok at once,
		/// without a request, for a local project, when nothing newer is known, or when marker.Id
		/// is 0. While a fetch for this marker is running, further callers are queued in
		/// requestsSyncComments and answered when it ends, so a marker has at most one comment
		/// request in flight.
		/// </summary>
		public void SyncComments(Marker marker, Action<ResultInfo, int, Marker> answer)
		{
			if (projectReference == null) return;

			if (!projectReference.IsCloudProject())
			{
				if (answer != null)
				{
					// Exceptions thrown by answer are logged so they do not escape SyncComments.
					try { answer(ResultInfo.Ok, 100, marker); }
					catch (Exception e) { Log.Write("{0}", e.ToString()); }
				}
			
				return;
			}

			int from_last_order_comments = marker.LastRequestOrderComments;

			// Example: with LastRequestOrderComments 12 and LastOrderComments 12, everything up to
			// order 12 was already fetched, so nothing is requested. With LastOrderComments 15,
			// the request asks from order 12.
			if (from_last_order_comments >= marker.LastOrderComments)
			{
				if (answer != null)
				{
					try { answer(ResultInfo.Ok, 100, marker); }
					catch (Exception e) { Log.Write("{0}", e.ToString()); }
				}
			
				return;
			}

			if (marker.Id == 0)
			{
				if (answer != null)
				{
					try { answer(ResultInfo.Ok, 100, marker); }
					catch (Exception e) { Log.Write("{0}", e.ToString()); }
				}
			
				return;
			}

			if (marker.IsExecSyncComments)
			{
				if (answer != null)
				{
					if (marker.requestsSyncComments == null) marker.requestsSyncComments = new List<Action<ResultInfo, int, Marker>>();
					marker.requestsSyncComments.Add(answer);
				}
			
				return;
			}

			// The request carries only the marker's GUID, followed by update_guid, as every
			// GUID-only SMarker in this file is.
			SMarker in_marker = new SMarker
			{
				GUID = marker.GUID
			};
			in_marker.update_guid();

			SMarkerOperation request = new SMarkerOperation
			{
				projectReference = projectReference,
				in_marker = in_marker,
				from_last_order_comments = from_last_order_comments,
				code = SMarkerOperation.Code.GetComments
			};

			marker.IsExecSyncComments = true;

			web.MarkerOperationExec(request, (op) =>
			{
				ResultInfo ri = op.ResInfo;
				if (!object.Equals(projectReference, op.projectReference)) return;
 
				// The flag is cleared for every result, success or failure, so a later call can
				// issue a new request.
				marker.IsExecSyncComments = false;

				List<Marker.Comment> out_markerComments = null; 
				if (ri.IsOk)
				{ 
					// A returned header is merged with its transaction committed, unlike the merge
					// in SyncList.
					if (op.out_marker != null) marker.from(op.out_marker, out_noSaveSnapshot: true, out_noCommitTransaction: false, isReplaceComments: false, updateComments: false, isIgnoreReadOnlyField: false);

					if (op.out_comments != null)
					{
						// insertComments returns the comments it inserted, and these are marked as
						// already on the server.
						out_markerComments = marker.insertComments(op.out_comments);
						foreach (var mc in out_markerComments)
						{
							mc.isPosted = true;
					}
					}

					// Recording LastOrderComments as the last requested order makes the next call
					// return early unless newer comments are announced.
					marker.LastRequestOrderComments = marker.LastOrderComments;

					cache.OperationComplete(op);
				}

				// The direct caller is answered first, then the queued callers get the same
				// result. The queue is detached before they run, so a caller that starts a new
				// sync gets a fresh queue.
				if (answer != null) 
				{
					answer(ri, 100, marker);
				}

				if (marker.requestsSyncComments != null)
				{
					List<Action<ResultInfo, int, Marker>> answers = marker.requestsSyncComments;
					marker.requestsSyncComments = null;
					foreach (var ans in answers) { ans(ri, 100, marker); }
				}

				if (out_markerComments != null) postOnMarkerAddedComments(marker, out_markerComments);
					
				if (ri.IsOk && op.out_comments != null) // for unread marker
				{
					postOnMarkerChanged(marker, Marker.Field.Header);
				}

				// Held comment operations are ended with Ok only when the fetch has caught up to
				// LastOrderComments; the holding list is dropped in every case.
				if (marker.LastRequestOrderComments == marker.LastOrderComments && marker.cacheCommentsInExecSyncComments != null)
				{
					foreach (SMarkerOperation opInProc in marker.cacheCommentsInExecSyncComments)
					{
						endOperation(ResultInfo.Ok, opInProc);
					}
				}
				marker.cacheCommentsInExecSyncComments = null;
			});
		}

		public TaskSyncComments NewTaskSyncComments()
		{
			return new TaskSyncComments(this);
		}

		/// <summary>
		/// Fetches comments for all markers; a local project is answered with Ok at 100 at once.
		/// The run state, including a copy of markersList taken now, is stored in t before t.amt()
		/// is started, so markers added or removed later are not part of this run.
		/// </summary>
		public void SyncAllComments(Action<ResultInfo, int> answer)
		{
			if (this.projectReference == null) return;

			if (!projectReference.IsCloudProject())
			{ 
				if (answer != null)
				{
					try { answer(ResultInfo.Ok, 100); }
					catch (Exception e) { Log.Write("{0}", e.ToString()); }
				}

				return;
			}

			lk t = new lk();
			t.amq = this;
			t.answer = answer;

			t.prjRef = this.projectReference;
			t.ans = answer;
			t.lst = new List<Marker>(this.markersList);
			// maxItems is half of ServicePointManager.DefaultConnectionLimit, using integer
			// division; a limit of 10 gives 5.
			t.maxItems = ServicePointManager.DefaultConnectionLimit / 2;
			if (t.maxItems < 0) t.maxItems = 1;
			t.indx = 0;
			t.items = 0;
			t.pr = 0;
			t.amt();
		}

		/// <summary>
		/// Validates a snapshot or attachment stream before upload. A null stream passes only for
		/// Import and ClashImport sources. Zero length gives WrongParameters and a length above
		/// web.MAX_UPLOAD_SIZE() gives RequestEntityTooLarge. An exception while reading Length, as
		/// from a non-seekable stream, becomes IOError. test_exception returns an error before any
		/// check.
		/// </summary>
		private ResultInfo checkSnapshotOrAttachLength(Stream stream, SMarkerOperation.Src src, bool test_exception = false)
		{
			if (test_exception) return new ResultInfo(Result.UnexpectedError, "TEST EXCEPTION");

			try
			{
				if (stream == null)
				{
					if (src == SMarkerOperation.Src.ClashImport ||
						src == SMarkerOperation.Src.Import) return ResultInfo.Ok;

					Log.Write("MarkerAPI.checkSnapshotOrAttachLength: stream empty");
					return new ResultInfo(Result.WrongParameters, "Stream is empty");
				}

				long sl = stream.Length;
				if (sl == 0)
				{
					Log.Write("MarkerAPI.checkSnapshotOrAttachLength: stream lenght == 0");
					return new ResultInfo(Result.WrongParameters, "Stream lenght == 0");
				}
				if (sl > web.MAX_UPLOAD_SIZE())
				{
					Log.Write("MarkerAPI.checkSnapshotOrAttachLength: stream lenght {0} > {1}", sl, web.MAX_UPLOAD_SIZE());
					return new ResultInfo(Result.RequestEntityTooLarge, String.Format("Stream lenght {0} > {1}", sl, web.MAX_UPLOAD_SIZE()));
				}
			}
			catch (Exception e)
			{
				Log.Write("{0}", e.ToString()); 
				return new ResultInfo(Result.IOError, e.Message, e);
			}

			return ResultInfo.Ok;
		}

		public void Add(Marker marker)
		{
			Add(marker, SMarkerOperation.Src.Regular);
		}

		/// <summary>
		/// updateMarkupsCommentGUID runs before Add. The markup comment is posted only when Add
		/// accepted the marker, with close/open and watcher checks on.
		/// </summary>
		public void Add(Marker marker, Marker.MarkupsComment markupsComment, SMarkerOperation.Src src = SMarkerOperation.Src.Regular)
		{
			if (projectReference == null) return;

			marker.updateMarkupsCommentGUID(markupsComment);

			if (Add(marker, src))
			{
				addComments(marker, new List<Marker.Comment>(1) { markupsComment }, true, true, src, false);
			}
		}

		/// <summary>
		/// Adds a new marker locally and queues its Add operation. It returns false, after
		/// disposing the snapshot streams, when the cache refuses CreateMarker. A snapshot that
		/// fails the length check is dropped and logged as a Snapshot error, but the marker is
		/// still added.
		/// </summary>
		public bool Add(Marker marker, SMarkerOperation.Src src)
		{
			if (projectReference == null) return false;

			if (!cache.IsEnable(null, Marker.OP.CreateMarker))
			{
				if (marker.snapshot != null)
				{
					if (marker.snapshot.Data_original != null) marker.snapshot.Data_original.Dispose();
					if (marker.snapshot.Data_small != null) marker.snapshot.Data_small.Dispose();

					marker.snapshot.Data_original = null;
					marker.snapshot.Data_small = null;
				}

				return false;
			}

			if (marker.snapshot != null)
			{
				ResultInfo ri = checkSnapshotOrAttachLength(marker.snapshot.Data_original, src);
				if (!ri.IsOk)
				{
					if (marker.snapshot != null)
					{
						if (marker.snapshot.Data_original != null) marker.snapshot.Data_original.Dispose();
						if (marker.snapshot.Data_small != null) marker.snapshot.Data_small.Dispose();

						marker.snapshot.Data_original = null;
						marker.snapshot.Data_small = null;

						marker.clearSnapshot();
					}

					SMarkerOperation errorOp = new SMarkerOperation
					{
						projectReference = projectReference,
						code = SMarkerOperation.Code.Add,
						in_marker = marker.create(),
						src = src,
						uploading_fields = (long)SMarker.Field.Snapshot,
						result = new SMarkerOperation.Result(ri)
					};
					cache.ErrorsAdd(errorOp);
				}
			}

			// Outside ClashImport, a snapshot left without original data is cleared. For example,
			// an Import with a null stream passes the length check but still ends up with no
			// snapshot.
			if (marker.snapshot != null && src != SMarkerOperation.Src.ClashImport)
			{
				if (marker.snapshot.Data_original == null)
				{
					if (marker.snapshot.Data_small != null) marker.snapshot.Data_small.Dispose();
					marker.snapshot.Data_small = null;
					marker.clearSnapshot();
				}
			}

			// When the user may not create tags, tags missing from tagsList are removed from the
			// marker and logged once as an AccessDenied error; the rest of the add goes on.
			if (cache.IsEnable(null, Marker.OP.CreateTag))
			{
				if (addTags(marker.Tags)) postOnTagsChanged();
			}
			else
			{
				List<string> useTags = null;
				if (marker.Tags != null && marker.Tags.Count > 0)
				{
					for (int i = 0; i < marker.Tags.Count; i++)
					{
						if (!tagsList.Contains(marker.Tags[i]))
						{
							if (useTags == null) useTags = new List<string>();
							useTags.Add(marker.Tags[i]);
						}
					}
				}
				if (useTags != null)
				{
					SMarkerOperation errorOp = new SMarkerOperation
					{
						projectReference = projectReference,
						code = SMarkerOperation.Code.Add,
						in_marker = marker.create(),
						src = src,
						uploading_fields = (long)SMarker.Field.Tags,
						result = new SMarkerOperation.Result(new ResultInfo(Result.AccessDenied, "Create tags"))
					};

					cache.ErrorsAdd(errorOp);

					foreach (string useTag in useTags) marker.Tags.Remove(useTag);
				}
			}

			// marker.create() builds the upload copy from the marker after the tag and snapshot
			// adjustments above.
			SMarkerOperation op = new SMarkerOperation
			{
				projectReference = projectReference,
				code = SMarkerOperation.Code.Add,
				in_marker = marker.create(),
				src = src
			};

			markersMap.Add(marker.GUID, marker);
			markersList.Add(marker);

			addClash(marker);

			marker.isPosted = false;

			beginOperation(op);

			// The streams are not disposed here; they are only detached from the marker after the
			// operation is begun.
			if (marker.snapshot != null)
			{
				marker.snapshot.Data_original = null;
				marker.snapshot.Data_small = null;
			}

			return true;
		}

		/// <summary>
		/// Like Add, but it also raises a one-marker added event when events are enabled and a
		/// handler is attached.
		/// </summary>
		protected internal void add(Marker marker, SMarkerOperation.Src src)
		{
			if (Add(marker, src))
			{
				// do event
				if (enable_events && OnMarkersAdded != null)
				{
					List<Marker> adds = new List<Marker>(1);
					adds.Add(marker);
					postOnMarkersAdded(adds);
				}
			}
		}

		public void Change(Marker marker, SMarkerOperation.Src src = SMarkerOperation.Src.Regular)
		{
			Change(marker, true, src);
		}

		public bool ChangeToPrevSnapshot(Marker marker, String backgroundName, SMarkerOperation.Src src = SMarkerOperation.Src.Regular)
		{
			if (projectReference == null) return false;

			return false;
		}

		/// <summary>
		/// Gives the marker a new snapshot under a random file name, clears BcfViewGuid, and then
		/// runs Change. The name ends in .png when the first four bytes at the stream's position
		/// match the PNG signature, and in .jpg otherwise.
		/// </summary>
		public void ChangeSnapshot(Marker marker, Stream data_original, Stream data_small, int sub_markups_type, SMarkerOperation.Src src = SMarkerOperation.Src.Regular)
		{
			if (projectReference == null) return;

			string suffix = ".jpg";

			// Detection needs a seekable stream with more than four bytes left; otherwise the .jpg
			// default stays.
			if (data_original != null && data_original.CanSeek && data_original.Length - data_original.Position > 4)
			{
				long pos = data_original.Position;
				// do/while(false) is a single pass whose break leaves it at the first mismatching
				// byte.
				do
				{
					if (data_original.ReadByte() != 0x89) break;
					if (data_original.ReadByte() != 0x50) break;
					if (data_original.ReadByte() != 0x4E) break;
					if (data_original.ReadByte() != 0x47) break;

					suffix = ".png";
				} while (false);

				// The position is restored so later reads start where the image data began.
				data_original.Position = pos;
			}

			Marker.Snapshot snapshot = new Marker.Snapshot(Guid.NewGuid().ToString() + suffix, data_original, data_small, sub_markups_type);

			marker.snapshot = snapshot;
			marker.InternalPropertySet("BcfViewGuid", null);

			Change(marker, true, src);
		}

		/// <summary>
		/// No explicit change time is given, and the current user's email is used.
		/// </summary>
		protected internal void Change(Marker marker, bool postDiff, SMarkerOperation.Src src)
		{
			Change(marker, postDiff, src, DateTime.MinValue, UserInfo.CurrentUserEMail);
		}

		/// <summary>
		/// Computes the difference between the marker and its cached server copy and queues it as a
		/// Change; a marker missing from the cache is ignored. Along the way it may add the
		/// assignee to watchers, drop a rejected snapshot, strip tags the user may not create, and
		/// post a differences comment. If the user can no longer see the marker, it also removes
		/// the marker locally.
		/// </summary>
		protected internal void Change(Marker marker, bool postDiff, SMarkerOperation.Src src, DateTime date_changes, string user)
		{
			if (projectReference == null) return;

			SMarker orig = cache.Get(marker.GUID);
			if (orig == null) return;

			bool checkAssigned = false;
			// The assignee check is skipped for Import, Convert and Remote sources.
			switch (src)
			{
				case SMarkerOperation.Src.Import:
				case SMarkerOperation.Src.Convert:
				case SMarkerOperation.Src.Remote: break;
				default: checkAssigned = marker.isChangedAssigned(cache, orig); break;
			}

			if (checkAssigned)
			{
				// A new assignee is added to watchers when the current user is the assignee and
				// may edit their own watching, or may edit watchers at all. The list is replaced
				// rather than changed in place, and an assignee already watching is not added
				// twice.
				if ((string.Equals(UserInfo.CurrentUserEMail, marker.Assigned) && cache.IsEnable(orig, Marker.OP.EditIAmWathcher))
					|| cache.IsEnable(orig, Marker.OP.EditWatchers))
				{
					if (marker.Watchers == null || !marker.Watchers.Contains(marker.Assigned))
					{
						List<string> newWatchers = null;
						if (marker.Watchers == null) newWatchers = new List<string>();
						else newWatchers = new List<string>(marker.Watchers);
						newWatchers.Add(marker.Assigned);
						marker.Watchers = newWatchers;
					}
				}
			}

			if (string.IsNullOrEmpty(user)) user = UserInfo.CurrentUserEMail;
			// changesComment collects the differing fields in differences while diff runs.
			// DateTime.MinValue means the comment keeps its own created time.
			SMarker.Comment changesComment = new SMarker.Comment().initDifferences(user);

			if (date_changes != DateTime.MinValue) changesComment.created = date_changes;

			// cloud...
			Marker.Field changes = Marker.Field.None;
			// The original snapshot, its time and the tags are saved before diff; the
			// snapshot-failure path restores orig and the marker from them, and the tag check
			// compares against them.
			SMarker.Snapshot snapshot_orig = orig.snapshot;
			DateTime t_snapshot_orig = orig.t_snapshot;
			List<string> tags_orig = orig.tags != null ? new List<string>(orig.tags) : new List<string>();
			SMarker changed = marker.diff(projectReference, src, cache, orig, changesComment, ref changes);
			if (changes != Marker.Field.None) postOnMarkerChanged(marker, changes);

			// A null result from diff means there is nothing to upload, so the new snapshot
			// streams are disposed.
			if (changed == null)
			{
				if (marker.snapshot != null)
				{
					if (marker.snapshot.Data_original != null)
					{
						marker.snapshot.Data_original.Dispose();
						marker.snapshot.Data_original = null;
					}
					if (marker.snapshot.Data_small != null)
					{
						marker.snapshot.Data_small.Dispose();
						marker.snapshot.Data_small = null;
					}
				}
				return;
			}

			// Only a snapshot without an original link has its stream checked. On failure, the
			// outgoing copy and the marker fall back to the previous snapshot and an error is
			// logged. If Snapshot was the only difference, the method stops there.
			if (changed.snapshot != null && string.IsNullOrEmpty(changed.snapshot.links.original))
			{
				ResultInfo ri = checkSnapshotOrAttachLength(changed.snapshot.data_original, src);
				if (!ri.IsOk)
				{
					if (changed.snapshot.data_original != null) changed.snapshot.data_original.Dispose();
					marker.snapshot.Data_original = null;

					if (changed.snapshot.data_small != null) changed.snapshot.data_small.Dispose();
					marker.snapshot.Data_small = null;

					changed.snapshot.data_original = null;
					changed.snapshot.data_small = null;
					changed.snapshot = null;
					changed.t_snapshot = DateTime.MinValue;

					marker._setSnapshot(Marker.Snapshot.New(snapshot_orig), t_snapshot_orig);
					orig.snapshot = snapshot_orig;
					orig.t_snapshot = t_snapshot_orig;

					SMarkerOperation errorOp = new SMarkerOperation
					{
						projectReference = projectReference,
						code = SMarkerOperation.Code.Change,
						in_marker = changed,
						src = src,
						uploading_fields = (int)changesComment.differences,
						result = new SMarkerOperation.Result(ri)
					};

					cache.ErrorsAdd(errorOp);

					// delete snapshot error in changes fields
					changesComment.differences &= ~SMarker.Field.Snapshot;
					if (changesComment.differences == SMarker.Field.None) return; 
				}
			}

			if (cache.IsEnable(null, Marker.OP.CreateTag))
			{
				if (addTags(marker.Tags)) postOnTagsChanged();
			}
			else
			{
				if (marker.Tags != null && marker.Tags.Count > 0)
				{
					List<string> useTags = null;
					for (int i = 0; i < marker.Tags.Count; i++)
					{
						if (!tagsList.Contains(marker.Tags[i]))
						{
							if (useTags == null) useTags = new List<string>();
							useTags.Add(marker.Tags[i]);
						}
					}
					if (useTags != null)
					{
						SMarkerOperation errorOp = new SMarkerOperation
						{
							projectReference = projectReference,
							code = SMarkerOperation.Code.Change,
							in_marker = marker.create(),
							src = src,
							uploading_fields = (long)SMarker.Field.Tags,
							result = new SMarkerOperation.Result(new ResultInfo(Result.AccessDenied, "Create tags"))
						};

						cache.ErrorsAdd(errorOp);

						foreach (string useTag in useTags) marker.Tags.Remove(useTag);
						marker.updateTagsSet();

						postOnMarkerChanged(marker, Marker.Field.Tags);

						// Unknown tags are also removed from the outgoing copy. If the tags that
						// remain equal the tags stored before the change, for example both {a,b},
						// then Tags is not counted as a difference.
						if (changed.tags != null)
						{
							// i is stepped back after RemoveAt so the element that moved into slot
							// i is also checked. Example: for [x, y] with both unknown, x is
							// removed at 0, i returns to 0, and y, now at 0, is removed.
							for (int i = 0; i < changed.tags.Count; i++)
							{
								if (!tagsList.Contains(changed.tags[i]))
								{
									changed.tags.RemoveAt(i);
									i--;
								}
							}

							bool useDiff = true;
							if (tags_orig.Count == changed.tags.Count)
							{
								foreach (string tag in changed.tags)
								{
									if (!tags_orig.Contains(tag))
									{
										useDiff = false;
										break;
									}
								}
							}
							else useDiff = false;

							if (useDiff)
							{
								changesComment.differences &= ~SMarker.Field.Tags;
							}
						}
					}
				}
			}

			// uploading_fields is taken from differences after the snapshot and tag adjustments.
			SMarkerOperation op = new SMarkerOperation
			{
				projectReference = projectReference,
				code = SMarkerOperation.Code.Change,
				in_marker = changed,
				src = src,
				uploading_fields = (int)changesComment.differences
			};

			marker.isPosted = false;

			// A differences comment is posted only when postDiff is set and something other than
			// markups alone changed; Markups together with Tags still posts one.
			if (changesComment.differences != SMarker.Field.None && changesComment.differences != SMarker.Field.Markups)
			{
				if (postDiff)
				{ 
					List<Marker.Comment> diffs = new List<Marker.Comment>(1);
					Marker.DiffComment diff = new Marker.DiffComment();
					diff.from(changesComment);
					diffs.Add(diff);

					addComments(marker, diffs, false, false, src, false);
				}
			}

			beginOperation(op);

			// uploadingFieldsUpdate then recomputes the marker's uploading fields from the Change
			// operations in the cache log.
			if (changesComment.differences != SMarker.Field.None)
			{
				postOnMarkerChanged(marker, (Marker.Field)changesComment.differences);
				uploadingFieldsUpdate(marker);
			}

			// If the user lacks ManageProjectRights and the changed marker is no longer available
			// to them, a Remote Delete flagged delete_not_available is passed straight to
			// endOperation with Ok instead of being queued with beginOperation.
			if (!IsEnable(marker, Marker.OP.ManageProjectRights) && !marker.isAvailable(IsEnable(marker, Marker.OP.ViewPublicIssue), IsOwner))
			{
				SMarker in_marker = new SMarker
				{
					GUID = marker.GUID
				};
				in_marker.update_guid();

				SMarkerOperation opNoAvailable = new SMarkerOperation
				{
					projectReference = projectReference,
					code = SMarkerOperation.Code.Delete,
					in_marker = in_marker,
					src = SMarkerOperation.Src.Remote,
					delete_not_available = true
				};

				endOperation(ResultInfo.Ok, opNoAvailable);
			}

			updateMarkersUnreadedComments();
		}

		/// <summary>
		/// For cloud projects only, when the cached copy allows the attach permission and the
		/// marker has a linked record id, this queues a Change. The Change carries only the GUID
		/// and a copy of that record from create(), with uploading_fields naming that one field.
		/// </summary>
		public void ProcoreDetach(Marker marker)
		{
			if (projectReference == null || !projectReference.IsCloudProject()) return;

			SMarker orig = cache.Get(marker.GUID);
			if (orig == null) return;

			if (!cache.IsEnable(orig, Marker.OP.AttachIssueToProcore)) return;

			if (marker.procore == null || string.IsNullOrEmpty(marker.procore.id)) return;

			SMarker in_marker = new SMarker()
			{
				GUID = marker.GUID,
				procore = marker.procore.create()
			};

			in_marker.update_guid();

			SMarkerOperation op = new SMarkerOperation()
			{
				projectReference = projectReference,
				code = SMarkerOperation.Code.Change,
				in_marker = in_marker,
				src = SMarkerOperation.Src.Regular,
				uploading_fields = (long)SMarker.Field.Procore
			};

			marker.isPosted = false;

			beginOperation(op);

			uploadingFieldsUpdate(marker);
		}

		/// <summary>
		/// Rebuilds UploadingFields for all markers. Each one is cleared, then the uploading_fields
		/// of every Change in the cache log for a loaded marker are OR-ed in; for example, pending
		/// Changes with Tags and with Snapshot give Tags|Snapshot.
		/// </summary>
		private void uploadingFieldsReset()
		{
			foreach (Marker m in markersList) m.UploadingFields = Marker.Field.None;
			var log = cache.getLog();
			foreach (SMarkerOperation op in log)
			{
				if (op.code == SMarkerOperation.Code.Change && op.in_marker != null)
				{
					Marker m;
					if (markersMap.TryGetValue(op.in_marker.GUID, out m))
					{
						m.UploadingFields |= (Marker.Field)op.uploading_fields;
					}
				}
			}
		}

		/// <summary>
		/// Returns the OR of uploading_fields over the logged Change operations for one GUID, or
		/// None when there are none.
		/// </summary>
		private Marker.Field uploadingFieldsSearch(Guid guid)
		{
			Marker.Field ret = Marker.Field.None;
			var log = cache.getLog();
			foreach (SMarkerOperation op in log)
			{
				if (op.code == SMarkerOperation.Code.Change && op.in_marker != null && op.in_marker.GUID == guid)
				{
					ret |= (Marker.Field)op.uploading_fields;
				}
			}
			return ret;
		}

		/// <summary>
		/// Sets UploadingFields from the log and raises the uploading event only when the value
		/// differs; local projects are skipped.
		/// </summary>
		private void uploadingFieldsUpdate(Marker m)
		{
			if (!projectReference.IsCloudProject()) return;

			Marker.Field uploading_fields_new = m.UploadingFields;
            
			Marker.Field uploading_fields_orig = uploadingFieldsSearch(m.GUID);
			if (uploading_fields_orig != uploading_fields_new)
			{
				m.UploadingFields = uploading_fields_orig;
				postOnMarkerUploadingChanged(m, uploading_fields_orig);
			}
		}

		/// <summary>
		/// Delete raises no delete event; delete raises one by default.
		/// </summary>
		public void Delete(Marker marker)
		{
			delete(marker, false);
		}

		/// <summary>
		/// Refused when the cache denies DeleteMarker for the cached copy. The marker leaves both
		/// collections and the clash data before its Delete is begun. While that delete is logged,
		/// SyncList skips the same marker coming from the server.
		/// </summary>
		public void delete(Marker marker, bool postEvent = true)
		{
			if (projectReference == null) return;
			
			if (!cache.IsEnable(cache.Get(marker.GUID), Marker.OP.DeleteMarker)) return;

			SMarker in_marker = new SMarker
			{
				GUID = marker.GUID
			};
			in_marker.update_guid();

			SMarkerOperation op = new SMarkerOperation
			{
				projectReference = projectReference,
				code = SMarkerOperation.Code.Delete,
				in_marker = in_marker
			};

			markersMap.Remove(marker.GUID);
			markersList.Remove(marker);

			delClash(marker);

			beginOperation(op);

			if (postEvent) postOnMarkerDeleted(marker);

			updateMarkersUnreadedComments();
		}

		/// <summary>
		/// A marker already read is left alone; otherwise Unread is cleared locally and a GUID-only
		/// Readed operation is queued.
		/// </summary>
		public void Readed(Marker marker)
		{
			if (projectReference == null) return;
			if (marker.Unread == false) return;

			SMarker in_marker = new SMarker
			{
				GUID = marker.GUID
			};
			in_marker.update_guid();

			SMarkerOperation op = new SMarkerOperation
			{
				projectReference = projectReference,
				code = SMarkerOperation.Code.Readed,
				in_marker = in_marker
			};

			marker.Unread = false;

			beginOperation(op);
		}

		/// <summary>
		/// Gives every comment but the last the created time of the last one; lists of fewer than
		/// two comments are left unchanged. Example: comments at 10:00, 10:05 and 10:09 all end at
		/// 10:09.
		/// </summary>
		public void UpdateCreatedTime(List<Marker.Comment> comments)
		{
			if (comments == null || comments.Count < 2) return;

			int count = comments.Count;
			// last entry "recorded when closing issue"
			DateTime timeClosed = comments[count - 1].Created;

			// other entries must equal time closed
			for (int i = 0; i < count - 1; i++)
			{
				comments[i].SetCreated(timeClosed);
			}
		}

		public void AddComments(Marker marker, List<Marker.Comment> comments)
		{
			AddComments(marker, comments, SMarkerOperation.Src.Regular, true);
		}

		/// <summary>
		/// ClashImport turns off both the close/open check and the watcher check.
		/// </summary>
		public void AddComments(Marker marker, List<Marker.Comment> comments, SMarkerOperation.Src src, bool updateMarkups = true)
		{
			if (projectReference == null) return;
			
			bool checkCloseOpen = src != SMarkerOperation.Src.ClashImport;
			bool checkWatcher = src != SMarkerOperation.Src.ClashImport;

			addCommentsSplit(marker, comments, checkCloseOpen, checkWatcher, src, updateMarkups);
		}

		/// <summary>
		/// Keeps the original order and sends each attachment comment in its own addComments call,
		/// with the plain comments between attachments sent as batches. Example: [c1, c2, A, c3]
		/// gives the calls [c1, c2], [A] and [c3]. With no attachments the original list is passed
		/// unchanged, and an empty list sends nothing.
		/// </summary>
		private void addCommentsSplit(Marker marker, List<Marker.Comment> comments, bool checkCloseOpen, bool checkWatcher, SMarkerOperation.Src src, bool updateMarkups)
		{
			if (comments.Count > 0)
			{
				int start = 0;
				int count = 0;
				for (; count < comments.Count; count++)
				{
					if (comments[count] is Marker.BaseAttachmentComment)
					{
						if (start < count)
						{
							List<Marker.Comment> asComments = new List<Marker.Comment>(count - start);
							for (int index = start; index < count; index++) asComments.Add(comments[index]);
							addComments(marker, asComments, checkCloseOpen, checkWatcher, src, updateMarkups);
						}

						List<Marker.Comment> asCommentBA = new List<Marker.Comment>(1);
						asCommentBA.Add(comments[count]);
						addComments(marker, asCommentBA, checkCloseOpen, checkWatcher, src, updateMarkups);

						start = count + 1;
					}
				}

				if (start < count)
				{
					List<Marker.Comment> limitComments = comments;
					if (start != 0)
					{
						limitComments = new List<Marker.Comment>(count - start);
						for (int index = start; index < count; index++) limitComments.Add(comments[index]);
					}
					addComments(marker, limitComments, checkCloseOpen, checkWatcher, src, updateMarkups);
				}
			}
		}
	}
}
