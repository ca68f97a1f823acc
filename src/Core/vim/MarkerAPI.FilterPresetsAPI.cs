/*
 * Keeps the open project's filter presets in memory, in step with the cache and, for cloud
 * projects, with the web service. Local Add, Change, Delete and Reorder calls filter their input,
 * write it to the cache and raise events. tryStartUpload then sends the cache's logged operations
 * one at a time through uploadStep. Server answers, remote pushes and SyncList results all come
 * back through endOperation and the end* methods, which merge them into list, map, orderMap and
 * the cache. OpenProject must run before the API is used, and CloseProject resets every in-memory
 * structure and sync flag.
 */
using System;
using System.Collections.Generic;
using System.IO;

using amazon.lib;
using static ralveto.Utils;


namespace vim {
	public partial class MarkerAPI {
		public partial class FilterPresetsAPI {
			/// <summary>
			/// Loaded presets in insertion order; map indexes the same instances by GUID, so the
			/// two are always added to and removed from together.
			/// </summary>
			private List<MarkerFilterPreset> list = new List<MarkerFilterPreset>();
			private Dictionary<Guid, MarkerFilterPreset> map = new Dictionary<Guid, MarkerFilterPreset>();

			/// <summary>
			/// GUID to order position. GetOrderMap hands out this very dictionary, so edits made
			/// through it are what Reorder passes to the cache.
			/// </summary>
			private Dictionary<Guid, int> orderMap = new Dictionary<Guid, int>();

			protected internal FilterPresetsAPI (MarkerAPI api) {
				THIS = api;
			}


			//events =====

			private void sendEventChanged (List<MarkerFilterPresetChanges> list) {
				// Subscriber exceptions are logged and swallowed, so a faulty handler cannot abort
				// the sync or upload that raised the event.
				if (!THIS.enable_events || OnChanged == null) return;
				try {
					OnChanged(list);
				} catch (Exception ex) { Log.Write("{0}", ex.ToString()); }
			}

			private void sendEventReorder () {
				if (!THIS.enable_events || OnReordered == null) return;
				try {
					OnReordered();
				} catch (Exception ex) { Log.Write("{0}", ex.ToString()); }
			}


			// API =====

			public MarkerFilterPreset GetLoaded (Guid GUID) {
				if (THIS.projectReference == null) return null;
				MarkerFilterPreset value;
				map.TryGetValue(GUID, out value);
				return value;
			}
			public void GetAllLoaded (out List<MarkerFilterPreset> result) {
				if (THIS.projectReference == null) {
					result = new List<MarkerFilterPreset>();
					return;
				}
				// The list itself is copied so callers can iterate while presets come and go; the
				// preset objects are shared with map.
				result = new List<MarkerFilterPreset>(list);
			}

			public Dictionary<Guid, int> GetOrderMap () {
				return orderMap;
			}


			protected internal void OpenProject () {
				// Clears first so reopening a project does not hit duplicate keys in map.Add.
				CloseProject();

				var cacheData = THIS.cache.filterPresets;
				foreach (var src in cacheData.list) {
					// Each loaded preset is a new instance built from the cached one, so memory
					// and cache hold separate objects.
					var dest = new MarkerFilterPreset(src);
					list.Add(dest);
					map.Add(dest.GUID, dest);
				}
				foreach (var element in cacheData.orderMap) orderMap.Add(element.Key, element.Value);
			}

