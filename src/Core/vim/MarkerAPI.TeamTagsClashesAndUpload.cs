/*
 * Keeps the marker layer of an open project in step with the project's state. It rebinds markers
 * after a scene reload, tears down per-project state on close, refreshes team, permissions and
 * tags from web replies, reference-counts clash property values, and drives the upload of queued
 * marker operations. Web callbacks compare the reference they carry with projectReference before
 * changing anything, so a reply for a closed or switched project is dropped. upload_ops holds at
 * most one in-flight operation per marker GUID, and uploadStep and uploadStep_multy re-enter
 * themselves from completion callbacks until nothing is eligible or a failure stops the chain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

using amazon;
using amazon.lib;
using ralveto;

namespace vim
{
	public partial class MarkerAPI
	{

        #region Marker API
		/// <summary>
		/// Reapplies each marker's bind data from its cache entry against the current bind
		/// transform. When generate_event is set, events are enabled and there is a subscriber, the
		/// changed fields are gathered and posted as one batch.
		/// </summary>
		internal void UpdateLocalCoordSystem(bool generate_event = false)
		{
			List<MarkerChanged> list = null;
			// The list stays null unless someone will receive the batch, so no changes are
			// collected for nobody.
			if(generate_event && enable_events && OnMarkersChangedOnSceneReload != null) list = new List<MarkerChanged>();

			foreach(Marker M in markersList)
			{
				SMarker s = cache.Get(M.GUID);
				// Markers without a cache entry are left untouched.
				if(s != null)
				{
					Transform_d t;
					// ready tells each update call whether t holds a usable transform; the marker
					// is still updated when ready is false.
					bool ready = GetBindTransform(s.bind3d,out t);

					Marker.Field f;
													// ORing the flags from the four updates records
													// every part that changed; f stays zero only when
													// none of them reports a change.
													f  = M.updateBind3dCamera(ready,t,s.version,s.camera);
					f |= M.updateBind3dSectioncuts(ready,t,s.version,s.sectioncuts);
					f |= M.updateBind3dSheet(ready,t,s.version,s.sheet);
					f |= M.updateBind3dClash(s.clash);

					if(f != 0)
					{
						if(list != null)
						{
							list.Add(new MarkerChanged(){marker = M,filds = f});
						}
					}
				}
			}
			// The batch is posted after the loop, and only when at least one marker changed.
			if(list != null && list.Count > 0) postOnMarkersChangedOnSceneReload(list);
		}



		/// <summary>
		/// Announces the close and then turns events off, so listeners get this notice but nothing
		/// posted afterwards. It does nothing while no project is open.
		/// </summary>
		public void BeforeCloseProject()
		{
			if(projectReference != null)
			{
				sendOnProjectBeforeClose();
				enable_events = false;
			}
		}

		/// <summary>
		/// Returns the object to its no-project condition. projectReference is set to null here, so
		/// callbacks that compare against it drop replies arriving later.
		/// </summary>
		public void CloseProject()
		{
			if(projectReference != null)
			{
				// The team handler is removed only under the same cloud-project test used for it.
				if(projectReference.IsCloudProject()) UserInfo.OnChange -= TeamUpdate;
				sendOnProjectBeforeClose();
				cache.CloseProject();
				
				markersMap.Clear();
				markersList.Clear();

				// Kept in a local because projectReference is cleared below but lastAccessSave
				// still needs it.
				ralveto.ProjectReference _projectReference = projectReference;

				projectReference = null;
				project = null;
				team.Clear();
				team_changed = false;
				tagsList.Clear();
				isOwner = null;
				
				clashesCount = 0;
				foreach(var list in clashPropsLists) list.Clear();
				foreach(var dict in clashPropsCounts) dict.Clear();

				// Clearing the sync and upload flags lets the next project start with SyncList not
				// yet run and no uploads in flight.
				syncList_execute = false;
				syncList_executed = false;
				syncList_requestResync = false;
				cacheOpInExecSyncList = null;
				
				uploading = false;
				upload_ops.Clear();
				
				setProjectLocation(null);
				background_clear();

                // Listeners are told zero first, then the stored count is set to -1, a value
                // distinct from the zero just announced.
                sendMarkersUnreadedComments(0);
				markersUnreadedComments = -1;

				lastAccessSave(_projectReference);
                
                FilterPresets.CloseProject();
                Presets.CloseProject();
            }
		}

		/// <summary>
		/// Returns a copy, so callers can change the list without touching the stored team; with no
		/// project the copy is empty.
		/// </summary>
		public void GetTeam(out List<ralveto.Project.TeamUser> result)
		{
			if(projectReference == null)
			{
				result = new List<ralveto.Project.TeamUser>();
			}
			else result = new List<ralveto.Project.TeamUser>(team);
		}

		/// <summary>
		/// Both refreshes run only for an open cloud project with web marker operations enabled.
		/// They are independent requests, and their replies can arrive in either order.
		/// </summary>
		public void TeamAndPermissionUpdate()
		{
			if(IsOpen() && projectReference.IsCloudProject() && web.MarkerWebOperationEnabled())
			{
				teamUpdate();
				permissionsUpdate();
			}
		}
		/// <summary>
		/// Also serves as the UserInfo.OnChange handler for cloud projects, as the unsubscribe in
		/// CloseProject shows.
		/// </summary>
		public void TeamUpdate()
		{
			if(IsOpen() && projectReference.IsCloudProject() && web.MarkerWebOperationEnabled())
			{
				teamUpdate();
			}
		}

		/// <summary>
		/// Fetches the team and replaces the stored one only when it differs, so OnTeamChanged
		/// fires on real changes only.
		/// </summary>
		private void teamUpdate()
		{
			web.Request_ProjectTeam(projectReference,(ResultInfo res,ralveto.ProjectReference pReference,List<ralveto.Project.TeamUser> list) =>
			{
				// Drops replies that belong to a project other than the one now open.
				if(!Object.Equals(projectReference,pReference)) return;

				if(res.IsOk)
				{
					bool changed = true;

					// Duplicate user ids in the reply are removed, keeping the first entry. For
					// ids 5, 7, 5 the second 5 is dropped and list holds two users.
					Dictionary<int,ralveto.Project.TeamUser> dict = new Dictionary<int, ralveto.Project.TeamUser>();
					List<ralveto.Project.TeamUser> list_for_removed = new List<ralveto.Project.TeamUser>();

					foreach(var tu in list)
					{
						if(dict.ContainsKey(tu.UserId))
						{
							list_for_removed.Add(tu);
						}
						else
						{
							dict.Add(tu.UserId,tu);
						}
					}
					foreach(var tu in list_for_removed)
					{
						list.Remove(tu);
					}

					// A different size counts as changed. With equal sizes, each incoming user
					// must exist in the old team under the same id and compare equal to that
					// entry, or the team counts as changed.
					changed = !(team.Count == list.Count);

					if(!changed)
					{
						// Add would throw on a repeated id; teams stored by this method are
						// deduplicated before they are stored.
						Dictionary<int,ralveto.Project.TeamUser> _dict = new Dictionary<int,ralveto.Project.TeamUser>();
						foreach(var tu in team)
						{
							_dict.Add(tu.UserId,tu);
						}

						foreach(var tu in list)
						{
							if(!_dict.ContainsKey(tu.UserId))
							{
								changed = true;
								break;
							}

							if(!tu.Equals(_dict[tu.UserId]))
							{
								changed = true;
								break;
							}
						}
					}

					if(changed)
					{
						// isOwner is reset because it was derived from the previous team; the
						// IsOwner getter recomputes it on the next read.
						team = list;
						team_changed = true;
						isOwner = null;
						
						postOnTeamChanged();
					}
				}
			});
		}

		public void PermissionUpdate()
		{
			if(IsOpen() && projectReference.IsCloudProject() && web.MarkerWebOperationEnabled())
			{
				permissionsUpdate();
			}
		}
		/// <summary>
		/// Only successful replies are applied; SetPermissions itself checks that the reply still
		/// matches the open project.
		/// </summary>
		private void permissionsUpdate()
		{
			web.Request_ProjectPermissions(projectReference,(res,pReference,p) =>
			{
				if(res.IsOk) SetPermissions(pReference,p);
			});
		}

		/// <summary>
		/// Applies permissions only to an open cloud project matching pReference. The project
		/// params are updated when available, and the cache then decides whether anything changed.
		/// </summary>
		public void SetPermissions(ralveto.ProjectReference pReference,SPermissions p,bool updateProject = true)
		{
			if(IsOpen() && projectReference.IsCloudProject() && Object.Equals(projectReference,pReference))
			{
				if(project != null && !project.IsDisposed && project.Params != null)
				{
					project.Params.Permissions = p;
					project.updateProjectPropPermisions();
				}

				bool visibility_changed;
				// Listeners are notified only when the cache reports a change. When visibility
				// changed as well, markers the user may no longer see are pruned first and a
				// resync is started or deferred.
				if(cache.setPermissions(p,out visibility_changed))
				{
					if(visibility_changed) updateVisibility(true);
					postOnPermissionsChanged();
				}
			}
		}

		public bool IsExistPermissions()
		{
			if(projectReference == null) return false;
			//local project, always true
			if(!projectReference.IsCloudProject()) return true;
			//cloud project, depend from cache.permissions
			return cache.permissions != null;
		}

		/// <summary>
		/// With no project, or in read-only mode, every operation is refused. The listed
		/// project-wide operations are answered by the cache without a marker. All other operations
		/// need a marker that has a cache entry.
		/// </summary>
		public bool IsEnable(Marker marker,Marker.OP op)
		{
			if(projectReference == null) return false;
			if(read_only) return false;

			switch(op)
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
				// A null marker is passed because these operations are judged at project level.
				return cache.IsEnable(null,op);
			}

			// For per-marker operations, a missing marker, cache or cache entry means refused.
			if(marker == null) return false;
			if(cache == null) return false;

			SMarker m = cache.Get(marker.GUID);
			if(m == null) return false;

			return cache.IsEnable(m,op);
		}


		/// <summary>
		/// Lazily works out whether the signed-in user is the team owner, comparing e-mails without
		/// regard to case. It stays null while the team is empty, the project is absent or
		/// disposed, or no member is marked owner. It is recomputed after teamUpdate or
		/// CloseProject clears it.
		/// </summary>
		public bool? IsOwner
		{
			get
			{
				if(!isOwner.HasValue && team.Count > 0 && project != null && !project.IsDisposed)
				{
					var u = team.Find(_u => _u.IsOwner);
					if(u != null) isOwner = String.Equals(u.EMail,UserInfo.CurrentUserEMail,StringComparison.InvariantCultureIgnoreCase);
				}
				
				return isOwner;
			}
		}

		private void tagsUpdate()
		{
			web.Request_ProjectTags(projectReference,(res,pReference,tags) =>
			{
				if(res.IsOk)
				{
					setTags(pReference,tags);
				}
			});
		}
		/// <summary>
		/// Replaces the tag list wholesale in the project params, the local list and the cache,
		/// then notifies listeners. Replies for another project are ignored.
		/// </summary>
		private void setTags(ralveto.ProjectReference pReference,List<string> tags)
		{
			if(IsOpen() && projectReference.IsCloudProject() && Object.Equals(projectReference,pReference))
			{
				if(project != null && !project.IsDisposed && project.Params != null) project.Params.markerTags = tags;

				tagsList = tags;
				cache.setTags(tags);
				postOnTagsChanged();
			}
		}

		public void GetTags(out List<string> result)
		{
			if(projectReference == null)
			{
				result = new List<string>();
			}
			else result = new List<string>(tagsList);
		}

		/// <summary>
		/// Adds only tags not already known. If any were new, it queues them in the cache as
		/// pending and, for cloud projects, starts an upload. For input [a, b] where a is already
		/// known, only b is added and queued.
		/// </summary>
		public void AddTags(List<string> tags)
		{
			if(tags == null || tags.Count == 0) return;
			if(!IsOpen()) return;
			
			// Nothing is added when the cache refuses CreateTag.
			if(!cache.IsEnable(null,Marker.OP.CreateTag)) return;

			List<string> added = new List<string>(tags.Count);

			foreach(string t in tags)
			{
				// A tag repeated within tags is added once, because tagsList is updated inside the
				// loop.
				if(!tagsList.Contains(t))
				{
					added.Add(t);
					tagsList.Add(t);
				}
			}

			if(added.Count == 0) return;

			cache.addAddedTags(added);
			postOnTagsChanged();
			if(projectReference.IsCloudProject()) uploadStep();
		}
		/// <summary>
		/// Returns true when at least one tag was new. Unlike AddTags, it neither queues an upload
		/// nor notifies listeners.
		/// </summary>
		private bool addTags(List<string> tags)
		{
			if(tags == null) return false;
			
			bool ok = false;
			foreach(string t in tags) if(addTag(t)) ok = true;
			return ok;
		}
		private bool addTag(string tag)
		{	
			// Null or empty tags are skipped and count as not added.
			if(String.IsNullOrEmpty(tag)) return false;
				
			if(!tagsList.Contains(tag))
			{
				tagsList.Add(tag);
				return true;
			}
			else
			{
				return false;
			}
		}

		public bool IsExistClashes()
		{
			return clashesCount > 0;
		}

		/// <summary>
		/// For indices 0 through 6 this returns the stored sorted list itself, not a copy; any
		/// other index yields a new empty list.
		/// </summary>
		public List<string> GetClashProps(Marker.ClashProp prop)
		{
			int index = (int)prop;
			if(index < 0 || index >= 7) return new List<string>();

			return clashPropsLists[index];
		}
		
		/// <summary>
		/// Counts the marker as one more clash and adds each of its property values to per-property
		/// reference counts. A value enters the sorted list for its property on its first
		/// occurrence.
		/// </summary>
		private void addClash(Marker m,bool fire_events = true)
		{
			if(!m.IsExistClash()) return;
			
			clashesCount++;
			// The exist-changed event fires on the step from zero clashes to one.
			if(clashesCount == 1) postOnClashesExistChanged();

			for(int i = 0;i < 7;i++)
			{
				List<string> m_list = m.getClashPropList((Marker.ClashProp)i);
				if(m_list != null && m_list.Count > 0)
				{
					bool lists_changed = false;
					Dictionary<string,int> counts = clashPropsCounts[i];

					for(int j = 0;j < m_list.Count;j++)
					{
						string p = m_list[j];
						// If two markers carry value p, counts[p] becomes 2 while p appears once
						// in the list.
						if(counts.ContainsKey(p))
						{
							counts[p] = counts[p] + 1;
						}
						else
						{
							counts.Add(p,1);
							clashPropsLists[i].Add(p);
							lists_changed = true;
						}
					}

					if(lists_changed)
					{
						// The list is re-sorted only when a new value was added, and at most one
						// event is posted per property.
						clashPropsLists[i].Sort();
						if(fire_events) postOnClashPropChanged((Marker.ClashProp)i);
					}
				}
			}
		}
		/// <summary>
		/// Reverses addClash: it lowers the clash count and the reference counts, and drops a value
		/// from its list when its count reaches zero. Values absent from counts are ignored.
		/// </summary>
		private void delClash(Marker m,bool fire_events = true)
		{
			if(!m.IsExistClash()) return;
			
			clashesCount--;
			if(clashesCount == 0 && fire_events) postOnClashesExistChanged();

			for(int i = 0;i < 7;i++)
			{
				List<string> m_list = m.getClashPropList((Marker.ClashProp)i);
				if(m_list != null && m_list.Count > 0)
				{
					bool lists_changed = false;
					Dictionary<string,int> counts = clashPropsCounts[i];

					for(int j = 0;j < m_list.Count;j++)
					{
						string p = m_list[j];
						if(counts.ContainsKey(p))
						{
							int c = counts[p] - 1;
							// Continuing the example, removing one of two markers with p leaves
							// counts[p] at 1; removing the second removes p from both collections.
							if(c <= 0)
							{
								clashPropsLists[i].Remove(p);
								counts.Remove(p);
								lists_changed = true;
							}
							else
							{
								counts[p] = c;
							}
						}
					}

					// Removing an item from a sorted list keeps it sorted, so no sort is needed
					// here.
					if(lists_changed) if(fire_events) postOnClashPropChanged((Marker.ClashProp)i);
				}
			}
		}

		/// <summary>
		/// Removes markers the user may no longer see. A marker is kept if the user holds
		/// ManageProjectRights on it, or if it is available given the ViewPublicIssue right and
		/// ownership. Removal runs in a second loop because markersList cannot change while it is
		/// being enumerated.
		/// </summary>
		private void deleteUnVisibility(bool fire_events)
		{
			List<Marker> list = new List<Marker>();
			bool isEnableViewPublic = IsEnable(null,Marker.OP.ViewPublicIssue);
			foreach(Marker m in markersList)
			{
				if(!IsEnable(m,Marker.OP.ManageProjectRights) && !m.isAvailable(isEnableViewPublic,IsOwner)) list.Add(m);
			}

			foreach(Marker m in list)
			{
				markersMap.Remove(m.GUID);
				markersList.Remove(m);

				if(fire_events) postOnMarkerDeleted(m);
				delClash(m,fire_events);
			}

			// The cache then applies the same public-view rule to its own entries.
			cache.updateVisibility(isEnableViewPublic);
		}

		/// <summary>
		/// Sets the last-sync stamp to a fixed early value so the next SyncList starts from that
		/// point. The change flags make the cache store the new stamp.
		/// </summary>
		private void resetSyncTime()
		{
			if(cache.cloud_sync == null)
			{
				cache.cloud_sync = new SMarkerCloudSync();
			}
			cache.cloud_sync.synchronized = "2000-01-01 00:00:00";

			cache.cloud_sync_changed = true;
			cache.Changed = true;
		}

		/// <summary>
		/// Queues a resync that runs only if the same project is still open and no sync is running
		/// when the action executes. Capturing the reference now means a later project switch
		/// cancels it.
		/// </summary>
		private void tryReSync()
		{
			ralveto.ProjectReference pReference = projectReference;

			MainThreadActions.Add(()=>
			{
				if(Object.ReferenceEquals(pReference,projectReference) && !IsSyncingList())
				{
					deleteUnVisibility(true);
					resetSyncTime();
					SyncList(null);
				}
			});
		}

		/// <summary>
		/// With events on, a running sync defers the work by setting syncList_requestResync, which
		/// doSyncListEvent honours at progress 100; otherwise markers are pruned, the stamp is
		/// reset and a new sync starts. With events off, markers are pruned and the stamp reset,
		/// but no sync starts.
		/// </summary>
		private void updateVisibility(bool fire_events)
		{
			if(fire_events)
			{
				if(IsSyncingList())
				{
					syncList_requestResync = true;
					return;
				}
				else
				{
					deleteUnVisibility(fire_events);
					resetSyncTime();
					SyncList(null);
				}
			}
			else
			{
				deleteUnVisibility(fire_events);
				resetSyncTime();
			}
		}

		public bool IsSyncingList()
		{
			return syncList_execute;
		}

		public bool IsWebMarkerOperationEnabled()
		{
			return web.MarkerOperationEnabled();
		}
		
		public bool IsUploading()
		{
			return uploading;
		}

		/// <summary>
		/// Acts only for a signed-in cloud project. It refreshes tags and marks every logged
		/// operation as offline-originated. It starts SyncList only when a sync has already
		/// completed and none is running; otherwise the pending or running sync covers it.
		/// </summary>
		public void OnConnectionEstablished()
		{
			if(projectReference == null || !projectReference.IsCloudProject()) return;
			if(!UserInfo.IsLogin) return;

			tagsUpdate();

			var log = cache.getLog();
			foreach(var op in log)
			{
				op.src = SMarkerOperation.Src.RegularOffline;
			}

			if(syncList_execute || !syncList_executed)
			{
				//SyncList() will be later
			}
			else
			{
				SyncList(null);
			}

			FilterPresets.OnConnectionEstablished();
			Presets.OnConnectionEstablished();
		}

		/// <summary>
		/// Posts OnUploading only on a real state change, so repeated calls with the same value are
		/// silent.
		/// </summary>
		private void doTryUploadingEvent(bool _uploading)
		{
			if(uploading == _uploading) return;
			uploading = _uploading;
			postOnUploading();
		}

		/// <summary>
		/// Sends pending tags as one AddTags operation, then always moves on to the marker
		/// operation queue. The pending list is emptied before sending, so tags added meanwhile
		/// stay apart from this batch.
		/// </summary>
		private void uploadStep()
		{
			if(cache.IsExistAddedTags() && web.MarkerOperationEnabled())
			{
				List<string> tags = cache.AddedTags();
				cache.setAddedTags(new List<string>());

				SMarkerOperation op = new SMarkerOperation(){projectReference = projectReference,tags = tags,code = SMarkerOperation.Code.AddTags};
				web.MarkerOperationExec(op,(o) =>
				{
					if(Object.Equals(projectReference,o.projectReference))
					{
						ResultInfo res = o.ResInfo;

						// On success, or on an error ErrorSkip accepts, tags are fetched again so
						// the local list matches the server.
						if(res.IsOk || ErrorSkip(res))
						{
							tagsUpdate();
						}
						else
						{
							//не смогли отправить последние добавленные Tags на сервер,
							//за это время пользователь мог добавить еще какие-то Tags. Нужно объединить
							List<string> now = cache.AddedTags();
							foreach(string t in tags) if(!now.Contains(t)) now.Add(t);
							cache.setAddedTags(now);

							//но теперь если upload_ops пустой нужно повторить отправку
							if(upload_ops.Count == 0) uploadStep();
						}
					}
				});
			}

			uploadStep_multy();
		}

		/// <summary>
		/// Accepts a file only if it is non-empty, within the web size limit and readable. With
		/// checkPng, the first four bytes are compared to a fixed sequence and isPng is set when
		/// all match; files of four bytes or fewer are never marked. Any exception becomes an
		/// IOError result instead of propagating.
		/// </summary>
		private ResultInfo checkSnapshotOrAttachLength(string full_path,bool checkPng,out bool isPng,bool test_exception = false)
		{
			isPng = false;

			// test_exception forces an error result without touching the file.
			if(test_exception) return new ResultInfo(Result.UnexpectedError,"TEST EXCEPTION");

			try
			{
				FileInfo Fi = new FileInfo(full_path);
				long length = Fi.Length;
				if(length == 0)
				{
					Log.Write("MarkerAPI.checkSnapshotOrAttachLength: {0} lenght == 0", full_path);
					return new ResultInfo(Result.WrongParameters,String.Format("File '{0}' is empty",full_path));
				}

				if(length > web.MAX_UPLOAD_SIZE())
				{
					Log.Write("MarkerAPI.checkSnapshotOrAttachLength: {0} lenght {1} > {2}", full_path, length, web.MAX_UPLOAD_SIZE());
					return new ResultInfo(Result.RequestEntityTooLarge,String.Format("File '{0}' lenght {1} > {2}",full_path,length,web.MAX_UPLOAD_SIZE()));
				}

				using (FileStream fileStream = new FileStream(full_path, FileMode.Open, FileAccess.Read))
				{
					if(checkPng)
					{
						if(fileStream.Length > 4)
						{
							for (;;)
							{
								 if (fileStream.ReadByte() != 137) break;
								 if (fileStream.ReadByte() != 80) break;
								 if (fileStream.ReadByte() != 78) break;
								 if (fileStream.ReadByte() != 71) break;
								 isPng = true;
								 break;
							}
						}
					}
					else
					{
						//просто прочитать один байт, чтобы был exeption если файл зашифрован
						fileStream.ReadByte();
					}
				}

				return ResultInfo.Ok;
			}
			catch(Exception ex)
			{
				Log.Write("{0}",ex.ToString());
				return new ResultInfo(Result.IOError,ex.Message,ex);
			}
		}

		/// <summary>
		/// Starts uploads from the cache log until the parallel limit is reached or nothing is
		/// eligible. Each pass picks one operation, marks it executing, records it in upload_ops by
		/// marker GUID and sends it. The reply removes it and calls uploadStep again to keep the
		/// chain going.
		/// </summary>
		private void uploadStep_multy()
		{
			if(!web.MarkerOperationEnabled())
			{
				// While operations are disabled, only the uploading flag is refreshed from what is
				// still in flight.
				doTryUploadingEvent(upload_ops.Count > 0);
				return;
			}
			
			// The limit is half the default connection limit, clamped to 1 through 20. A
			// connection limit of 10 gives 5 parallel uploads, and a limit of 1 gives 1.
			int maxUploads = ServicePointManager.DefaultConnectionLimit / 2;
			if(maxUploads < 1) maxUploads = 1;
			//ограничиваем число параллельных загрузок до 20
			if(maxUploads > 20) maxUploads = 20;

			for(;;)
			{
				if(upload_ops.Count >= maxUploads) return;

				SMarkerOperation op = null;
				//по каждому маркеру отправляем только одну операцию из log, первую по порядку
				Dictionary<Guid,SMarkerOperation> nullable_guid_ops = new Dictionary<Guid, SMarkerOperation>();
		
				var log = cache.getLog();
				foreach(var _op in log)
				{
					if(_op.execute)
					{
						continue;
					}
					else
					{
						if(upload_ops.ContainsKey(_op.in_marker.GUID))
						{
							continue; //другой запрос на загрузку по этому маркеру уже параллельно идет, ждем
						}

						// Only the first eligible operation per marker is recorded, so one
						// marker's operations go out in log order.
						if(!nullable_guid_ops.ContainsKey(_op.in_marker.GUID)) nullable_guid_ops.Add(_op.in_marker.GUID,_op);

						// op tracks the eligible entry with the latest created time; it is then
						// mapped to the first eligible entry for that same marker.
						if(op == null) op = _op;
						else if(op.created < _op.created) op = _op;
					}
				}

				if(op != null) op = nullable_guid_ops[op.in_marker.GUID];

				// When nothing is eligible, the uploading flag reflects whether other uploads are
				// still running, and the loop ends.
				if(op == null)
				{
					doTryUploadingEvent(upload_ops.Count > 0);
					return;
				}
				
				doTryUploadingEvent(true);

				// Marking execute and adding to upload_ops before sending stops later passes from
				// picking this operation or another one for the same marker.
				op.execute = true;
				op.projectReference = projectReference;
				upload_ops.Add(op.in_marker.GUID,op);
				
				//op.in_marker.guid должен быть заполнен, иначе сервер не сможет его добавить
				if(String.IsNullOrEmpty(op.in_marker.guid))
				{
					//this is error, no id in marker
					Log.Write("Markers Upload: SKIP ERROR marker.guid == null, operation:{0}",op.code);

					op.execute = true;
					
					// Completion runs through MainThreadActions: it releases the marker, ends the
					// operation with WrongParameters and resumes the queue. The current pass
					// stops, and the deferred uploadStep starts the next one.
					MainThreadActions.Add(()=>
					{
						op.execute = false;
						upload_ops.Remove(op.in_marker.GUID);
						endOperation(new ResultInfo(Result.WrongParameters, "marker.guid == null"),op);
						uploadStep();
					});
					
					return;
				}

				//proc snapshot
				if(op.code == SMarkerOperation.Code.Add || op.code == SMarkerOperation.Code.Change)
				{
					// The snapshot file is checked before sending. A passing file gets its path
					// and a MIME type chosen by isPng. A failing one is removed from the
					// operation, and the failure is recorded in the cache errors.
					if(op.in_marker.snapshot != null)
					{
						string snapshot;
						cache.GetSnapshotFile(op.in_marker,false,out snapshot);

						if(!String.IsNullOrEmpty(snapshot))
						{
							bool isPng;
							ResultInfo check_res = checkSnapshotOrAttachLength(snapshot,true,out isPng,false);

							if(check_res.IsOk)
							{
								op.in_marker.snapshot.data_path_original = snapshot;
								if(isPng) op.in_marker.snapshot.data_mime_type = Marker.BaseAttachmentComment.Mime[2];
								else      op.in_marker.snapshot.data_mime_type = Marker.BaseAttachmentComment.Mime[1];
							}
							else
							{
								if(op.code == SMarkerOperation.Code.Add)
								{
									//снапшот при создании маркера загрузить нельзя: удаляем снапшот из Marker, SMarker и операции
									Marker m = GetLoaded(op.in_marker.GUID);
									SMarker s = cache.Get(op.in_marker.GUID);

									// The live marker and cache entry are cleared only if they
									// still hold the operation's snapshot time, so a snapshot
									// taken since then is kept.
									if(m != null && s != null && m.t_snapshot == op.in_marker.t_snapshot)
									{
										m._setSnapshot(null,DateTime.MinValue);

										s.snapshot = null;
										s.t_snapshot = DateTime.MinValue;
										s.changed = true;
										
										postOnMarkerChanged(m,Marker.Field.Snapshot);
									}

									op.in_marker.snapshot = null;
									op.in_marker.t_snapshot = DateTime.MinValue;

									//складываем ошибку в лог
									cache.ErrorsAdd(new SMarkerOperation(){projectReference = projectReference,code = op.code,in_marker = op.in_marker,src = op.src,uploading_fields = op.uploading_fields,result = new SMarkerOperation.Result(check_res)});
								}
								else
								{
									//снапшот при изменении маркера загрузить нельзя: восстанавливаем предыдущий снапшот

									Marker m = GetLoaded(op.in_marker.GUID);
									SMarker s = cache.Get(op.in_marker.GUID);

									if(m != null && s != null && m.t_snapshot == op.in_marker.t_snapshot)
									{
										// The previous snapshot is found through the Differences
										// comment whose new snapshot filename matches the marker's
										// current one; that comment's prev_marker snapshot is
										// restored.
										foreach(var c in s.comments)
											if(c.type == SMarker.Comment.CommentType.Differences && c.new_marker != null && c.new_marker.snapshot != null)
												if(String.Equals(c.new_marker.snapshot.filename,m.snapshot.Filename))
										{
											//это наша точка, нужно восстановить предыдущее состояние маркера
											if(c.prev_marker != null)
											{
												m._setSnapshot(Marker.Snapshot.New(c.prev_marker.snapshot),m.t_snapshot);

												s.snapshot = c.prev_marker.snapshot;
												s.changed = true;
												postOnMarkerChanged(m,Marker.Field.Snapshot);
											}
											break;
										}
									}

									op.in_marker.snapshot = null;
									op.in_marker.t_snapshot = DateTime.MinValue;
									//складываем ошибку в лог
									cache.ErrorsAdd(new SMarkerOperation(){projectReference = projectReference,code = op.code,in_marker = op.in_marker,src = op.src,uploading_fields = op.uploading_fields,result = new SMarkerOperation.Result(check_res)});
									
									//возможно изменяли другие поля маркера, нужно отправить дальше
									SMarker.Field f = (SMarker.Field)op.uploading_fields;
									// Snapshot is dropped from the fields to send. Snapshot plus
									// another field leaves only the other field to upload, while
									// Snapshot alone leaves None, and the operation then ends as
									// Ok without a request.
									f &= ~SMarker.Field.Snapshot;
									if(f == SMarker.Field.None)
									{
										MainThreadActions.Add(()=>
										{
											op.execute = false;
											upload_ops.Remove(op.in_marker.GUID);

											endOperation(ResultInfo.Ok, op);

											uploadStep();
										});
										return;
									}
									else
									{
										op.uploading_fields = (int)f;
									}
								}
								// The log is marked changed because an operation stored in it was
								// edited.
								cache.setLogChanged();
							}
						}
					}
				}
				else if(op.code == SMarkerOperation.Code.AddComments)
				{
					// Each attachment or markups comment has its file checked, and markups
					// comments also get a MIME type from the check. Comments whose file fails are
					// collected together with their results.
					List<SMarker.Comment> removeList = null;
					List<ResultInfo> removeListRes = null;

					foreach(SMarker.Comment c in op.in_comments)
					{
						if(c.type == SMarker.Comment.CommentType.Attachment || c.type == SMarker.Comment.CommentType.Markups)
						{
							string attach;
							cache.GetAttachmentFile(op.in_marker,c,false,out attach);

							if(!String.IsNullOrEmpty(attach))
							{
								bool isPng;
								ResultInfo check_res = checkSnapshotOrAttachLength(attach,c.type == SMarker.Comment.CommentType.Markups,out isPng,false);

								if(check_res.IsOk)
								{
									c.data_path_original = attach;
									if(c.type == SMarker.Comment.CommentType.Markups)
									{
										if(isPng) c.mime_type = Marker.BaseAttachmentComment.Mime[2];
										else      c.mime_type = Marker.BaseAttachmentComment.Mime[1];
									}
								}
								else
								{
									if(removeList == null)
									{
										removeList = new List<SMarker.Comment>();
										removeListRes = new List<ResultInfo>();
									}
									removeList.Add(c);
									removeListRes.Add(check_res);
								}
							}
						}
					}

					if(removeList != null)
					{
						// When every comment failed, no request is sent. After confirming the
						// project is unchanged, the operation ends as Ok with one failure result
						// per comment, and the queue resumes.
						if(removeList.Count == op.in_comments.Count)
						{
							MainThreadActions.Add(()=>
							{
								if(!Object.Equals(projectReference,op.projectReference)) return;
								
								op.execute = false;
								upload_ops.Remove(op.in_marker.GUID);
								op.out_comments = new List<SMarker.Comment>();
								op.results = new List<SMarkerOperation.Result>(removeList.Count);
								foreach(ResultInfo check_res in removeListRes)
								{
									op.results.Add(new SMarkerOperation.Result(check_res));
								}
								endOperation(ResultInfo.Ok, op);

								uploadStep();
							});
							return;
						}
						else
						{
							// Otherwise the failed comments are split into a separate AddComments
							// operation that ends with their results, and the remaining comments
							// are sent.
							foreach(SMarker.Comment c in removeList) op.in_comments.Remove(c);

							SMarkerOperation err_op = new SMarkerOperation(){projectReference = projectReference,code = SMarkerOperation.Code.AddComments,in_marker = op.in_marker,src = op.src};
							err_op.in_comments = removeList;
							err_op.out_comments = new List<SMarker.Comment>();
							err_op.results = new List<SMarkerOperation.Result>(removeList.Count);
							foreach(ResultInfo check_res in removeListRes)
							{
								err_op.results.Add(new SMarkerOperation.Result(check_res));
							}
							MainThreadActions.Add(()=>{endOperation(ResultInfo.Ok, err_op);});								
						}

						cache.setLogChanged();
					}
				}

				// The reply is used only if the project is unchanged and upload_ops still holds
				// this exact operation for the marker; otherwise its streams are disposed and the
				// reply is dropped.
				web.MarkerOperationExec(op,(o) =>
				{
					ResultInfo res = o.ResInfo;

					if(!Object.Equals(projectReference,o.projectReference) || !upload_ops.ContainsKey(op.in_marker.GUID))
					{
						//этот ответ не для текущего проекта, грузить дальше не надо.
						//или ответ пришел для старой операции
						disposeStreams(op);
						return;
					}
					else if(upload_ops[op.in_marker.GUID] != op)
					{
						//по этому маркеру уже загружается другая операция
						disposeStreams(op);
						return;
					}

					op.execute = false;
					upload_ops.Remove(op.in_marker.GUID);

					// Success or a skippable error ends the operation and continues the queue. Any
					// other error stops this chain and clears the uploading flag, leaving the
					// operation unfinished.
					if(res.IsOk || ErrorSkip(res))
					{
						endOperation(o);
						uploadStep();
					}
					else
					{
						disposeStreams(op);
						doTryUploadingEvent(false);
					}							
				});
			}
		}


        #region SyncList

        /// <summary>
        /// Reports progress to the optional callback and logs any exception it throws. With events
        /// on, it queues OnSyncList for the project current at call time. At progress 100, a resync
        /// requested during the sync is started through tryReSync.
        /// </summary>
        private void doSyncListEvent(ResultInfo res,int progress,Action<ResultInfo,int> answer)
        {
            if(answer != null)
            {
                try
                {
                    answer(res,progress);
                }
                catch(Exception ex)
                {
                    Log.Write("{0}",ex.ToString());
                }
            }

            if(enable_events)
            {
                if(OnSyncList != null)
                {
                    ralveto.ProjectReference _projectReference = projectReference;
                    MainThreadActions.Add(()=>
                    {
                        if(Object.ReferenceEquals(_projectReference,projectReference))
                        {
                            OnSyncList(res,progress);
                        }
                    });
                }

                if(progress == 100)
                {
                    if(syncList_requestResync)
                    {
                        syncList_requestResync = false;
                        tryReSync();
                    }
                }
            }
        }

        /// <summary>
        /// Corrects unread state using pending log operations for this marker. The unread flag is
        /// cleared when the log holds a read record for it.
        /// </summary>
        private void fixUnread(Marker m, SMarker s)
        {
            if(!m.Unread && s.unread)
            {
                if(cache.existLogReaded(s.GUID)) s.unread = false;
            }

            //fix unread_comments for Badge app display
            var log = cache.getLog();
            if(log != null && log.Count > 0)
            {
                // Locally added comments are summed over every AddComments entry for the marker,
                // while for ReadedComments the last entry's comments_readed wins.
                int count_add_comments = 0;
                int count_readed_comments = 0;
                
                LinkedListNode<SMarkerOperation> node = log.First;
                for(;node != null;node = node.Next)
                {
                    SMarkerOperation op_add = node.Value;
                    if(op_add.in_marker != null)
                    {
                        if(op_add.in_marker.GUID != s.GUID) continue;

                        if(op_add.code == SMarkerOperation.Code.AddComments)
                        {
                            if(op_add.in_comments != null) count_add_comments += op_add.in_comments.Count;
                        }
                        else if(op_add.code == SMarkerOperation.Code.ReadedComments)
                        {
                            count_readed_comments = op_add.comments_readed;
                        }
                    }
                }

                int unread_comments = 0;

                // Added comments take precedence: 10 ordered comments with 3 added locally give
                // unread_comments 7.
                if(count_add_comments > 0)
                {
                    unread_comments = m.orderComments.Count - count_add_comments;
                }
				else if(count_readed_comments > 0)//именно else
                {
                    unread_comments = count_readed_comments;
                }

                if(unread_comments > 0)
                {
                    // s.unread_comments is lowered by how far unread_comments exceeds
                    // last_order_comments minus s.unread_comments. With last_order_comments 7,
                    // s.unread_comments 2 and unread_comments 7, expect_count_new is 5, c is 2,
                    // and s.unread_comments becomes 0.
                    int expect_count_new = s.last_order_comments - s.unread_comments;
                    int c = unread_comments - expect_count_new;
					s.unread_comments -= c;
                }
            }
        }
        #endregion

#endregion
    }
}
