/*
 * Keeps the loaded MarkerPreset objects in two views, list in its order and map by GUID, and
 * applies local edits, local deletes and the results of finished operations to them. Change and
 * Delete share their gates: an open project, non-empty input and, in a cloud project, the
 * ManageIssuePreset permission from the cache. Each keeps only input whose GUID is loaded, passes
 * it to cache.presets, raises an event and calls tryStartUpload. RemotePresetsOperation stamps an
 * incoming operation with the current project and then either queues it while syncList_execute is
 * set or hands it to endOperation as a success. endOperation drops operations of another project,
 * takes the operation out of the cache log and, on success, dispatches by code so that only
 * presets that really changed or disappeared reach an event.
 */
using System;
using System.Collections.Generic;
using amazon.lib;

namespace vim
{
    public partial class MarkerAPI
    {
        /// <summary>
        /// The part of PresetsAPI that MarkerAPI.PresetsAPI.cs calls and does not hold: the loaded
        /// presets, Change and Delete, and the ends of the uploaded and remote operations; the
        /// same steps as FilterPresetsAPI's.
        /// </summary>
        public partial class PresetsAPI
        {
            /// <summary>
            /// list keeps the loaded presets in order and map finds the same entries by GUID; every
            /// removal in this file updates both together, so the two views stay in step.
            /// </summary>
            private readonly List<MarkerPreset> list = new List<MarkerPreset>();
            private readonly Dictionary<Guid, MarkerPreset> map = new Dictionary<Guid, MarkerPreset>();

            /// <summary>
            /// Stores the owning MarkerAPI as THIS; the project, cache and permission checks below
            /// all go through it.
            /// </summary>
            protected internal PresetsAPI(MarkerAPI api)
            {
                THIS = api;
            }

            /// <summary>In a cloud project only with ManageIssuePreset; unknown GUIDs are skipped.</summary>
            public bool Change(List<MarkerPreset> _presets)
            {
                // A null project reference means no project is open; null or empty input is a
                // no-op that returns false.
                if (THIS.projectReference == null || _presets == null || _presets.Count == 0) return false;
                // Only cloud projects check the permission; for any other project the edit goes
                // ahead without it.
                if (THIS.projectReference.IsCloudProject() && !THIS.cache.IsEnable(null, Marker.OP.ManageIssuePreset)) return false;
                // FindAll keeps order and duplicates but drops items with an empty GUID or a GUID
                // that is not loaded; if none are left, the method returns false.
                var presets = _presets.FindAll(p => p.GUID != Guid.Empty && map.ContainsKey(p.GUID));
                if (presets.Count == 0) return false;

                // A null result from the cache means nothing was applied, so no event is raised
                // and no upload is tried.
                var changes = THIS.cache.presets.Change(presets);
                if (changes == null) return false;
                // When the cache hands back an object other than the loaded one, its values are
                // copied into the loaded instance with set, so code that holds map's object sees
                // the edit; when it is the same object there is nothing to copy.
                foreach (var p in changes)
                    if (!ReferenceEquals(map[p.GUID], p)) map[p.GUID].set(p);

                // Listeners get the list the cache returned, before tryStartUpload runs.
                sendEvent(MarkerPresetOperation.Code.Edit, changes);
                tryStartUpload();
                return true;
            }

            public bool Delete(List<MarkerPreset> _presets)
            {
                if (THIS.projectReference == null || _presets == null || _presets.Count == 0) return false;
                if (THIS.projectReference.IsCloudProject() && !THIS.cache.IsEnable(null, Marker.OP.ManageIssuePreset)) return false;
                // guids.Add is false for a GUID already seen, so input such as [A, A, B] becomes
                // [A, B] and each preset is removed and reported once.
                var presets = new List<MarkerPreset>(_presets.Count);
                var guids = new HashSet<Guid>();
                foreach (var p in _presets)
                    if (p.GUID != Guid.Empty && map.ContainsKey(p.GUID) && guids.Add(p.GUID))
                        presets.Add(p);
                if (presets.Count == 0) return false;

                // The loaded instance taken from map is removed from list, not the caller's
                // object, which may be a separate copy with the same GUID; this is why list.Remove
                // must run before map.Remove.
                foreach (var p in presets)
                {
                    list.Remove(map[p.GUID]);
                    map.Remove(p.GUID);
                }
                // The cache is told only after list and map no longer hold the presets; the event
                // and the upload attempt follow.
                THIS.cache.presets.Delete(presets);

                sendEvent(MarkerPresetOperation.Code.Delete, presets);
                tryStartUpload();
                return true;
            }