			protected internal void CloseProject () {
				list.Clear();
				map.Clear();
				orderMap.Clear();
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

			/// <summary>
			/// At most one logged operation is in flight: upload_op doubles as the busy marker, and
			/// the callback chains the next step.
			/// </summary>
			private void uploadStep () {
				if (!THIS.web.MarkerOperationEnabled()) return;
				if (upload_op != null) return;

				upload_op = THIS.cache.filterPresets.getLogFirst();
				if (upload_op == null) return;

				var op = upload_op;
				op.execute = true;
				op.projectReference = THIS.projectReference;
				THIS.web.FilterPresetsOperationExec(op, (ResultInfo res, MarkerFilterPresetOperation _op) => {
					// An answer for a project that has since been closed or replaced is ignored;
					// CloseProject already reset upload_op.
					if (!object.Equals(THIS.projectReference, _op.projectReference)) return;
					op.execute = false;
					upload_op = null;
					// Only these three results retire the operation through endOperation and move
					// on. Any other result skips RemoveOperation and stops the chain until a later
					// tryStartUpload or SyncList calls uploadStep again.
					switch (res.res) {
						case Result.None:
						case Result.WrongParameters:
						case Result.AccessDenied:
							endOperation(res, _op);
							uploadStep();
							break;
						default:
							break;
					}
				});
			}
			/// <summary>
			/// Local projects have nothing to upload. Callers check projectReference for null
			/// first, because it is dereferenced here.
			/// </summary>
			private void tryStartUpload () {
				if (THIS.projectReference.IsCloudProject()) uploadStep();
			}


			protected internal void OnConnectionEstablished () {
				//SyncList when connection restored
				if (syncList_execute || !syncList_executed) return;
				SyncList(null, false);
			}

			private void doSyncListEvent (ResultInfo res, Action<ResultInfo> answer) {
				if (answer != null) {
					try {
						answer(res);
					} catch (Exception ex) { Log.Write("{0}", ex.ToString()); }
				}
			}

			public void SyncList (Action<ResultInfo> answer = null, bool detach = false) {
				// With no project open, answer is never invoked.
				if (THIS.projectReference == null) return;
				if (syncList_execute) {
					doSyncListEvent(new ResultInfo(Result.Conflict), answer);
					return;
				}
				syncList_executed = true;

				// The condition reduces to detach || IsDoNotDisturbMode; in that case reachability
				// is tested with MarkerWebOperationEnabled, otherwise with MarkerOperationEnabled.
				bool offline = !(!detach && !GlobalConfig.IsDoNotDisturbMode)
					? !THIS.web.MarkerWebOperationEnabled()
					: !THIS.web.MarkerOperationEnabled();
				if (offline) {
					doSyncListEvent(new ResultInfo(Result.Offline), answer);
					return;
				}

				// Non-cloud projects have no server list, so they report Ok without touching local
				// state.
				if (!THIS.projectReference.IsCloudProject()) {
					doSyncListEvent(ResultInfo.Ok, answer);
					return;
				}

				var op = new MarkerFilterPresetOperation() {
					projectReference = THIS.projectReference,
					code = MarkerFilterPresetOperation.Code.GetAll
				};
				syncList_execute = true;
				THIS.web.FilterPresetsOperationExec(op, (ResultInfo res, MarkerFilterPresetOperation _op) => {
					// Stale answers are dropped; CloseProject already cleared syncList_execute.
					if (!object.Equals(THIS.projectReference, _op.projectReference)) return;
					syncList_execute = false;
					if (res.IsOk) {
						var cacheData = THIS.cache.filterPresets;
						// savedMap starts as every loaded preset except those whose add is still
						// logged, meaning not yet on the server. Presets the server returns are
						// struck off, and whatever remains was deleted remotely. Example: loaded
						// A, B and C, with C's add pending, and the server returns A and D.
						// savedMap is {A, B}, then {B}, so B is deleted, D is added and A is
						// merged.
						var savedMap = new Dictionary<Guid, MarkerFilterPreset>(list.Count);
						foreach (var element in list) {
							if (!cacheData.existLogAdd(element.GUID)) savedMap.Add(element.GUID, element);
						}

						foreach (var element in _op.out_presets) {
							if (savedMap.ContainsKey(element.GUID)) savedMap.Remove(element.GUID);
						}

						var removedList = new List<MarkerFilterPreset>();
						foreach (var element in savedMap) {
							removedList.Add(element.Value);
						}

						// A pending local reorder wins over the server's order until it has been
						// uploaded.
						if (!cacheData.existLogReorder()) endReorder(_op.out_orders);
						endAdd(_op.out_presets);
						endDelete(removedList);

						// Remote operations buffered during the fetch are replayed on top of the
						// fresh list; after a failed fetch the reset below discards them.
						if (cacheOpInExecSyncList != null) {
							foreach (var operation in cacheOpInExecSyncList) {
								endOperation(ResultInfo.Ok, operation);
							}
						}
					}
					cacheOpInExecSyncList = null;

					// Runs on success and failure alike, then resumes uploading logged operations.
					sendSynced();
					doSyncListEvent(res, answer);
					uploadStep();
				});
			}

			public bool Add (List<MarkerFilterPreset> _presets) {
				if (THIS.projectReference == null || _presets == null || _presets.Count == 0) {
					return false;
				}
				var presets = new List<MarkerFilterPreset>(_presets.Count);
				var addedGUIDs = new HashSet<Guid>();
				// An input is skipped if its GUID is empty, repeats within the batch or is already
				// loaded, or if it is shared with Everyone without both a cloud project and the
				// ManageIssueFilterSet permission.
				foreach (var preset in _presets) {
					if (preset.GUID == Guid.Empty) continue;

					if (addedGUIDs.Contains(preset.GUID)) continue;
					if (preset.Share == MarkerFilterPreset.ShareEnum.Everyone) {
						if (!THIS.projectReference.IsCloudProject() ||
							!THIS.cache.IsEnable(null, Marker.OP.ManageIssueFilterSet)) continue;
					}
					if (map.ContainsKey(preset.GUID)) continue;

					addedGUIDs.Add(preset.GUID);
					presets.Add(preset);
				}
				if (presets.Count == 0) return false;

				// Once the cache records them, the caller's instances themselves are stored in map
				// and list.
				THIS.cache.filterPresets.Add(presets);

				foreach (var preset in presets) {
					map.Add(preset.GUID, preset);
					list.Add(preset);
				}

				sendEvent(MarkerFilterPresetOperation.Code.Add, presets);

				tryStartUpload();
				return true;
			}
			/// <summary>
			/// Applies presets reported by the server: unknown GUIDs are added to memory and to the
			/// cache, while known ones are merged and raise OnChanged only when a field differs.
			/// </summary>
			private void endAdd (List<MarkerFilterPreset> out_presets) {
				if (out_presets == null || out_presets.Count == 0) return;

				List<MarkerFilterPreset> added = null;
				List<MarkerFilterPreset> changed = null;
				foreach (var preset in out_presets) {
					if (!map.ContainsKey(preset.GUID)) {
						if (added == null) added = new List<MarkerFilterPreset>(out_presets.Count);
						added.Add(preset);
					} else if (preset.GUID != Guid.Empty) {
						if (changed == null) changed = new List<MarkerFilterPreset>(out_presets.Count);
						changed.Add(preset);
					}
				}
				if (added != null) {
					foreach (var preset in added) {
						map.Add(preset.GUID, preset);
						list.Add(preset);
						// The cache receives its own instance, separate from the one kept in map
						// and list.
						THIS.cache.filterPresets.EndAdd(new MarkerFilterPreset(preset));
					}
					sendEvent(MarkerFilterPresetOperation.Code.Add, added);
				}
				if (changed != null) {
					List<MarkerFilterPresetChanges> changes = _endChanged(changed);
					if (changes != null) sendEventChanged(changes);
				}
			}

			public bool Change (List<MarkerFilterPreset> _presets) {
				if (THIS.projectReference == null || _presets == null || _presets.Count == 0) {
					return false;
				}
				var presets = new List<MarkerFilterPreset>(_presets.Count);
				var addedGUIDs = new HashSet<Guid>();
				foreach (var preset in _presets) {
					if (preset.GUID == Guid.Empty) continue;

					if (addedGUIDs.Contains(preset.GUID)) continue;
					if (!map.ContainsKey(preset.GUID)) continue;
					var cached = THIS.cache.filterPresets.Get(preset.GUID);
					// The permission check runs when either the new or the cached share is
					// Everyone, so moving a preset into or out of Everyone sharing both need it.
					if (preset.Share == MarkerFilterPreset.ShareEnum.Everyone || cached.Share == MarkerFilterPreset.ShareEnum.Everyone) {
						if (!THIS.projectReference.IsCloudProject() ||
							!THIS.cache.IsEnable(null, Marker.OP.ManageIssueFilterSet)) continue;
					}

					addedGUIDs.Add(preset.GUID);
					presets.Add(preset);
				}
				if (presets.Count == 0) return false;

				// A null result from the cache means nothing changed, so no event is raised and
				// false is returned.
				var changes = THIS.cache.filterPresets.Change(presets);
				if (changes == null) return false;

				sendEventChanged(changes);

				tryStartUpload();
				return true;
			}
			/// <summary>
			/// Presets that are no longer loaded are dropped, because _endChanged indexes map
			/// directly.
			/// </summary>
			private void endChange (List<MarkerFilterPreset> out_presets) {
				if (out_presets == null || out_presets.Count == 0) return;
				var list = new List<MarkerFilterPreset>(out_presets.Count);
				foreach (var preset in out_presets) {
					if (map.ContainsKey(preset.GUID)) {
						list.Add(preset);
					}
				}
				List<MarkerFilterPresetChanges> changes = _endChanged(list);
				if (changes != null) sendEventChanged(changes);
			}

			/// <summary>
			/// Passes each server copy and its loaded instance to the cache's Merge and keeps only
			/// changes with a nonzero Fields mask. Returns null instead of an empty list so callers
			/// can skip the event. Every GUID in the list must be in map.
			/// </summary>
			private List<MarkerFilterPresetChanges> _endChanged (List<MarkerFilterPreset> list) {
				List<MarkerFilterPresetChanges> changes = null;
				foreach (var src in list) {
					var change = THIS.cache.filterPresets.Merge(src, map[src.GUID]);
					if (change.Fields != 0) {
						if (changes == null) changes = new List<MarkerFilterPresetChanges>();
						changes.Add(change);
					}
				}
				return changes;
			}

			public bool Delete (List<MarkerFilterPreset> _presets) {
				if (THIS.projectReference == null || _presets == null || _presets.Count == 0) {
					return false;
				}
				var presets = new List<MarkerFilterPreset>(_presets.Count);
				var addedGUIDs = new HashSet<Guid>();
				foreach (var preset in _presets) {
					if (preset.GUID == Guid.Empty) continue;

					if (addedGUIDs.Contains(preset.GUID)) continue;
					// Same filtering as Change: the preset must be loaded, and Everyone sharing on
					// either side needs a cloud project and the permission.
					if (!map.ContainsKey(preset.GUID)) continue;
					var cached = THIS.cache.filterPresets.Get(preset.GUID);
					if (preset.Share == MarkerFilterPreset.ShareEnum.Everyone || cached.Share == MarkerFilterPreset.ShareEnum.Everyone) {
						if (!THIS.projectReference.IsCloudProject() ||
							!THIS.cache.IsEnable(null, Marker.OP.ManageIssueFilterSet)) continue;
					}

					addedGUIDs.Add(preset.GUID);
					presets.Add(preset);
				}
				if (presets.Count == 0) return false;

				// Removes the instance held in map, so list.Remove gets the very object stored in
				// the list even when the caller passed a different object with the same GUID.
				foreach (var preset in presets) {
					var res = map[preset.GUID];
					map.Remove(preset.GUID);
					list.Remove(res);
				}

				THIS.cache.filterPresets.Delete(presets);

				sendEvent(MarkerFilterPresetOperation.Code.Delete, presets);

				tryStartUpload();
				return true;
			}
			private void endDelete (List<MarkerFilterPreset> out_presets) {
				if (out_presets == null || out_presets.Count == 0) return;

				List<MarkerFilterPreset> deleted = null;
				foreach (var preset in out_presets) {
					if (map.ContainsKey(preset.GUID)) {
						if (deleted == null) deleted = new List<MarkerFilterPreset>(out_presets.Count);
						// Collects the loaded instances rather than the server copies, for the
						// same reason as in Delete.
						deleted.Add(map[preset.GUID]);
					}
				}
				if (deleted == null) return;

				foreach (var preset in deleted) {
					map.Remove(preset.GUID);
					list.Remove(preset);
					THIS.cache.filterPresets.EndDelete(preset);
				}

				sendEvent(MarkerFilterPresetOperation.Code.Delete, deleted);
			}


			/// <summary>
			/// Hands the current orderMap, as edited through GetOrderMap, to the cache. If the
			/// cache's Reorder returns false, nothing is raised or uploaded.
			/// </summary>
			public bool Reorder () {
				if (THIS.projectReference == null) return false;

				if (!THIS.cache.filterPresets.Reorder(orderMap)) return false;

				sendEventReorder();

				tryStartUpload();
				return true;
			}
			private void endReorder (List<MarkerFilterPresetsOrder.Item> out_orders) {
				if (out_orders == null || out_orders.Count == 0) return;
				// Keeps the first order seen for each GUID and ignores later repeats.
				var toUpdate = new Dictionary<Guid, int>(out_orders.Count);
				foreach (var item in out_orders)
					if (!toUpdate.ContainsKey(item.GUID)) toUpdate.Add(item.GUID, item.Order);
				if (!THIS.cache.filterPresets.EndReorder(toUpdate)) return;
				// Cleared and refilled in place, so dictionaries obtained earlier from GetOrderMap
				// stay current.
				orderMap.Clear();
				foreach (var element in toUpdate) orderMap.Add(element.Key, element.Value);
				sendEventReorder();
			}


			/// <summary>
			/// Remote pushes are stamped with the current project. While a SyncList fetch runs they
			/// are queued and replayed after it; otherwise they are applied at once.
			/// </summary>
			public void RemoteFilterPresetsOperation (MarkerFilterPresetOperation op) {
				if (THIS.projectReference == null) return;
				op.projectReference = THIS.projectReference;
				if (syncList_execute) {
					if (cacheOpInExecSyncList == null) cacheOpInExecSyncList = new List<MarkerFilterPresetOperation>();
					cacheOpInExecSyncList.Add(op);
				} else endOperation(ResultInfo.Ok, op);
			}
			private void endOperation (ResultInfo res, MarkerFilterPresetOperation op) {
				// Operations belonging to another project are ignored.
				if (!THIS.projectReference.Equals(op.projectReference)) return;
				// The log entry is retired with its result first; a non-Ok result only retires it,
				// and its output is not applied.
				THIS.cache.filterPresets.RemoveOperation(res, op);
				if (res.IsOk) {
					switch (op.code) {
						case MarkerFilterPresetOperation.Code.Add:
							endAdd(op.out_presets);
							break;
						// Edits and visibility changes both arrive as changed presets.
						case MarkerFilterPresetOperation.Code.Edit:
						case MarkerFilterPresetOperation.Code.Visibility:
							endChange(op.out_presets);
							break;
						case MarkerFilterPresetOperation.Code.Delete:
							endDelete(op.out_presets);
							break;
						case MarkerFilterPresetOperation.Code.Reorder:
							endReorder(op.out_orders);
							break;
					}
				}
			}


			// utils =====

			public ResultInfo Import (string filePath, out List<MarkerFilterPreset> presets, out Dictionary<Guid, int> orderMap) {
				// The out parameter orderMap hides the field, so importing fills only the caller's
				// variables and leaves the loaded presets untouched. Both outputs start null, so
				// every failure path leaves them defined.
				presets = null;
				orderMap = null;
				try {
					using (var input = File.OpenRead(filePath)) {
						var file = MarkerAPI.Cache.FilterPresets.Load(input);
						presets = file.Presets;
						// orderMap stays null when the file has no order items. Empty GUIDs are
						// skipped, and the first order given for a GUID wins.
						if (file.PresetsOrder != null && file.PresetsOrder.Items != null && file.PresetsOrder.Items.Count > 0) {
							orderMap = new Dictionary<Guid, int>(file.PresetsOrder.Items.Count);
							foreach (var item in file.PresetsOrder.Items) {
								if (item.GUID != Guid.Empty && !orderMap.ContainsKey(item.GUID)) orderMap.Add(item.GUID, item.Order);
							}
						}
					}
				} catch (IOException ex) {
					// I/O failures map to IOError; any other exception from opening or loading the
					// file maps to UnexpectedError.
					return new ResultInfo(Result.IOError, ex.Message, ex);
				} catch (Exception ex) {
					return new ResultInfo(Result.UnexpectedError, ex.Message, ex);
				}
				return ResultInfo.Ok;
			}

			public ResultInfo Export (string filePath, List<MarkerFilterPreset> presets, Dictionary<Guid, int> orderMap) {
				try {
					// File.Create overwrites an existing file. The orderMap written here is the
					// parameter, not the field.
					using (var output = File.Create(filePath)) {
						MarkerFilterPresetsOrder order = null;
						// A null or empty orderMap writes no order section; PresetsOrder stays
						// null.
						if (orderMap != null && orderMap.Count > 0) {
							order = new MarkerFilterPresetsOrder { Items = new List<MarkerFilterPresetsOrder.Item>(orderMap.Count) };
							foreach (var element in orderMap) {
								order.Items.Add(new MarkerFilterPresetsOrder.Item { GUID = element.Key, Order = element.Value });
							}
						}

						var file = new MarkerFilterPresetsFile {
							Presets = presets,
							PresetsOrder = order
						};

						MarkerAPI.Cache.FilterPresets.Save(output, file);
					}
				} catch (IOException ex) {
					return new ResultInfo(Result.IOError, ex.Message, ex);
				} catch (Exception ex) {
					return new ResultInfo(Result.UnexpectedError, ex.Message, ex);
				}
				return ResultInfo.Ok;
			}

		}
	}
}
