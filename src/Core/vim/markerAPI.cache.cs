/*
 * Keeps an in-memory copy of the open project's filter presets and marker presets, each with a
 * queue of pending operations. Each collection loads its items and its operation log from named
 * storage entries in OpenProject. It is then edited either through Add, Change, Merge, Delete and
 * Reorder, which update the cache and mostly append operations to the log, or through the End
 * methods, which update the cache only. Flush writes dirty entries back. Edits and deletes first
 * prune pending operations they supersede, getLogFirst exposes the oldest queued operation and
 * RemoveOperation drops one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using ralveto;

namespace vim
{
    public partial class MarkerAPI
    {

        public partial class Cache
        {
            public partial class FilterPresets
            {
                /// <summary>
                /// Cached filter presets in their stored order; list and map hold the same
                /// instances, so every insert or removal has to update both together.
                /// </summary>
                protected internal List<MarkerFilterPreset> list = new List<MarkerFilterPreset>();
                /// <summary>
                /// GUID lookup over the same objects as list; a GUID appears at most once, and
                /// Dictionary.Add throws ArgumentException on a repeat.
                /// </summary>
                protected internal Dictionary<Guid, MarkerFilterPreset> map = new Dictionary<Guid, MarkerFilterPreset>();
                /// <summary>
                /// Display order per preset GUID, kept apart from list; reorder replaces it
                /// wholesale, and Flush stores it in the same entry as the presets.
                /// </summary>
                protected internal Dictionary<Guid, int> orderMap = new Dictionary<Guid, int>();
                /// <summary>
                /// Pending operations, oldest first: new ones are appended with AddLast and
                /// getLogFirst reads the head.
                /// </summary>
                LinkedList<MarkerFilterPresetOperation> log = new LinkedList<MarkerFilterPresetOperation>();

                /// <summary>
                /// Keeps the owning cache, whose storage and projectReference are used by loading,
                /// flushing and every logged operation.
                /// </summary>
                public FilterPresets(Cache cache) {
                    THIS = cache;
                }

                /// <summary>
                /// Rebuilds state from storage. CloseProject empties everything first, then the
                /// presets and the log are read while holding the storage's UpdateMonitor lock.
                /// Each entry is loaded in its own try block, so a broken preset entry still lets
                /// the log load and vice versa. A failure is only reported through Log.Write.
                /// </summary>
                protected internal void OpenProject()
                {
                    CloseProject();
                    lock (THIS.storage.UpdateMonitor) {
                        try {
                            // A null stream is treated as nothing to load, leaving the collections
                            // empty without an error.
                            using (var stream = THIS.storage.OpenEntry("FilterPresets")){
                                if (stream != null) {
                                    var filterPresetsFile = Load(stream);
                                    if (filterPresetsFile.Presets != null){
                                        foreach(var preset in filterPresetsFile.Presets) {
                                            // Presets with an empty GUID are dropped, and for
                                            // repeated GUIDs only the first one read is kept, so
                                            // list and map stay in step.
                                            if (preset.GUID != Guid.Empty && !map.ContainsKey(preset.GUID)) {
                                                list.Add(preset);
                                                map.Add(preset.GUID, preset);
                                            }
                                        }
                                    }
                                    if (filterPresetsFile.PresetsOrder != null && filterPresetsFile.PresetsOrder.Items != null) {
                                        // orderMap.Add throws on a repeated GUID; the catch below
                                        // then ends this load, keeping what was read up to that
                                        // point.
                                        foreach (var orderItem in filterPresetsFile.PresetsOrder.Items)
                                            orderMap.Add(orderItem.GUID, orderItem.Order);
                                    }
                                }
                            }
                        }
                        catch (System.Exception ex) {
                            amazon.lib.Log.Write("Load FilterPresets failed : {0}", ex.Message);
                        }

                        try
                        {
                            // Read in a separate try block, so queued operations load even when
                            // the preset entry failed.
                            using (var stream = THIS.storage.OpenEntry("FilterPresetsLog"))
                            {
                                if (stream != null)
                                {
                                    var operations = MarkerFilterPresetOperations.Deserialize(stream);
                                    foreach (var op in operations.operations)
                                        log.AddLast(op);
                                }
                            }
                        }
                        catch (System.Exception ex)
                        {
                            amazon.lib.Log.Write("Load FilterPresetsLog failed : {0}", ex.Message);
                        }
                    }
                }

                /// <summary>
                /// Writes only the dirty parts: presets and order go to one entry when changed is
                /// set, and the log to another when log_changed is set. Each flag is cleared after
                /// its entry is replaced.
                /// </summary>
                protected internal void Flush()
                {
                    if (changed || log_changed)
                    {
                        if (changed)
                        {
                            THIS.storage.ReplaceEntry("FilterPresets", null, true, stream =>
                            {
                                // The order map is flattened into GUID and Order pairs, which
                                // OpenProject turns back into orderMap.
                                var filterPresetsFile = new MarkerFilterPresetsFile();
                                filterPresetsFile.Presets = list;
                                filterPresetsFile.PresetsOrder = new MarkerFilterPresetsOrder();
                                filterPresetsFile.PresetsOrder.Items = new List<MarkerFilterPresetsOrder.Item>(orderMap.Count);
                                foreach (var i in orderMap) {
                                    filterPresetsFile.PresetsOrder.Items.Add(new MarkerFilterPresetsOrder.Item { GUID = i.Key, Order = i.Value });
                                }
                                Save(stream, filterPresetsFile);
                            });
                            changed = false;
                        }
                        if (log_changed)
                        {
                            THIS.storage.ReplaceEntry("FilterPresetsLog", null, true, stream =>
                            {
                                var filterPresetsOperations = new MarkerFilterPresetOperations();
                                // Serialized oldest first, the same order in which OpenProject
                                // re-appends the operations.
                                filterPresetsOperations.operations = new List<MarkerFilterPresetOperation>(log);
                                MarkerFilterPresetOperations.Serialize(stream, filterPresetsOperations);
                            });
                            log_changed = false;
                        }
                    }
                }

                /// <summary>
                /// Empties all collections and clears both dirty flags, discarding unflushed edits;
                /// OpenProject calls it first so a load never merges into earlier state.
                /// </summary>
                protected internal void CloseProject()
                {
                    list.Clear();
                    map.Clear();
                    orderMap.Clear();
                    log.Clear();
                    log_changed = false;
                    changed = false;
                }

                /// <summary>
                /// Returns the oldest queued operation without removing it, or null when the log is
                /// empty.
                /// </summary>
                public MarkerFilterPresetOperation getLogFirst()
                {
                    if (log.Count == 0)
                        return null;
                    else
                        return log.First.Value;
                }

                /// <summary>
                /// Drops every pending Reorder not flagged execute, because Reorder then queues one
                /// new operation carrying the full current order; flagged ones stay in the log.
                /// </summary>
                void logRemoveReorder() {
                    if (log.Count == 0)
                        return;
                    var n = log.First;
                    while (n != null) {
                        // The next node is taken before cur may be unlinked, so the walk continues
                        // past a removal.
                        var cur = n;
                        n = n.Next;
                        var op = cur.Value;
                        if (!op.execute && op.code == MarkerFilterPresetOperation.Code.Reorder) {
                            log.Remove(cur);
                            log_changed = true;
                        }
                    }
                }

                /// <summary>
                /// Removes the preset's GUID from every operation not flagged execute and drops
                /// operations left empty. Returns true when one of them was an Add, meaning the
                /// preset's creation is still queued; the add and a delete then cancel out.
                /// Example: for log [Add{A,B}], deleting A leaves [Add{B}] and returns true.
                /// </summary>
                bool clearLogDeleted(MarkerFilterPreset preset) {
                    if (log.Count == 0)
                        return false;
                    bool add = false;
                    var n = log.First;
                    while (n != null)
                    {
                        var cur = n;
                        n = n.Next;
                        var op = cur.Value;
                        if (!op.execute && op.in_presets != null)
                        {
                            // Matches are collected first and removed after the foreach, since
                            // removing from in_presets while enumerating it would throw.
                            List<MarkerFilterPreset> remove = null;
                            foreach (var p in op.in_presets)
                            {
                                if (preset.GUID == p.GUID)
                                {
                                    if (remove == null)
                                        remove = new List<MarkerFilterPreset>(1);
                                    remove.Add(p);
                                    if (op.code == MarkerFilterPresetOperation.Code.Add)
                                        add = true;
                                }
                            }
                            if (remove != null)
                            {
                                foreach (var p in remove)
                                    op.in_presets.Remove(p);
                                log_changed = true;
                                if (op.in_presets.Count == 0)
                                    log.Remove(cur);
                            }
                        }
                    }
                    return add;
                }

                /// <summary>
                /// Like clearLogDeleted, but only touches operations of the given code. It removes
                /// older pending entries for the preset, so only the entry about to be appended
                /// carries its state. Example: for log [Edit{A}], editing A again empties and drops
                /// that Edit before the new one is queued.
                /// </summary>
                void clearLogChanged(MarkerFilterPreset preset, MarkerFilterPresetOperation.Code code)
                {
                    if (log.Count == 0)
                        return;
                    var n = log.First;
                    while (n != null)
                    {
                        var cur = n;
                        n = n.Next;
                        var op = cur.Value;
                        if (!op.execute && op.in_presets != null && op.code == code)
                        {
                            List<MarkerFilterPreset> remove = null;
                            foreach (var p in op.in_presets)
                            {
                                if (preset.GUID == p.GUID)
                                {
                                    if (remove == null)
                                        remove = new List<MarkerFilterPreset>(1);
                                    remove.Add(p);
                                }
                            }
                            if (remove != null)
                            {
                                foreach (var p in remove)
                                    op.in_presets.Remove(p);
                                log_changed = true;
                                if (op.in_presets.Count == 0)
                                    log.Remove(cur);
                            }
                        }
                    }
                }
                /// <summary>
                /// True when any operation not flagged execute is an Add that lists this GUID.
                /// </summary>
                public bool existLogAdd(Guid GUID) {
                    if (log.Count == 0) {
                        return false;
                    } else  {
                        var n = log.First;
                        while (n != null) {
                            var op = n.Value;
                            n = n.Next;
                            if (!op.execute && op.in_presets != null) {
                                foreach (var p in op.in_presets) {
                                    if (GUID == p.GUID) {
                                        if (op.code == MarkerFilterPresetOperation.Code.Add)
                                            return true;
                                    }
                                }
                            }
                        }
                        return false;
                    }
                }

                /// <summary>
                /// True when any Reorder is queued; unlike existLogAdd, it also counts operations
                /// flagged execute.
                /// </summary>
                public bool existLogReorder() {
                    if (log.Count == 0) {
                        return false;
                    } else {
                        var n = log.First;
                        while (n != null) {
                            var op = n.Value;
                            n = n.Next;
                            if (op.code == MarkerFilterPresetOperation.Code.Reorder)
                                return true;
                        }
                        return false;
                    }
                }

                /// <summary>
                /// Copies each view preset twice: once into the cache and once into a single Add
                /// operation. Later edits to the cache or the view therefore leave the queued
                /// operation as it was. GUIDs must not be cached yet, since map.Add throws
                /// ArgumentException on a repeat.
                /// </summary>
                public void Add(List<MarkerFilterPreset> view_presets)
                {
                    var op = new MarkerFilterPresetOperation {
                        projectReference = THIS.projectReference,
                        code = MarkerFilterPresetOperation.Code.Add,
                        in_presets = new List<MarkerFilterPreset>(view_presets.Count)
                    };
                    foreach (var p in view_presets) {
                        MarkerFilterPreset preset = new MarkerFilterPreset(p);
                        map.Add(preset.GUID, preset);
                        list.Add(preset);
                        op.in_presets.Add(new MarkerFilterPreset(p));
                    }
                    log.AddLast(op);
                    log_changed = true;
                    changed = true;
                }
                /// <summary>
                /// Caches the given instance itself, without a copy or a log entry, and marks only
                /// the presets as changed.
                /// </summary>
                public void EndAdd(MarkerFilterPreset preset) {
                    map.Add(preset.GUID, preset);
                    list.Add(preset);
                    changed = true;
                }

                /// <summary>
                /// Merges each view preset into the cache in place and collects those whose fields
                /// changed; returns null when none did. Share changes are queued as one Visibility
                /// operation and all other field changes as one Edit operation. A preset with
                /// Fields = Name|Share therefore lands in both.
                /// </summary>
                public List<MarkerFilterPresetChanges> Change(List<MarkerFilterPreset> view_presets)
                {
                    List<MarkerFilterPresetChanges> FieldsChanged = null;
                    foreach (var view_preset in view_presets) {
                        var merge = Merge(null, view_preset);
                        if (merge.Fields != MarkerFilterPreset.Field.None) {
                            if (FieldsChanged == null)
                                FieldsChanged = new List<MarkerFilterPresetChanges>(view_presets.Count);
                            FieldsChanged.Add(merge);
                        }
                    }
                    if (FieldsChanged != null) {
                        MarkerFilterPresetOperation opEdit = null, opShare = null;
                        foreach (var i in FieldsChanged) {
                            if ((i.Fields & MarkerFilterPreset.Field.Share) == MarkerFilterPreset.Field.Share) {
                                if (opShare == null)
                                    opShare = new MarkerFilterPresetOperation {
                                        projectReference = THIS.projectReference,
                                        code = MarkerFilterPresetOperation.Code.Visibility,
                                        in_presets = new List<MarkerFilterPreset>(view_presets.Count)
                                    };
                                // Copies of the merged view preset are logged, so later view edits
                                // do not alter the queued operation.
                                opShare.in_presets.Add(new MarkerFilterPreset(i.Preset));
                            }
                            // Any changed bit other than Share counts as an edit.
                            if ((i.Fields & ~MarkerFilterPreset.Field.Share) != 0) {
                                if (opEdit == null)
                                    opEdit = new MarkerFilterPresetOperation {
                                        projectReference = THIS.projectReference,
                                        code = MarkerFilterPresetOperation.Code.Edit,
                                        in_presets = new List<MarkerFilterPreset>(view_presets.Count)
                                    };
                                opEdit.in_presets.Add(new MarkerFilterPreset(i.Preset));
                            }
                        }
                        if (opShare != null) {
                            foreach (var preset in opShare.in_presets)
                                clearLogChanged(preset, MarkerFilterPresetOperation.Code.Visibility);
                            // Pruning runs before the append, so the new operation itself is never
                            // pruned here.
                            log.AddLast(opShare);
                        }
                        if (opEdit != null) {
                            foreach (var preset in opEdit.in_presets)
                                clearLogChanged(preset, MarkerFilterPresetOperation.Code.Edit);
                            log.AddLast(opEdit);
                        }
                        log_changed = true;
                        changed = true;
                    }
                    return FieldsChanged;
                }
                /// <summary>
                /// Three-way merge per field (Name, Share, Rules, Sorting) between new_preset, the
                /// caller's view_preset and the cached copy in map. With new_preset null, the view
                /// is the source and each differing field is copied into the cache. Otherwise a
                /// field is taken from new_preset only if the view still matches the cache for it,
                /// and both cache and view get the new value. Example: view Name A, cache A, new B
                /// gives both B and sets Field.Name; a view Name C stays C.
                /// </summary>
                public MarkerFilterPresetChanges Merge(MarkerFilterPreset new_preset, MarkerFilterPreset view_preset)
                {
                    var FieldsChanged = new MarkerFilterPresetChanges { Preset = view_preset, Fields = MarkerFilterPreset.Field.None };
                    bool inPlace = new_preset == null;
                    if (inPlace)
                        new_preset = view_preset;
                    // The preset must already be cached; the indexer throws KeyNotFoundException
                    // otherwise.
                    MarkerFilterPreset local = map[new_preset.GUID];
                    if (inPlace || view_preset.Name == local.Name) {
                        if (local.Name != new_preset.Name) {
                            local.Name = new_preset.Name;
                            if (!inPlace)
                                view_preset.Name = new_preset.Name;
                            FieldsChanged.Fields |= MarkerFilterPreset.Field.Name;
                            changed = true;
                        }
                    }
                    if (inPlace || view_preset.Share == local.Share) {
                        if (local.Share != new_preset.Share) {
                            local.Share = new_preset.Share;
                            if (!inPlace)
                                view_preset.Share = new_preset.Share;
                            FieldsChanged.Fields |= MarkerFilterPreset.Field.Share;
                            changed = true;
                        }
                    }
                    if (inPlace || MarkerFilterPreset.IsEquals(view_preset.Rules, local.Rules)) {
                        if (!MarkerFilterPreset.IsEquals(local.Rules, new_preset.Rules)) {
                            // Cache and view each get a fresh list of copied Rule objects, so
                            // neither shares rule instances with new_preset or with each other.
                            local.Rules = new List<MarkerFilterPreset.Rule>(new_preset.Rules.Count);
                            if (!inPlace)
                                view_preset.Rules = new List<MarkerFilterPreset.Rule>(new_preset.Rules.Count);
                            foreach (var rule in new_preset.Rules) {
                                local.Rules.Add(new MarkerFilterPreset.Rule(rule));
                                if (!inPlace)
                                    view_preset.Rules.Add(new MarkerFilterPreset.Rule(rule));
                            }
                            FieldsChanged.Fields |= MarkerFilterPreset.Field.Rules;
                            changed = true;
                        }
                    }
                    if (inPlace || MarkerFilterPreset.IsEquals(view_preset.Sorting, local.Sorting)) {
                        if (!MarkerFilterPreset.IsEquals(local.Sorting, new_preset.Sorting)) {
                            local.Sorting = MarkerFilterPreset.SortingPreset.New(new_preset.Sorting);
                            if (!inPlace)
                                view_preset.Sorting = MarkerFilterPreset.SortingPreset.New(new_preset.Sorting);
                            FieldsChanged.Fields |= MarkerFilterPreset.Field.Sorting;
                            changed = true;
                        }
                    }
                    return FieldsChanged;
                }

                /// <summary>
                /// Removes the given presets from the cache and queues one Delete operation
                /// carrying only their GUIDs. A preset whose Add is still pending is cancelled by
                /// clearLogDeleted and left out of the Delete. If all are, no operation is
                /// appended, but log_changed is still set because the log was pruned. Every GUID
                /// must be cached, as the indexer throws otherwise.
                /// </summary>
                public void Delete(List<MarkerFilterPreset> view_presets)
                {
                    var op = new MarkerFilterPresetOperation {
                        projectReference = THIS.projectReference,
                        code = MarkerFilterPresetOperation.Code.Delete,
                        in_presets = new List<MarkerFilterPreset>(view_presets.Count)
                    };
                    foreach (var preset in view_presets) {
                        MarkerFilterPreset find = map[preset.GUID];
                        if (!clearLogDeleted(find))
                            op.in_presets.Add(new MarkerFilterPreset { GUID = find.GUID });
                        MarkerFilterPreset item = map[find.GUID];
                        map.Remove(find.GUID);
                        list.Remove(item);
                    }
                    if (op.in_presets.Count > 0)
                        log.AddLast(op);
                    log_changed = true;
                    changed = true;
                }

                /// <summary>
                /// Removes a preset from the cache and purges it from pending operations without
                /// queuing a Delete.
                /// </summary>
                public void EndDelete(MarkerFilterPreset preset) {
                    clearLogDeleted(preset);
                    MarkerFilterPreset item = map[preset.GUID];
                    map.Remove(preset.GUID);
                    list.Remove(item);
                    changed = true;
                }

                /// <summary>
                /// Adopts the view's order. If it differs from the current one, any pending Reorder
                /// is replaced by a single new one holding a snapshot of the whole order map.
                /// Returns false and logs nothing when the order is unchanged; reorder sets
                /// changed.
                /// </summary>
                public bool Reorder(Dictionary<Guid, int> viewMap) {
                    if (!reorder(viewMap))
                        return false;
                    logRemoveReorder();
                    var list = new List<MarkerFilterPresetsOrder.Item>(orderMap.Count);
                    foreach (var i in orderMap)
                        list.Add(new MarkerFilterPresetsOrder.Item { GUID = i.Key, Order = i.Value });
                    var op = new MarkerFilterPresetOperation {
                        projectReference = THIS.projectReference,
                        code = MarkerFilterPresetOperation.Code.Reorder,
                        in_orders = list
                    };
                    log.AddLast(op);
                    log_changed = true;
                    return true;
                }

                /// <summary>
                /// Replaces orderMap with the given map unless both hold the same GUIDs with equal
                /// values. Example: with stored {A:0,B:1}, given {A:0,B:1} returns false, while
                /// {A:1,B:0} or a map of another size is copied in, sets changed and returns true.
                /// </summary>
                bool reorder(Dictionary<Guid, int> map) {
                    if (map.Count == orderMap.Count) {
                        bool eq = true;
                        foreach (var i in map) {
                            int v;
                            if (orderMap.TryGetValue(i.Key, out v)) {
                                if (i.Value != v) {
                                    eq = false;
                                    break;
                                }
                            } else {
                                eq = false;
                                break;
                            }
                        }
                        if (eq)
                            return false;
                    }
                    orderMap.Clear();
                    foreach (var i in map)
                        orderMap.Add(i.Key, i.Value);
                    changed = true;
                    return true;
                }

                /// <summary>
                /// Applies an order to the cache without queuing a Reorder operation.
                /// </summary>
                public bool EndReorder(Dictionary<Guid, int> map) {
                    return reorder(map);
                }

                /// <summary>
                /// Drops the first log node that LinkedList.Find matches to op; an operation no
                /// longer in the log is ignored.
                /// </summary>
                public void RemoveOperation(amazon.lib.ResultInfo res, MarkerFilterPresetOperation op)
                {
                    var e = log.Find(op);
                    if (e != null) {
                        log.Remove(e);
                        log_changed = true;
                    }
                }
            }

            /// <summary>
            /// Cache of marker presets and their pending operations, with the same log pruning as
            /// FilterPresets but without ordering. Add, Change and Delete split large batches into
            /// operations of at most 50 presets through Paged.
            /// </summary>
            public class Presets
            {
                /// <summary>
                /// Written into each saved file and required by Load; a file with another ident is
                /// rejected.
                /// </summary>
                public const string FileIdend = "EvvirelPresets";
                /// <summary>
                /// Load accepts only this major version, with minor versions up to
                /// FileVersionMinor.
                /// </summary>
                public const int FileVersionMajor = 1;
                public const int FileVersionMinor = 0;
                protected internal List<MarkerPreset> list = new List<MarkerPreset>();
                protected internal Dictionary<Guid, MarkerPreset> map = new Dictionary<Guid, MarkerPreset>();
                LinkedList<MarkerPresetOperation> log = new LinkedList<MarkerPresetOperation>();
                /// <summary>
                /// Owning cache, whose storage, projectReference and Changed flag are used
                /// throughout.
                /// </summary>
                Cache THIS;
                bool _log_changed;
                bool _changed;
                /// <summary>
                /// Setting either flag to true also sets THIS.Changed. Setting it to false leaves
                /// THIS.Changed alone, so Flush and CloseProject clear only the local flags.
                /// </summary>
                bool log_changed { get { return _log_changed; } set { _log_changed = value; if (value) THIS.Changed = true; } }
                bool changed { get { return _changed; } set { _changed = value; if (value) THIS.Changed = value; } }

                public Presets(Cache cache) {
                    THIS = cache;
                }

                /// <summary>
                /// Returns null for an unknown GUID instead of throwing, unlike the indexer lookups
                /// in Merge and Delete.
                /// </summary>
                public MarkerPreset Get(Guid GUID) {
                    MarkerPreset preset;
                    if (!map.TryGetValue(GUID, out preset))
                        return null;
                    return preset;
                }

                /// <summary>
                /// Linear search for the first Node-role preset with this StampAbbr; other roles
                /// are skipped and null is returned when none matches.
                /// </summary>
                public MarkerPreset GetByAbbr(string abbr) {
                    foreach (var preset in list) {
                        if (preset.Role == MarkerPreset.NodeRole.Node && preset.StampAbbr == abbr)
                            return preset;
                    }
                    return null;
                }

                /// <summary>
                /// Queues an Add operation carrying copies of every cached preset ahead of all
                /// operations already in the log, keeping their order. The log is copied aside,
                /// cleared, given the Add, then refilled. This Add carries no projectReference.
                /// </summary>
                public void ConvertCloudToLocal() {
                    var newLog = new LinkedList<MarkerPresetOperation>();
                    foreach (var i in log) {
                        newLog.AddLast(i);
                    }

                    log.Clear();
                    var op = new MarkerPresetOperation {
                        code = MarkerPresetOperation.Code.Add,
                        in_presets = list.Select(p => new MarkerPreset(p)).ToList()
                    };
                    log.AddLast(op);

                    foreach (var n in newLog) {
                        log.AddLast(n);
                    }
                    log_changed = true;
                    changed = true;
                }

                /// <summary>
                /// Stamps the ident and version before serializing, so each file written here
                /// passes Load's check.
                /// </summary>
                protected internal static void Save(System.IO.Stream stream, MarkerPresetsFile presetsFile)
                {
                    presetsFile.Ident = FileIdend;
                    presetsFile.VersionMajor = FileVersionMajor;
                    presetsFile.VersionMinor = FileVersionMinor;
                    MarkerPresetsFile.Serialize(stream, presetsFile);
                }

                /// <summary>
                /// Rejects a file whose ident differs or whose version cannot be read: the major
                /// must equal FileVersionMajor and the minor must not exceed FileVersionMinor.
                /// Example: 1.0 loads, while 1.1 and 2.0 throw. OpenProject catches the exception.
                /// </summary>
                protected internal static MarkerPresetsFile Load(System.IO.Stream stream)
                {
                    var presetsFile = MarkerPresetsFile.Deserialize(stream);
                    if (presetsFile.Ident != FileIdend)
                        throw new Exception($"Unknown File Ident: {presetsFile.Ident}");
                    if (presetsFile.VersionMajor != FileVersionMajor || presetsFile.VersionMinor > FileVersionMinor)
                        throw new Exception($"Unknown File Version: {presetsFile.VersionMajor}.{presetsFile.VersionMinor}");
                    return presetsFile;
                }

                /// <summary>
                /// Same load sequence as the filter presets: clear, then read presets and log under
                /// the storage's UpdateMonitor lock, each in its own try block.
                /// </summary>
                protected internal void OpenProject()
                {
                    CloseProject();
                    lock (THIS.storage.UpdateMonitor) {
                        try {
                            using (var stream = THIS.storage.OpenEntry("Presets")){
                                if (stream != null) {
                                    var presets = Load(stream);
                                    if (presets.Presets != null){
                                        foreach(var preset in presets.Presets) {
                                            //Delete wrong Nodepresets without abbreviation
                                            if (preset.Role == MarkerPreset.NodeRole.Node && string.IsNullOrEmpty(preset.StampAbbr))
                                            {
                                            }
                                            else if (preset.GUID != Guid.Empty && !map.ContainsKey(preset.GUID))
                                            {
                                                // Only presets with a non-empty GUID not seen before
                                                // are cached, and the first one read wins. Skipped
                                                // presets are absent from the Presets entry the next
                                                // time Flush writes it.
                                                list.Add(preset);
                                                map.Add(preset.GUID, preset);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (System.Exception ex) {
                            amazon.lib.Log.Write("Load Presets failed : {0}", ex.Message);
                        }

                        try
                        {
                            using (var stream = THIS.storage.OpenEntry("PresetsLog"))
                            {
                                if (stream != null)
                                {
                                    var operations = MarkerPresetOperations.Deserialize(stream);
                                    foreach (var op in operations.operations)
                                        log.AddLast(op);
                                }
                            }
                        }
                        catch (System.Exception ex)
                        {
                            amazon.lib.Log.Write("Load PresetsLog failed : {0}", ex.Message);
                        }
                    }
                }

                /// <summary>
                /// Writes the Presets entry when changed is set and the PresetsLog entry when
                /// log_changed is set, then clears each flag.
                /// </summary>
                protected internal void Flush()
                {
                    if (changed || log_changed)
                    {
                        if (changed)
                        {
                            THIS.storage.ReplaceEntry("Presets", null, true, stream =>
                            {
                                var presets = new MarkerPresetsFile();
                                presets.Presets = list;
                                Save(stream, presets);
                            });
                            changed = false;
                        }
                        if (log_changed)
                        {
                            THIS.storage.ReplaceEntry("PresetsLog", null, true, stream =>
                            {
                                var mpo = new MarkerPresetOperations();
                                mpo.operations = new List<MarkerPresetOperation>(log);
                                MarkerPresetOperations.Serialize(stream, mpo);
                            });
                            log_changed = false;
                        }
                    }
                }

                /// <summary>
                /// Discards all cached presets and pending operations along with both dirty flags.
                /// </summary>
                protected internal void CloseProject()
                {
                    list.Clear();
                    map.Clear();
                    log.Clear();
                    log_changed = false;
                    changed = false;
                }

                /// <summary>
                /// Oldest queued operation, or null for an empty log.
                /// </summary>
                public MarkerPresetOperation getLogFirst()
                {
                    if (log.Count == 0)
                        return null;
                    else
                        return log.First.Value;
                }

                /// <summary>
                /// Same pruning as for filter presets: strips the GUID from operations not flagged
                /// execute, drops emptied ones and returns true if a pending Add held it.
                /// </summary>
                bool clearLogDeleted(MarkerPreset preset) {
                    if (log.Count == 0)
                        return false;
                    bool add = false;
                    var n = log.First;
                    while (n != null)
                    {
                        var cur = n;
                        n = n.Next;
                        var op = cur.Value;
                        if (!op.execute && op.in_presets != null)
                        {
                            List<MarkerPreset> remove = null;
                            foreach (var p in op.in_presets)
                            {
                                if (preset.GUID == p.GUID)
                                {
                                    if (remove == null)
                                        remove = new List<MarkerPreset>(1);
                                    remove.Add(p);
                                    if (op.code == MarkerPresetOperation.Code.Add)
                                        add = true;
                                }
                            }
                            if (remove != null)
                            {
                                foreach (var p in remove)
                                    op.in_presets.Remove(p);
                                log_changed = true;
                                if (op.in_presets.Count == 0)
                                    log.Remove(cur);
                            }
                        }
                    }
                    return add;
                }

                /// <summary>
                /// Removes older pending entries of one code for the preset; Change calls it for
                /// each preset it queues in an Edit.
                /// </summary>
                void clearLogChanged(MarkerPreset preset, MarkerPresetOperation.Code code)
                {
                    if (log.Count == 0)
                        return;
                    var n = log.First;
                    while (n != null)
                    {
                        var cur = n;
                        n = n.Next;
                        var op = cur.Value;
                        if (!op.execute && op.in_presets != null && op.code == code)
                        {
                            List<MarkerPreset> remove = null;
                            foreach (var p in op.in_presets)
                            {
                                if (preset.GUID == p.GUID)
                                {
                                    if (remove == null)
                                        remove = new List<MarkerPreset>(1);
                                    remove.Add(p);
                                }
                            }
                            if (remove != null)
                            {
                                foreach (var p in remove)
                                    op.in_presets.Remove(p);
                                log_changed = true;
                                if (op.in_presets.Count == 0)
                                    log.Remove(cur);
                            }
                        }
                    }
                }

                /// <summary>
                /// True when any operation not flagged execute has the given code and lists the
                /// GUID.
                /// </summary>
                public bool existLog(Guid GUID, MarkerPresetOperation.Code code) {
                    if (log.Count == 0)
                        return false;
                    else {
                        var n = log.First;
                        while (n != null) {
                            var op = n.Value;
                            n = n.Next;
                            if (!op.execute && op.in_presets != null) {
                                foreach (var p in op.in_presets) {
                                    if (GUID == p.GUID) {
                                        if (op.code == code)
                                            return true;
                                    }
                                }
                            }
                        }
                        return false;
                    }
                }

                /// <summary>
                /// Calls page once per chunk of up to 50 presets, in input order. Example: 120
                /// presets give chunks of 50, 50 and 20. A list of 50 or fewer, empty included, is
                /// passed as the original list in a single call.
                /// </summary>
                void Paged(List<MarkerPreset> all, Action<List<MarkerPreset>> page) {
                    int pageCount = 50;
                    if (all.Count <= pageCount) {
                        page(all);
                        return;
                    }
                    List<MarkerPreset> chunk = null;
                    foreach (var p in all) {
                        if (chunk == null)
                            chunk = new List<MarkerPreset>(pageCount);
                        chunk.Add(p);
                        if (chunk.Count >= pageCount) {
                            page(chunk);
                            chunk = null;
                        }
                    }
                    // Hands over the last partial chunk; when the count divides evenly by 50,
                    // chunk is null here and nothing more is sent.
                    if ((chunk?.Count ?? 0) > 0)
                        page(chunk);
                }

                /// <summary>
                /// Caches a copy of each preset and queues one Add per page, each holding separate
                /// copies. map.Add throws on a GUID already cached. An empty input still queues an
                /// Add with no presets, because Paged calls page once.
                /// </summary>
                public void Add(List<MarkerPreset> all_view_presets)
                {
                    Paged(all_view_presets, (view_presets) => {
                        var op = new MarkerPresetOperation {
                            projectReference = THIS.projectReference,
                            code = MarkerPresetOperation.Code.Add,
                            in_presets = new List<MarkerPreset>(view_presets.Count)
                        };
                        foreach (var p in view_presets) {
                            MarkerPreset preset = new MarkerPreset(p);
                            map.Add(preset.GUID, preset);
                            list.Add(preset);
                            op.in_presets.Add(new MarkerPreset(p));
                        }
                        log.AddLast(op);
                        log_changed = true;
                        changed = true;
                    });
                }
                /// <summary>
                /// Caches the given instance directly without logging.
                /// </summary>
                public void EndAdd(MarkerPreset preset) {
                    map.Add(preset.GUID, preset);
                    list.Add(preset);
                    changed = true;
                }

                /// <summary>
                /// Copies each differing view preset into its cached counterpart and returns those
                /// view presets, or null if none changed; GUIDs not in the cache are skipped.
                /// Changes are queued as Edit operations per page of 50, after removing each
                /// preset's older pending Edit entries.
                /// </summary>
                public List<MarkerPreset> Change(List<MarkerPreset> view_presets)
                {
                    List<MarkerPreset> changes = null;
                    MarkerPreset find;
                    foreach (var p in view_presets) {
                        find = Get(p.GUID);
                        if (find != null && !MarkerPreset.IsEquals(find, p)) {
                            if (changes == null)
                                changes = new List<MarkerPreset>(view_presets.Count);
                            changes.Add(p);
                            find.set(p);
                        }
                    }
                    if (changes != null) {
                        Paged(changes, new Action<List<MarkerPreset>>((List<MarkerPreset> changedList) => {
                            var op = new MarkerPresetOperation {
                                projectReference = THIS.projectReference,
                                code = MarkerPresetOperation.Code.Edit,
                                in_presets = new List<MarkerPreset>(changedList.Count)
                            };
                            foreach (var p in changedList) {
                                op.in_presets.Add(new MarkerPreset(p));
                                clearLogChanged(p, MarkerPresetOperation.Code.Edit);
                            }
                            log.AddLast(op);
                            log_changed = true;
                            changed = true;
                        }));
                    }
                    return changes;
                }
                /// <summary>
                /// Applies new_preset to the cache and the view and returns the view. Returns null
                /// when nothing is applied: when the two are equal, or when the view is newer than
                /// new_preset and still has a pending Edit, so the local edit is kept. No operation
                /// is logged.
                /// </summary>
                public MarkerPreset Merge(MarkerPreset new_preset, MarkerPreset view_preset) {
                    if (MarkerPreset.IsEquals(new_preset, view_preset))
                        return null;
                    if (view_preset.updated > new_preset.updated && existLog(view_preset.GUID, MarkerPresetOperation.Code.Edit))
                        return null;
                    // The view's GUID must be cached; the indexer throws otherwise.
                    var findLocal = map[view_preset.GUID];
                    findLocal.set(new_preset);
                    view_preset.set(new_preset);
                    changed = true;
                    return view_preset;
                }

                /// <summary>
                /// Like the filter presets Delete, but paged: each page of up to 50 removes its
                /// presets from the cache. It queues a Delete of their GUIDs, leaving out presets
                /// whose pending Add was cancelled.
                /// </summary>
                public void Delete(List<MarkerPreset> all_view_presets)
                {
                    Paged(all_view_presets, (view_presets) => {
                        var op = new MarkerPresetOperation {
                            projectReference = THIS.projectReference,
                            code = MarkerPresetOperation.Code.Delete,
                            in_presets = new List<MarkerPreset>(view_presets.Count)
                        };
                        foreach (var preset in view_presets) {
                            MarkerPreset find = map[preset.GUID];
                            if (!clearLogDeleted(find))
                                op.in_presets.Add(new MarkerPreset { GUID = find.GUID });
                            MarkerPreset item = map[find.GUID];
                            map.Remove(find.GUID);
                            list.Remove(item);
                        }
                        if (op.in_presets.Count > 0)
                            log.AddLast(op);
                        log_changed = true;
                        changed = true;
                    });
                }

                /// <summary>
                /// Removes a cached preset and its pending log entries without queuing a Delete;
                /// the GUID must be cached.
                /// </summary>
                public void EndDelete(MarkerPreset preset) {
                    clearLogDeleted(preset);
                    MarkerPreset item = map[preset.GUID];
                    map.Remove(preset.GUID);
                    list.Remove(item);
                    changed = true;
                }

                /// <summary>
                /// Drops op from the log when present; an absent operation is ignored.
                /// </summary>
                public void RemoveOperation(amazon.lib.ResultInfo res, MarkerPresetOperation op)
                {
                    var e = log.Find(op);
                    if (e != null)
                    {
                        log.Remove(e);
                        log_changed = true;
                    }
                }
            }
        }

    }
}