            /// <summary>While a full sync runs, remote operations wait and are replayed after it.</summary>
            public void RemotePresetsOperation(MarkerPresetOperation op)
            {
                // With no open project the operation is dropped and never queued.
                if (THIS.projectReference == null) return;
                // The stamp lets endOperation's project check pass now, and makes a queued
                // operation be ignored if another project is open by the time it is replayed.
                op.projectReference = THIS.projectReference;
                // During a full sync the operation goes to cacheOpInExecSyncList, created on first
                // use; otherwise it is ended at once with ResultInfo.Ok.
                if (syncList_execute)
                {
                    if (cacheOpInExecSyncList == null) cacheOpInExecSyncList = new List<MarkerPresetOperation>();
                    cacheOpInExecSyncList.Add(op);
                }
                else endOperation(ResultInfo.Ok, op);
            }

            private void endOperation(ResultInfo res, MarkerPresetOperation op)
            {
                // Precondition: THIS.projectReference is not null here. An operation of another
                // project is ignored entirely and is not even taken out of the cache log.
                if (!THIS.projectReference.Equals(op.projectReference)) return;
                // The operation leaves the cache log whatever the result; on failure this is its
                // only effect.
                THIS.cache.presets.RemoveOperation(res, op);
                if (!res.IsOk) return;
                // A code other than Add, Edit or Delete does nothing beyond the cache removal
                // above.
                switch (op.code)
                {
                    case MarkerPresetOperation.Code.Add:
                        endAdd(op.out_presets);
                        break;
                    case MarkerPresetOperation.Code.Edit:
                        endChange(op.out_presets);
                        break;
                    case MarkerPresetOperation.Code.Delete:
                        endDelete(op.out_presets);
                        break;
                }
            }

            private void endChange(List<MarkerPreset> out_presets)
            {
                // Server copies whose GUID is not loaded are skipped, so an edit to a preset
                // removed here in the meantime is dropped.
                if (out_presets == null || out_presets.Count == 0) return;
                var changes = _endChanged(out_presets.FindAll(p => map.ContainsKey(p.GUID)));
                if (changes != null) sendEvent(MarkerPresetOperation.Code.Edit, changes);
            }

            /// <summary>Merges each server preset into the loaded one of its GUID; null when none differ.</summary>
            private List<MarkerPreset> _endChanged(List<MarkerPreset> presets)
            {
                // changes is created only on the first real change, so when nothing differs the
                // result is null and endChange raises no event.
                List<MarkerPreset> changes = null;
                foreach (var src in presets)
                {
                    // map must hold src.GUID; endChange's filter ensures it. A non-null result
                    // from Merge counts as a change and is collected.
                    var change = THIS.cache.presets.Merge(src, map[src.GUID]);
                    if (change != null)
                    {
                        if (changes == null) changes = new List<MarkerPreset>();
                        changes.Add(change);
                    }
                }
                return changes;
            }

            private void endDelete(List<MarkerPreset> out_presets)
            {
                // Only GUIDs that are still loaded are collected, as their loaded instances; a
                // preset already removed by a local Delete is skipped, and if none remain no event
                // is raised.
                if (out_presets == null || out_presets.Count == 0) return;
                var deleted = new List<MarkerPreset>();
                foreach (var p in out_presets)
                    if (map.ContainsKey(p.GUID)) deleted.Add(map[p.GUID]);
                if (deleted.Count == 0) return;
                // Each preset leaves map and list and is then passed to EndDelete; the event is
                // raised once for all of them.
                foreach (var p in deleted)
                {
                    map.Remove(p.GUID);
                    list.Remove(p);
                    THIS.cache.presets.EndDelete(p);
                }
                sendEvent(MarkerPresetOperation.Code.Delete, deleted);
            }
        }
    }
}
