/*
 * Keeps the open project's presets in memory, in step with the cache and, for cloud projects, with
 * the web service. Local adds are written to the cache, stored in list and map and announced
 * through OnAdded, and logged operations then go out one at a time through uploadStep. SyncList
 * fetches the server list, which can arrive in several parts, and reconciles it with the loaded
 * presets once the last part is in. OpenProject must run before use, and CloseProject resets all
 * in-memory state and sync flags.
 */
using System;
using System.Collections.Generic;
using amazon.lib;

using static ralveto.Utils;

namespace vim {
	public partial class MarkerAPI {
		public partial class PresetsAPI {
			/// <summary>
			/// The owning MarkerAPI, which supplies projectReference, cache, web and enable_events.
			/// </summary>
			private MarkerAPI THIS;

			/// <summary>
			/// The operation being uploaded, or null; while it is set, further uploadStep calls
			/// return at once.
			/// </summary>
			private MarkerPresetOperation upload_op;

			public event Action OnSynced;
			public event Action<List<MarkerPreset>> OnAdded;
			public event Action<List<MarkerPreset>> OnDeleted;
			public event Action<List<MarkerPreset>> OnChanged;

			private void sendSynced () {
				if (!THIS.enable_events || OnSynced == null) return;
				try {
					OnSynced ();
				} catch (Exception ex) { Log.Write ("{0}", ex.ToString ()); }
			}

			/// <summary>
			/// Edit maps to OnChanged and Delete to OnDeleted; every other code, Add included, maps
			/// to OnAdded. Nothing is raised while the owner's events are disabled.
			/// </summary>
			private void sendEvent (MarkerPresetOperation.Code code, List<MarkerPreset> list) {
				var evt = OnAdded;
				if (code == MarkerPresetOperation.Code.Edit) evt = OnChanged;
				else if (code == MarkerPresetOperation.Code.Delete) evt = OnDeleted;
				if (!THIS.enable_events || evt == null) return;
				try {
					evt (list);
				} catch (Exception ex) { Log.Write ("{0}", ex.ToString ()); }
			}


			// API =====

			public MarkerPreset GetLoaded (Guid GUID) {
				if (THIS.projectReference == null) return null;
				MarkerPreset value;
				map.TryGetValue (GUID, out value);
				return value;
			}
			public void GetAllLoaded (out List<MarkerPreset> result) {
				if (THIS.projectReference == null) {
					result = new List<MarkerPreset> ();
					return;
				}
				result = new List<MarkerPreset> (list);
			}


			/// <summary>
			/// Clears first so reopening cannot hit duplicate keys; each cached preset becomes a
			/// new loaded instance.
			/// </summary>
			protected internal void OpenProject () {
				CloseProject ();

				var cacheData = THIS.cache.presets;
				foreach (var src in cacheData.list) {
					var dest = new MarkerPreset (src);
					list.Add (dest);
					map.Add (dest.GUID, dest);
				}
			}

			protected internal void CloseProject () {
				list.Clear ();
				map.Clear ();
				syncList_execute = false;
				syncList_executed = false;
				cacheOpInExecSyncList = null;
				upload_op = null;
			}


			public bool IsSyncingList () {
				return syncList_execute;
			}
			public bool IsUploading () {
				return upload_op != null;
			}

			private void uploadStep () {
				if (!THIS.web.MarkerOperationEnabled ()) return;
				if (upload_op != null) return;

				// Takes the first logged operation. Only None, WrongParameters and AccessDenied
				// retire it and chain the next one; any other result leaves it for a later call.
				upload_op = THIS.cache.presets.getLogFirst ();
				if (upload_op == null) return;

				var op = upload_op;
				op.execute = true;
				op.projectReference = THIS.projectReference;
				THIS.web.PresetsOperationExec (op, (ResultInfo res, MarkerPresetOperation _op) => {
					if (!object.Equals (THIS.projectReference, _op.projectReference)) return;
					op.execute = false;
					upload_op = null;
					switch (res.res) {
						case Result.None:
						case Result.WrongParameters:
						case Result.AccessDenied:
							endOperation (res, _op);
							uploadStep ();
							break;
						default:
							break;
					}
				});
			}
			private void tryStartUpload () {
				if (THIS.projectReference.IsCloudProject()) uploadStep ();
			}


