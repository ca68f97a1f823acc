/*
 * Writes scene data into the SQLite database held in dbProps, and IFC GUIDs into a vimexp.db file
 * in the same folder as the target path. Property, position, level, grid and phase data become
 * rows. Position placements and property triples are deduplicated by hashing them (all_blobs,
 * all_props), and strings by their content (m_store). Calls with async=true gather components in
 * compsCache, and FlushCache moves them in batches onto propsQueue, which the DBSaverFunc worker
 * thread empties under propsQueueLock. The constructor runs ThreadSaver.Init on a separate thread
 * and waits for it. Close must run last: it flushes the cache, stops the worker and commits
 * vimexp.db.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Diagnostics;

namespace vim.Vimexp2
{
    using Log = amazon.lib.Log;
    using Guid = vimexp.Guid;
    using VimexpVector3 = vimexp.Vector3;
    using VimexpVector3d = vimexp.Vector3d;
    using VimexpSVector3 = vimexp.SVector3;
    using VimexpSVector3d = vimexp.SVector3d;
    using VimexpMatrix3x3d = vimexp.Matrix3x3d;
    using VimexpLocation = vimexp.Location;
    using VimexpUtils = vimexp.Utils;
    using PosCompData = vimexp.PosCompData;
    using ComponentType = vimexp.ComponentType;

    using IfcGuid = ralveto.db.ObjIfcGuid;

    public class Saver
    {
        public static Func<string, bool> IOExceptionRetryHandler;
        /// <summary>
        /// Hand-off queue from FlushCache (the producer side) to the DBSaverFunc worker; every
        /// Enqueue and Dequeue happens inside lock(propsQueueLock).
        /// </summary>
        private Queue<IComponent> propsQueue = new Queue<IComponent>();
        /// <summary>
        /// Chooses the property layout in CreateDbEntry: PropVer3 stores each distinct (group, key,
        /// value) triple once plus a link row per property, and any other value writes one full row
        /// per property.
        /// </summary>
        public static ralveto.db.PropVer _prop_ver = ralveto.db.PropVer.PropVer3;
        private object propsQueueLock = new object();
        /// <summary>
        /// Batch size for async calls: once compsCache holds this many items, FlushCache hands them
        /// to the worker queue.
        /// </summary>
        private int maxCompsCacheSize = 10;
        private List<IComponent> compsCache = new List<IComponent>();
        /// <summary>
        /// Keyed by Hash.Long of the serialized PosCompData bytes; the value is the first position
        /// that produced those bytes, and its blobId is reused for later matches.
        /// </summary>
        private Dictionary<ulong, vPos_component> all_blobs = new Dictionary<ulong, vPos_component>();
        /// <summary>
        /// First position seen for each authoring tool id; later positions with the same id are
        /// only logged.
        /// </summary>
        private Dictionary<string, vPos_component> ids = new Dictionary<string, vPos_component>();
        /// <summary>
        /// Maps the hash of a (group, key, value) triple to its PropertyKeysValues3 Id; ids start
        /// at 1 and rise with Count.
        /// </summary>
        private Dictionary<ulong, uint> all_props = new Dictionary<ulong, uint>();
        /// <summary>
        /// Scratch array refilled for each property before hashing, so no array is allocated per
        /// property.
        /// </summary>
        private readonly uint[] idsTriple = new uint[3];
        /// <summary>
        /// String to id table for the strings dictionary; ids come from Count, so the first string
        /// gets 0, the second 1, and so on.
        /// </summary>
        public Dictionary<string, uint> m_store = new Dictionary<string, uint>();
        /// <summary>
        /// Pending id/string pairs that FlushCache copies into a StringDictComponent for the worker
        /// to insert.
        /// </summary>
        public Dictionary<uint, string> stringsCache = new Dictionary<uint, string>();
        /// <summary>
        /// Volatile so that the worker thread sees the stop request Close sets from another thread.
        /// </summary>
        private volatile bool dbSaverTerminate = false;
        StringDictComponent sd_comp = new StringDictComponent();
        /// <summary>
        /// Counts blob hash matches where the stored position and the new one differ beyond the
        /// tolerances checked in addBlobData; the blob id is reused anyway.
        /// </summary>
        public int blobs_collis;
        /// <summary>
        /// When true, CreateDbEntry(vProp_Component) does nothing and AddString assigns ids without
        /// writing rows.
        /// </summary>
        private bool _noComps;

        /// <summary>
        /// DB entries order compare
        /// </summary>
        public class PropsComparer : IComparer<GroupKeyValue>
        {
            /// <summary>
            /// Only Group decides the order; entries in the same group compare as equal whatever
            /// their Key and Value.
            /// </summary>
            public int Compare(GroupKeyValue x, GroupKeyValue y)
            {
                return (int)(x.Group - y.Group);
            }
        }

        /// <summary>
        /// Carries a batch of strings through propsQueue alongside real components; its IComponent
        /// members return defaults, and DBSaverFunc reads only cache.
        /// </summary>
        private class StringDictComponent : IComponent
        {
            public Guid Id
            {
                get { return default(Guid); }
            }

            public SceneObject m_Object
            {
                get { return null; }
            }

            public ComponentType ComponentType
            {
                get { return default(ComponentType); }
            }

            public IComponent Parent
            {
                get { return null; }
            }

            public Dictionary<uint, string> cache = new Dictionary<uint, string>();
        }

        /// <summary>
        /// Worker loop for async mode. Each pass takes up to 10 items under the lock, then writes
        /// them outside it so producers are not blocked during database inserts. Items are
        /// dispatched by runtime type with async=false so they are written directly and not cached
        /// again. An exception is logged and the finally block clears the buffer, so the next pass
        /// starts empty. Sleeps 10 ms when the queue is empty and logs the item count and total
        /// write time at the end.
        /// </summary>
        public void DBSaverFunc()
        {
            int entries = 0;
            using (new ralveto.Utils.LogStopwatch("DBSaverFunc", null, false, false))
            {
                var bufferList = new List<IComponent>(10);
                var bufferSize = 10;
                Stopwatch sw = Stopwatch.StartNew();
                long dt1msTotal = 0;
                // Keeps running after the terminate flag is set until the queue is empty, which is
                // how Close gets every queued item written before the join returns.
                while (!dbSaverTerminate || propsQueue.Count > 0)
                {
                    lock (propsQueueLock)
                    {
                        // The break limits a batch to bufferSize items, so the lock is released
                        // between batches even when the queue is long.
                        while (propsQueue.Count > 0)
                        {
                            bufferList.Add(propsQueue.Dequeue());
                            if (bufferList.Count >= bufferSize)
                                break;
                        }
                    }
                    if (bufferList.Count > 0)
                    {
                        long dt1mss= sw.ElapsedMilliseconds;
                        try
                        {
                            foreach (var item in bufferList)
                            {
                                // Counts every item taken, including string batches, for the final
                                // log line.
                                ++entries;
                                if (item is vProp_Component)
                                {
                                    CreateDbEntry(item as vProp_Component, false);
                                }
                                else if (item is vPos_component)
                                {
                                    CreatePosDB(item as vPos_component, false);
                                }else if(item is StringDictComponent)
                                {
                                    // Each pair becomes a StringsDictionary row under the id that
                                    // was assigned when the string was stored.
                                    foreach(var pr in (item as StringDictComponent).cache){
                                        dbProps.Insert(new ralveto.db.StringsDictionary(){Id = pr.Key, Value = pr.Value});
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Write("Error at DBSaverFunc: {0}", e.ToString());
                        }
                        finally
                        {
                            bufferList.Clear();
                        }
                        // Measures only the time spent writing the batch, not the idle sleeps.
                        dt1mss = sw.ElapsedMilliseconds - dt1mss;
                        dt1msTotal += dt1mss;
                    }
                    // Sleeps only when idle, so a backlog is written with no pauses between
                    // batches.
                    if (propsQueue.Count == 0)
                        Thread.Sleep(10);
                }
                Log.Write("DBSaverFunc: {0} components {1}", entries, ralveto.Utils.MillisecToString(dt1msTotal));
            }
        }

        /// <summary>
        /// Destination of every insert in this class except IFC GUID rows; AddString is the only
        /// method here that checks it for null.
        /// </summary>
        public SQLite.SQLiteConnection dbProps { get; set; }
        /// <summary>
        /// Ifc guids
        /// </summary>
        private SQLite.SQLiteConnection dbVimexp { get; set; }
        /// <summary>
        /// Distinct blob count, which equals the highest blob id handed out, because ids are
        /// Count+1 at insert.
        /// </summary>
        internal int TotalBlobs
        {
            get { return all_blobs.Count; }
        }
        /// <summary>
        /// Exists only when ThreadSaver.asyncSave is set; Close joins it.
        /// </summary>
        private Thread tDBSaver = null;
        ThreadSaver m_saver;

        /// <param name="vimexp">path with filename</param>
        public Saver(string vimexp)
        {
            // With an empty path there is no vimexp.db and IFC GUIDs are not stored. Init runs on
            // its own thread, and the constructor joins it before going on.
            m_saver = new ThreadSaver(vimexp, this);
            _noComps = false;
            if (!string.IsNullOrEmpty(vimexp))
            {
                // Ifc guids
                dbVimexp = new SQLite.SQLiteConnection(Path.Combine(Path.GetDirectoryName(vimexp), "vimexp.db"), true);
                // The IfcGuid table must exist before addPosData inserts into it.
                dbVimexp.CreateTable(typeof(IfcGuid));
                ralveto.db.Utils.TuneAndStart(dbVimexp);
            }

            Thread initThread = new Thread(m_saver.Init);
            initThread.Start();
            initThread.Join();
            // A failure recorded by Init is rethrown here on the caller's thread, so construction
            // fails and no worker is started.
            if (m_saver.Exception != null)
            {
                throw m_saver.Exception;
            }

            // The worker thread is started only in async mode.
            if (ThreadSaver.asyncSave)
            {
                tDBSaver = new Thread(DBSaverFunc);
                tDBSaver.Start();
            }
        }

        /// <summary>
        /// Сравнивает списки guid'ов
        /// </summary>
        /// <param name="a">первый список</param>
        /// <param name="b">второй список</param>
        /// <returns>True если списки одинаковы по всем параметрам</returns>
        private static bool isListsEquals(List<Guid> a, List<Guid> b)
        {
            // Compares element by element in order, so [A, B] and [B, A] differ at index 0; two
            // null lists are equal, and one null list is not.
            if (a == null && b == null)
                return true;

            if (a == null || b == null)
                return false;

            if (a.Count != b.Count)
                return false;

            for (var i = 0; i < a.Count; i++)
            {
                if (a[i] != b[i])
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the blob id for a position's placement and model ids. Placement parts that equal
        /// their defaults are dropped before serializing: position within 0.005 of the origin, null
        /// or identity rotation, and scale near one. Equal placements therefore give equal bytes
        /// and share a blob. A new hash gets a new id and an ObjectData row. A known hash reuses
        /// the stored id and only compares values to count collisions. When there is neither
        /// placement nor model ids, nothing is written and pos.blobId is returned unchanged.
        /// </summary>
        private uint addBlobData(vPos_component pos)
        {
            var ms = new MemoryStream();
            try
            {
                ms.Position = 0;
            }
            catch
            {
                ms = new MemoryStream();
            }
            // A null part means "default", so a default placement and an explicitly given default
            // one serialize the same way.
            var loc = new VimexpLocation
            {
                position = (pos.data_position.AlmostEqual(VimexpVector3d.ZERO, 0.005)) ? null : new VimexpSVector3d { x = pos.data_position.x, y = pos.data_position.y, z = pos.data_position.z },
                rotation = (pos.data_rotation == null || pos.data_rotation.IsIdentity) ? null : new VimexpMatrix3x3d
                {
                    m00 = pos.data_rotation.m00, m01 = pos.data_rotation.m01, m02 = pos.data_rotation.m02,
                    m10 = pos.data_rotation.m10, m11 = pos.data_rotation.m11, m12 = pos.data_rotation.m12,
                    m20 = pos.data_rotation.m20, m21 = pos.data_rotation.m21, m22 = pos.data_rotation.m22
                },
                scale = pos.data_scale.AlmostEqual(VimexpVector3.ONE) ? null : new VimexpSVector3 { x = pos.data_scale.x, y = pos.data_scale.y, z = pos.data_scale.z },
            };
            var isPositionEmpty = loc.scale == null && loc.position == null && loc.rotation == null;
            var isModelIdsEmpty = pos.data_model_ids == null;
            // With no placement and no model ids there is nothing to store, so no blob is created.
            if (!(isPositionEmpty && isModelIdsEmpty))
            {
                PosCompData.Serialize(ms, new PosCompData
                {
                    model_id = pos.data_model_ids,
                    pos = isPositionEmpty ? null : loc, // Больше никакой экономии
                    flags = pos.flags
                });
                var buf = ms.ToArray();
                var longKey = Hash.Long(buf);
                vPos_component historyPos;
                if (!all_blobs.TryGetValue(longKey, out historyPos))
                {
                    // Ids follow insertion order: the first distinct blob gets 1 and the third
                    // gets 3; they stay dense because entries are only ever added to all_blobs.
                    pos.blobId = (uint)(all_blobs.Count + 1);
                    all_blobs.Add(longKey, pos);
                    // Append Blob
                    var objBlob = new ralveto.db.ObjectData {Id = pos.blobId, data = buf};
                    dbProps.Insert(objBlob);
                }
                else
                {
                    // The blob id is reused even when the checks below find differing data.
                    pos.blobId = historyPos.blobId;
                    // collision DIGs!
                    if (isPositionEmpty) // самый распространенный вариант
                    {
                        // The new position has the default placement, so the stored one counts as
                        // a collision if it has any non-default placement part or different model
                        // ids.
                        if (historyPos.data_position.AlmostEqual(VimexpVector3d.ZERO, 0.005) == false ||
                            (historyPos.data_rotation != null && historyPos.data_rotation.IsIdentity == false) ||
                            historyPos.data_scale.AlmostEqual(VimexpVector3.ONE) == false ||
                            isListsEquals(historyPos.data_model_ids, pos.data_model_ids) == false)
                        {
                            blobs_collis++;
                        }
                    }
                    else if ((historyPos.data_position.AlmostEqual(pos.data_position, 0.005) &&
                        (((historyPos.data_rotation == null || historyPos.data_rotation.IsIdentity) && (pos.data_rotation == null || pos.data_rotation.IsIdentity)) ||
                        (historyPos.data_rotation != null && pos.data_rotation != null && historyPos.data_rotation.AlmostEqual(pos.data_rotation, 1e-06))) &&
                        historyPos.data_scale.AlmostEqual(pos.data_scale) && isListsEquals(historyPos.data_model_ids, pos.data_model_ids)) == false)
                    {
                        // Tolerances: 0.005 for position and 1e-6 for rotation; two null or
                        // identity rotations match, and model ids must be equal in the same order.
                        blobs_collis++;
                    }
                }
            }
            return pos.blobId;
        }

        /// <summary>
        /// Writes one ObjectsInSceneHierarchy row for one parent link of a position, plus an IFC
        /// GUID row when vimexp.db is open and the position has a GUID. Repeated authoring tool ids
        /// are logged through WriteOnce, and Close flushes them with the same format string.
        /// </summary>
        private void addPosData(vPos_component pos, long evvirelId, string evvirelGuid, long propsId, IComponent parent, uint blob_id)
        {
            vPos_component samePos;
            if (!string.IsNullOrEmpty(pos.data_authoring_tool_id))
            {
                if (!ids.TryGetValue(pos.data_authoring_tool_id, out samePos))
                {
                    ids.Add(pos.data_authoring_tool_id, pos);
                }
                else
                {
                    Log.WriteOnce(3, "pos.data_authoring_tool_id : {0}", pos.data_authoring_tool_id);
                }
            }
            // Written once per parent, so an object with several parents produces several
            // hierarchy rows sharing the same EvvirelId and BlobId.
            var o = new ralveto.db.ObjectsInSceneHierarchy
            {
                EvvirelId = evvirelId,
                ParentObject = parent == null ? 0 : VimexpUtils.GUIDToLong(parent.Id),
                Properties = propsId,
                AuthoringToolId = pos.data_authoring_tool_id,
                BlobId = blob_id
            };
            // append (Id, ParentObjectsInScene, Properties)
            dbProps.Insert(o);

            // Runs once per call, so a position with several parents gets one IFC row per parent,
            // all with the same EvvirelId.
            if (dbVimexp != null && !string.IsNullOrEmpty(pos.IfcGuid))
            {
                var ifc = new IfcGuid()
                {
                    EvvirelId = evvirelId,
                    IfcGuid = pos.IfcGuid
                };
                dbVimexp.Insert(ifc);
            }
            
        }

        /// <summary>
        /// Create Data Base for position
        /// </summary>
        public void CreatePosDB(vPos_component pos, bool async)
        {
            // With async=true the position is only cached for the worker. Otherwise the ids are
            // derived, the blob is resolved once, and one hierarchy row is written per parent, or
            // a single root row when Parents is null.
            if (async)
            {
                compsCache.Add(pos);
                if (compsCache.Count >= maxCompsCacheSize)
                    FlushCache();
                return;
            }
            // Runs before data_prop_id is read below, so propsId uses the id it leaves there.
            pos.UpdatePropId();
            // position properties
            var propsId = VimexpUtils.GUIDToLong(pos.data_prop_id);
            // position own id
            var evvirelGuid = pos.Id.ToString();
            var evvirelId = VimexpUtils.GUIDToLong(pos.Id);
            pos.Lock();

            // blob id for Position and PartID
            var blob_id = addBlobData(pos);

            // Parent assign
            if (pos.Parents == null)
            {
                // Root object: the hierarchy row gets ParentObject 0.
                addPosData(pos, evvirelId, evvirelGuid, propsId, null, blob_id);
                return;
            }
            // Every parent row shares the blob id computed above.
            foreach (var parent in pos.Parents)
            {
                addPosData(pos, evvirelId, evvirelGuid, propsId, parent, blob_id);
            }
        }

        /// <summary>
        /// Each phase object is inserted as a row exactly as it is.
        /// </summary>
        public void CreateDbEntry(vPhases phases)
        {
            foreach (var phase in phases.m_phases)
            {
                dbProps.Insert(phase);
            }
        }

        /// <summary>
        /// A level with an empty Id gets one derived from the hash of its name and elevation. Two
        /// empty-id levels named "L1" at elevation 0 therefore get the same id, and the second
        /// insert fails with a constraint error. That error is logged, and the loop goes on with
        /// the next level. The row id is GUIDToLong cast to int.
        /// </summary>
        public void CreateDbEntry(vLevels levels)
        {
            foreach (var iterlevel in levels.m_levels)
            {
                if (iterlevel.Id.IsEmpty())
                {
                    var hash = Hash.Long(iterlevel.name);
                    hash = Hash.incLong(hash, iterlevel.elevation);
                    // The derived Id is written back to the level object, so later users of
                    // m_levels see the same id.
                    iterlevel.Id = VimexpUtils.LongToGUID(hash, 0);
                }
                var level = new LevelDef()
                                {
                                    id = (int)VimexpUtils.GUIDToLong(iterlevel.Id),
                                    name = iterlevel.name,
                                    original_name = iterlevel.name,
                                    elevation = (float)iterlevel.elevation,
                                    project_elevation = iterlevel.project_elevation
                                };


                var levelData = new ralveto.db.LevelData()
                {
                    Id = level.id,
                    data = LevelDef.SerializeToBytes(level),
                };
                try
                {
                    dbProps.Insert(levelData);
                }
                catch (SQLite.SQLiteException sle)
                {
                    if (sle.Result == SQLite.SQLite3.Result.Constraint)
                    {
                        Log.Write("Error adding level #{0}. level with same id already exist [{1}]", level.id, sle.Message);
                    }
                    else
                    {
                        Log.Write("Error adding level #{0}. [{1}]", level.id, sle.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Each grid is serialized to GridDef bytes and stored under its name; a failed insert is
        /// logged and the remaining grids are still written.
        /// </summary>
        public void CreateDbEntry(vGrid grids)
        {
            foreach (var iterGrid in grids.GetGrids())
            {
                var grid = new ralveto.db.GridData()
                {
                    name = iterGrid.name,
                    data = GridDef.SerializeToBytes(new GridDef()
                    {
                        dir = new Vector3 { x = iterGrid.dir.x, y = iterGrid.dir.y, z = iterGrid.dir.z },
                        length = iterGrid.length,
                        start = new Vector3 { x = iterGrid.start.x, y = iterGrid.start.y, z = iterGrid.start.z }
                    })
                };
                try
                {
                    dbProps.Insert(grid);
                }
                catch (SQLite.SQLiteException sle)
                {
                    Log.Write("Error adding grid #{0}. [{1}]", grid.name, sle.Message);
                }
            }
        }

        /// <summary>
        /// Equal when both are the same reference, or when parent_id matches, the counts match and
        /// every key of p1 exists in p2 with the same group, key and value; with equal counts this
        /// means both hold the same key set.
        /// </summary>
        public static bool CompareProps(vProp_Component p1, vProp_Component p2)
        {
            if (p1 == p2)
                return true;
            if (p1.data.parent_id != p2.data.parent_id)
                return false;
            if (p1.Props.Count != p2.Props.Count)
                return false;
            GroupKeyValue pr;
            foreach (var p in p1.Props)
            {
                if (!p2.Props.TryGetValue(p.Key, out pr))
                    return false;
                if (p.Value.Group != pr.Group ||
                    p.Value.Key != pr.Key ||
                    p.Value.Value != pr.Value)
                    return false;
            }
            return true;
        }

        public void StoreLocalizedFamilyName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return;
            // The name goes into the strings dictionary, and the row with the reserved id and
            // uint.MaxValue as group and key points to it.
            uint id = AddString(name, false);
            dbProps.Insert(new ralveto.db.PropertyKeysValues3()
            {
                Id = LocalizedFamilyNamePropId,
                GroupKeyId = uint.MaxValue,
                KeyId = uint.MaxValue,
                ValueId = id
            });
        }

        /// <summary>
        /// Create Data Base within selected component
        /// </summary>
        public void CreateDbEntry(vProp_Component p, bool async)
        {
            // With async=true the component is cached for the worker. Otherwise a hierarchy row is
            // written when the parent is a different component, followed by the property rows in
            // the layout chosen by _prop_ver.
            if (_noComps)
                return;
            if (async)
            {
                compsCache.Add(p);
                if (compsCache.Count >= maxCompsCacheSize)
                    FlushCache();
                return;
            }
            var id = VimexpUtils.GUIDToLong(p.Id);
            // True only when a parent exists and is a different component; otherwise
            // ParentProperties is 0.
            var serviceInfo = (p.Parent != null && p.Parent.Id != p.Id);

            var po = new ralveto.db.ObjectPropertiesHierarchy
            {
                Id = id,
                ParentProperties = serviceInfo ? VimexpUtils.GUIDToLong(p.Parent.Id) : 0
            };
            if (p.Parent != null)
            {
                if (p.Parent.Id != p.Id)
                {
                    dbProps.Insert(po);
                }
                else
                    Log.WriteError(string.Format("p.Parent.Id == p.Id ({0})", p.Id));
            }
            if (p.Props != null)
            {
                foreach (var pro in p.Props) // No Sorted
                {
                    if (_prop_ver == ralveto.db.PropVer.PropVer3)
                    {
                        // Optimize for Component4
                        idsTriple[0] = pro.Value.Group;
                        idsTriple[1] = pro.Value.Key;
                        idsTriple[2] = pro.Value.Value;
                        // The triple's hash identifies it: two components that both hold (group 5,
                        // key 7, value 9) share one PropertyKeysValues3 row, and each adds only
                        // its own Properties link row.
                        var h = Hash.Long(idsTriple);
                        uint propId;
                        if (!all_props.TryGetValue(h, out propId))
                        {
                            propId = (uint)all_props.Count + 1;
                            all_props.Add(h, propId);
                            // Insert only NEW (Id, Group, Key, Value) records
                            dbProps.Insert(new ralveto.db.PropertyKeysValues3
                            {
                                Id = propId,
                                GroupKeyId = pro.Value.Group,
                                KeyId = pro.Value.Key,
                                ValueId = pro.Value.Value
                            });
                        }
                        else
                        {
                            // Counts properties whose triple was already stored.
                            all_props_repeat++;
                        }
                        // Insert (Properies.PropId, Properties.gkvId)
                        dbProps.Insert(new ralveto.db.Properties() { PropId = po.Id, gkvId = propId });
                    }
                    else
                    {
                        // Optimize for Component3
                        // Insert all (Id, Group, Key, Value)
                        dbProps.Insert(
                            new ralveto.db.PropertyKeysValues {
                                Id = po.Id,
                                GroupKeyId = pro.Value.Group,
                                KeyId = pro.Value.Key,
                                ValueId = pro.Value.Value
                                });
                    }
                }
            }
        }

        int all_props_repeat = 0;
        /// <summary>
        /// Reserved Id for the row StoreLocalizedFamilyName writes.
        /// </summary>
        const uint LocalizedFamilyNamePropId = uint.MaxValue - 1;

        /// <summary>
        /// Add string to the Strings store, write to the file if position exist
        /// </summary>
        /// <param name="s">string for inserting into the store</param>
        /// <returns>Position of s in the store</returns>
        public uint AddString(string s, bool async)
        {
            // Null is stored as the text "NULL", so null and a literal "NULL" share one id.
            if (s == null)
                // But may be somewhere is saved data with no string references
                s = "NULL";
            uint id;

            // get string if already exist
            if (!m_store.TryGetValue(s, out id))
            {
                // Ids are given in first-seen order: the first new string gets 0 and the next 1.
                id = (uint)m_store.Count;
                m_store.Add(s, id);
                // The id is kept in m_store without a row, and later calls find it there, so that
                // string is never written to the database afterwards.
                if (_noComps || dbProps == null)
                    return id;

                var sd = new ralveto.db.StringsDictionary() { Id = id, Value = s };
                dbProps.Insert(sd);
            }
            return id;
        }

        /// <summary>
        /// Reverse lookup that scans m_store for the value; an unknown id returns "NULL". The
        /// assert limits use to synchronous mode.
        /// </summary>
        public string GetString(uint hash)
        {
            string s=null;
            Debug.Assert(ThreadSaver.asyncSave == false, "ThreadSaver.asyncSave");
            // get string by hash
            s = m_store.FirstOrDefault(it => it.Value == hash).Key;
            if (s != null) return s;
            return "NULL";
        }

        /// <summary>
        /// Put all components  and strings to the Saver query
        /// </summary>
        private void FlushCache()
        {
            // Create string dictionary subsystem
            if (stringsCache.Count > 0)
            {
                // The strings are copied and the shared cache cleared, and the batch goes after
                // the components already cached, so it is queued behind them.
                var comp = new StringDictComponent();
                comp.cache = new Dictionary<uint, string>(stringsCache);
                stringsCache.Clear();
                compsCache.Add(comp);
            }

            // Save components
            if (compsCache.Count > 0)
            {
                // The lock covers only the enqueue, which keeps the worker's batch take consistent
                // with this one.
                lock (propsQueueLock)
                {
                    foreach (var item in compsCache)
                    {
                        propsQueue.Enqueue(item);
                    }
                }
                compsCache.Clear();
            }
        }

        /// <summary>
        /// Сериализация посылается в PDB по конвейерной системе
        /// </summary>
        public void WritePositionComponentToDB(IVIMEXP_Object vimexp_obj)
        {
            // Hands the object to ThreadSaver.
            m_saver.WritePosCompToDB(vimexp_obj);
        }

        /// <summary>
        /// Parallel writing is not supported. Actual for the Piece only
        /// </summary>
        public bool WriteSceneObjectInMainThread(IVIMEXP_Object vimexp_obj)
        {
            // The result is read from ThreadSaver's m_result_operation after the write returns.
            m_saver.WriteSceneObject(vimexp_obj);
            return m_saver.m_result_operation.IsOk;
        }

        /// <summary>
        /// This interface should be used for all save objects.
        /// </summary>
        public bool WriteSceneObject(IVIMEXP_Object vimexp_obj)
        {
            return WriteSceneObjectInMainThread(vimexp_obj);
        }

        /// <summary>
        /// Order matters: flush what is left in the cache, stop the worker and wait for it, then
        /// close the ThreadSaver and commit vimexp.db. The worker drains the queue before it exits.
        /// </summary>
        public amazon.lib.ResultInfo Close(bool cancel = false)
        {
            // cancel is passed to ThreadSaver.Close as the thread start argument. A failed commit
            // is logged, and vimexp.db is still disposed. The result returned is ThreadSaver's.
            using (new ralveto.Utils.LogStopwatch("Saver.Close", null, true, true))
            {
                // Uses the same format string as the WriteOnce call in addPosData, so the
                // repeated-id messages are written out.
                Log.FlushRepeats("pos.data_authoring_tool_id : {0}");
                FlushCache();
                if (tDBSaver != null)
                {
                    dbSaverTerminate = true;
                    tDBSaver.Join();
                }
                Thread closeThread = new Thread(m_saver.Close);
                closeThread.Start(cancel);
                closeThread.Join();
                if (dbVimexp != null)
                {
                    try
                    {
                        dbVimexp.Commit();
                    }
                    catch (Exception ex)
                    {
                        Log.WriteError("dbVimexp.Commit", ex);
                    }
                    dbVimexp.Dispose();
                }
            }
            return m_saver.m_result_operation;
        }

        /// <summary>
        /// Путь к папке файлов
        /// </summary>
        public string Folder()
        {
            // Folder of the path ThreadSaver holds.
            return Path.GetDirectoryName(m_saver.m_path_vimexp);
        }

    }
}