			/// <summary>
			/// Re-syncs only if a SyncList got past its early checks since opening and none is
			/// running.
			/// </summary>
			protected internal void OnConnectionEstablished () {
				//SyncList when connection restored
				if (syncList_execute || !syncList_executed) return;
				SyncList (null, false);
			}

			private void doSyncListEvent (ResultInfo res, Action<ResultInfo> answer) {
				if (answer != null) {
					try {
						answer (res);
					} catch (Exception ex) { Log.Write ("{0}", ex.ToString ()); }
				}
			}
			/// <summary>
			/// syncList_execute marks a fetch in flight; syncList_executed records that SyncList
			/// passed its project and conflict checks since the project opened.
			/// cacheOpInExecSyncList holds remote operations queued during a fetch.
			/// </summary>
			private bool syncList_execute, syncList_executed;
			private List<MarkerPresetOperation> cacheOpInExecSyncList;
			public void SyncList (Action<ResultInfo> answer = null, bool detach = false) {
				if (THIS.projectReference == null) return;
				if (syncList_execute) {
					doSyncListEvent (new ResultInfo (Result.Conflict), answer);
					return;
				}
				syncList_executed = true;

				// Reduces to detach || IsDoNotDisturbMode, which selects MarkerWebOperationEnabled
				// as the reachability test; otherwise MarkerOperationEnabled is used.
				bool offline = !(!detach && !GlobalConfig.IsDoNotDisturbMode)
					? !THIS.web.MarkerWebOperationEnabled()
					: !THIS.web.MarkerOperationEnabled();
				if (offline) {
					doSyncListEvent (new ResultInfo (Result.Offline), answer);
					return;
				}

				if (!THIS.projectReference.IsCloudProject()) {
					doSyncListEvent (ResultInfo.Ok, answer);
					return;
				}

				var op = new MarkerPresetOperation() {
					projectReference = THIS.projectReference,
					code = MarkerPresetOperation.Code.GetAll,
				};
				syncList_execute = true;
				Dictionary<Guid, MarkerPreset> existMap = null;
				List<MarkerPreset> addedList = null;
				bool failed = false;
				// The callback runs once per part, and sync_complete marks the last one (a failed
				// answer, e.g. a web that serves no presets, is the last one too: parts after it
				// are dropped, so they cannot delete the presets the failed part held).
				// syncList_execute stays set until then, so remote operations keep being buffered
				// for the whole fetch.
				THIS.web.PresetsOperationExec (op, (ResultInfo res, MarkerPresetOperation _op) => {
					if (!object.Equals (THIS.projectReference, _op.projectReference) || failed) return;
					failed = !res.IsOk;
					if (_op.sync_complete || !res.IsOk) syncList_execute = false;
					if (res.IsOk) {
						var cacheData = THIS.cache.presets;
						// Built once, on the first successful part, from the loaded presets minus
						// those with a pending Add in the log. Each part then strikes off the
						// GUIDs it returns.
						if (existMap == null) {
							existMap = new Dictionary<Guid, MarkerPreset>(list.Count);
							foreach (var element in list) {
								if (!cacheData.existLog(element.GUID, MarkerPresetOperation.Code.Add)) existMap.Add(element.GUID, element);
							}
						}

						if (_op.out_presets != null) {
							foreach (var element in _op.out_presets) {
								if (existMap.ContainsKey(element.GUID)) existMap.Remove(element.GUID);
							}
							if (addedList == null) addedList = new List<MarkerPreset>();
							// Parts accumulate here and are applied together at sync_complete.
							// Example: loaded A, B and C, where part one returns A and the last
							// part returns B. existMap ends as {C}, so A and B are merged and C is
							// deleted.
							addedList.AddRange(_op.out_presets);
						}

						if (_op.sync_complete) {
							if (addedList != null) endAdd(addedList);

							if (existMap.Count > 0) {
								var removedList = new List<MarkerPreset>();
								foreach (var element in existMap) {
									removedList.Add(element.Value);
								}
								endDelete(removedList);
							}

							if (cacheOpInExecSyncList != null) {
								foreach (var operation in cacheOpInExecSyncList) {
									endOperation(ResultInfo.Ok, operation);
								}
							}
						}
					}
					if (_op.sync_complete || !res.IsOk) {
						cacheOpInExecSyncList = null;
						sendSynced();
						doSyncListEvent(res, answer);

						uploadStep();
					}
				});
			}

			public bool Add (List<MarkerPreset> _presets) {
				if (THIS.projectReference == null || _presets == null || _presets.Count == 0) {
					return false;
				}
				// On cloud projects the whole batch is refused without the ManageIssuePreset
				// permission.
				if (THIS.projectReference.IsCloudProject() && !THIS.cache.IsEnable(null, Marker.OP.ManageIssuePreset)) return false;

				var presets = new List<MarkerPreset>(_presets.Count);
				var addedPresets = new List<MarkerPreset>();
				foreach (var preset in _presets) {
					if (preset.GUID == Guid.Empty) continue;

					if (map.ContainsKey(preset.GUID)) continue;
					// Repeats within the batch are found by linear search, so the first occurrence
					// of a GUID wins.
					if (addedPresets.Find((MarkerPreset pr) => pr.GUID == preset.GUID) != null) continue;
					// Node presets need a non-empty StampAbbr that is unique among the nodes
					// accepted in this batch; already loaded nodes are not compared.
					if (preset.Role == MarkerPreset.NodeRole.Node) {
						if (addedPresets.Find((MarkerPreset pr) => pr.Role == MarkerPreset.NodeRole.Node && pr.StampAbbr == preset.StampAbbr) != null) continue;
						if (string.IsNullOrEmpty(preset.StampAbbr)) continue;
					}

					addedPresets.Add(preset);
					presets.Add(preset);
				}
				if (presets.Count == 0) return false;

				THIS.cache.presets.Add(presets);

				// Once the cache records them, the caller's instances are stored directly in map
				// and list.
				foreach (var preset in presets) {
					map.Add(preset.GUID, preset);
					list.Add(preset);
				}

				sendEvent(MarkerPresetOperation.Code.Add, presets);

				tryStartUpload();
				return true;
			}
			/// <summary>
			/// Unknown GUIDs are added to memory and, as a new instance, to the cache; known ones
			/// are merged by _endChanged and reported through OnChanged when anything differs.
			/// </summary>
			private void endAdd (List<MarkerPreset> out_presets) {
				if (out_presets == null || out_presets.Count == 0) return;

				List<MarkerPreset> added = null;
				List<MarkerPreset> changed = null;
				foreach (var preset in out_presets) {
					if (!map.ContainsKey(preset.GUID)) {
						if (added == null) added = new List<MarkerPreset>(out_presets.Count);
						added.Add(preset);
					} else if (preset.GUID != Guid.Empty) {
						if (changed == null) changed = new List<MarkerPreset>(out_presets.Count);
						changed.Add(preset);
					}
				}
				if (added != null) {
					foreach (var preset in added) {
						map.Add(preset.GUID, preset);
						list.Add(preset);
						THIS.cache.presets.EndAdd(new MarkerPreset(preset));
					}
					sendEvent(MarkerPresetOperation.Code.Add, added);
				}
				if (changed != null) {
					var change = _endChanged(changed);
					if (change != null) sendEvent(MarkerPresetOperation.Code.Edit, change);
				}
			}
		}
	}
}
