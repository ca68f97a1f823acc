/*
 * Holds a min-heap priority queue of scene objects, enums for display and screenshot modes,
 * argument structs for native plugin calls, and a job that resolves selections to related collider
 * objects on the thread pool. Heap items are ordered by ascending float priority, with ties broken
 * by the object's hash_index. The job handles up to four selections per work item, stopping early
 * once its time budget runs out. After each native lookup it re-checks that the builder and the
 * request are still current. It then posts the batch to the main thread, where answer receives
 * each result with an increasing index and step follows.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using System.Runtime.InteropServices;
using vim;

public sealed partial class SceneBuilder2 : SceneBuilder
{
    #region Priority Queue
    public partial class PriorityQueueGC
    {
        // https://en.wikipedia.org/wiki/Priority_queue

        public struct Item
        {
            public SceneBuilder2.ObjectBaseMem obj;
            public float priority;
        }

        /// <summary>
        /// Returns a negative value when x belongs nearer the root, so lower priority comes first
        /// and the heap is a min-heap; for example, priorities 1.5 and 2.0 give res = -0.5, so the
        /// result is -1.
        /// </summary>
        private int compare(Item x, Item y)
        {
            double res = x.priority - y.priority;
            if (res == 0)
                return x.obj.hash_index - y.obj.hash_index;
            return (res < 0) ? -1 : 1;
        }
        /// <summary>
        /// Add a new element to the priority queue. O(log N)
        /// </summary>
        public void Enqueue(Item item)
        {
            insert(item);
        }

        /// <summary>
        /// Removes the head of the priority queue and returns it. O(log N)
        /// </summary>
        public Item Dequeue()
        {
            if (!IsEmpty)
            {
                // Index 0 holds the item that compares smallest.
                Item result = _baseHeap[0];
                // Moves the last item into the root and sifts it down, which restores the heap
                // order.
                deleteRoot();
                return result;
            }
            // Dequeue and Peek throw instead of returning a default Item when the queue is empty.
            throw new System.InvalidOperationException("Priority queue is empty");
        }

        /// <summary>
        /// Returns the head of the priority queue without removing it. O(1)
        /// </summary>
        public Item Peek()
        {
            if (!IsEmpty)
                return _baseHeap[0];
            throw new System.InvalidOperationException("Priority queue is empty");
        }

        /// <summary>
        /// Returns true if the priority queue is empty, false otherwise. O(1)
        /// </summary>
        public bool IsEmpty
        {
            get { return _baseHeap.Count == 0; }
        }

        /// <summary>
        /// Clears the tree.
        /// </summary>
        public void Clear()
        {
            _baseHeap.Clear();
        }

        /// <summary>
        /// Return Count of tree. O(1)
        /// </summary>
        public int Count
        {
            get { return _baseHeap.Count; }
        }

        private void exchangeElements(int pos1, int pos2)
        {
            Item val = _baseHeap[pos1];
            _baseHeap[pos1] = _baseHeap[pos2];
            _baseHeap[pos2] = val;
        }

        private void insert(Item item)
        {
            _baseHeap.Add(item);
            // The new item goes at the end and is sifted up, so the heap order holds again after
            // each insert.
            heapifyFromEndToBeginning(_baseHeap.Count - 1);
        }


        /// <summary>
        /// Sift-up: swaps the item with its parent while the parent compares greater, then returns
        /// the final index, or -1 if pos is out of range. Example: priorities [1,3,2] plus a new 0
        /// at index 3 swap with index 1 (3), then with index 0 (1), ending at 0.
        /// </summary>
        private int heapifyFromEndToBeginning(int pos)
        {
            if (pos >= _baseHeap.Count)
                return -1;

            // heap[(i-1)/2] - parent
            // heap[(2*i)+1] - child 1
            // heap[(2*i)+2] - child 2

            // If the parent is bigger than the child
            while (pos > 0)
            {
                // Integer division maps both children 2p+1 and 2p+2 back to p.
                int parentPos = (pos - 1) / 2;
                if (compare(_baseHeap[parentPos], _baseHeap[pos]) > 0)
                {
                    exchangeElements(parentPos, pos);
                    pos = parentPos;
                }
                else break;
            }
            return pos;
        }

        private void deleteRoot()
        {
            // With one item left, there is nothing to move, so the list is simply cleared.
            if (_baseHeap.Count > 1)
            {
                // The last item overwrites the root before the tail slot is removed, which keeps
                // the array dense without shifting elements.
                _baseHeap[0] = _baseHeap[_baseHeap.Count - 1];
                _baseHeap.RemoveAt(_baseHeap.Count - 1);
                heapifyFromBeginningToEnd(0);
            }
            else _baseHeap.Clear();
        }

        /// <summary>
        /// Sift-down: picks the smallest among the node and its existing children, swaps it upward
        /// and recurses. Depth is bounded by the heap height, about log2(Count).
        /// </summary>
        private void heapifyFromBeginningToEnd(int pos)
        {
            if (pos >= _baseHeap.Count)
                return;

            // heap[(i-1)/2] - parent
            // heap[(2*i)+1] - child 1
            // heap[(2*i)+2] - child 2

            // Assume the the following node is the smallest
            int smallest = pos;
            int left = 2 * pos + 1;
            int right = 2 * pos + 2;
            // Children at indices past Count do not exist and are skipped.
            if (left < _baseHeap.Count && compare(_baseHeap[smallest], _baseHeap[left]) > 0)
                smallest = left;
            if (right < _baseHeap.Count && compare(_baseHeap[smallest], _baseHeap[right]) > 0)
                smallest = right;

            // If pos is not the smallest
            if (smallest != pos)
            {
                exchangeElements(smallest, pos);
                heapifyFromBeginningToEnd(smallest);
            }
        }
    }
    #endregion

    enum ShowMode
    {
        Normal = 0x0,
        ExcludeSelected = 0x1,
        OnlySelected = 0x2
    }

    enum ScreenShotState
    {
        None,
        Interval,
        Request,
        ExistInterval,
        Exist,
    }

#region Plugin Interface Declarations
    /// <summary>
    /// Sequential layout with 4-byte packing keeps the fields in declared order for interop.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct CycleBuf_AllocLodArgs
    {
        public int verticesCount;
        public int exist;
        public int[] surfaces;
    }
    private struct Collider_New_Args
    {
        public int[] NIndexes;
    }
    private struct LoadLodArgs
    {
        public byte[] buf;
        public Vector3[] vertices;
        public Color32[] colors;
        public Vector2[] uvs1, uvs2;
        public Vector3[] normals;
        public Vector4[] tangents;
        public Color32[] lights;
        public int[][] surfaces;
    }
    private struct Collider_GetMesh_Args
    {
        public Vector3[] vertices;
        public int[] surface;
    }
    private struct Collider_IntersectNearest_Args
    {
        public float[] floats;
    }
    private struct MOC_Matrix4x4_Args
    {
        public float[] floats;
    }
    private struct LoadBvhNodesArgs
    {
        public QuantizedBvh.Node[] nodes;
    }

    #endregion

    /// <summary>
    /// Carries state across successive work items for one relatives request; each Process call
    /// continues from indx.
    /// </summary>
    private sealed class CollidersRelativesJob
    {
        /// <summary>
        /// Index of the next selection to report; it advances only on the main thread inside the
        /// posted callback.
        /// </summary>
        public int indx;
        public List<vim.Marker.Selection> selection_list;
        /// <summary>
        /// Compared with SceneBuilder2.THIS; a mismatch means the builder was replaced, and the job
        /// stops.
        /// </summary>
        public SceneBuilder2 _this;
        public SceneBuilder2 owner;
        /// <summary>
        /// Identifies this request; if owner.instanceGetObjectCollidersRelativesAsync no longer
        /// equals it, the request was superseded and the results are dropped.
        /// </summary>
        public object requestInstance;
        /// <summary>
        /// Receives a selection index and its result list; returning false stops delivery of the
        /// rest of the batch and skips step.
        /// </summary>
        public Func<int, List<SceneBuilder.Obj>, bool> answer;
        public Action step;
        /// <summary>
        /// Cached so that repeated Schedule calls reuse one delegate.
        /// </summary>
        public WaitCallback workCallback;

        internal void Schedule()
        {
            // Nothing is queued once every selection has been reported.
            if (this.indx < this.selection_list.Count)
            {
                ThreadPool.QueueUserWorkItem((workCallback ?? (workCallback = Process)));
            }
        }

        internal void Process(object _state)
        {
            try
            {
                int tickCount = Environment.TickCount;

                List<List<SceneBuilder.Obj>> ress = new List<List<Obj>>();
                // At most four selections per work item, so each result reaches the main thread in
                // bounded chunks.
                for (int counter = 0; counter < 4; ++counter)
                {
                    // Stops at the end of the list or when DeltaTicks from the start exceeds 30
                    // Environment.TickCount units.
                    if (this.indx + counter >= this.selection_list.Count || DeltaTicks(Environment.TickCount, tickCount) > 30)
                        break;
                    {
                        // Returning here posts nothing, so neither answer nor step runs for this
                        // batch.
                        if (_this != SceneBuilder2.THIS || this.owner.instanceGetObjectCollidersRelativesAsync != requestInstance || this.owner.sceneProps == null)
                            return;

                        vim.Marker.Selection selection = this.selection_list[this.indx + counter];

                        List<Obj> objs;
                        ObjectPropertyDef objectPropertyDef;
                        List<long> native_instances;
                        // A nonzero unique id is matched to one collider; otherwise relatives are
                        // looked up by the authoring tool id.
                        if (selection.UniqueEvvirelId != 0)
                        {
                            SceneBuilder2.ObjectColliderMem obj = owner.objectsColliderList.Find(_obj => _obj.unique_evvirel_id == selection.UniqueEvvirelId);
                            if (obj != null)
                            {

                                objs = new List<Obj>() { obj };
                                // Without a property definition, the result is the selected
                                // collider alone.
                                if (obj.TryGet(out objectPropertyDef))
                                {
                                    native_instances = this.owner.sceneProps.GetRelatives(objectPropertyDef);
                                    // Re-checked because GetRelatives runs on this worker while
                                    // the scene may change.
                                    if (_this != SceneBuilder2.THIS || this.owner.instanceGetObjectCollidersRelativesAsync != requestInstance || this.owner.sceneProps == null)
                                        return;
                                    if (native_instances != null)
                                    {
                                        objs.Clear();
                                        foreach (long id in native_instances)
                                        {
                                            // Relatives are limited to the selected collider's
                                            // scene_index; FindAll returns an empty list when
                                            // nothing matches.
                                            List<SceneBuilder2.ObjectColliderMem> l = owner.objectsColliderList.FindAll(_obj => _obj.evvirel_id == id && _obj.scene_index == obj.scene_index);
                                            if (l != null)
                                            {
                                                foreach (SceneBuilder2.ObjectColliderMem o in l)
                                                    objs.Add(o);
                                            }
                                        }

                                        // If any collected collider has a different unique id, the
                                        // list is filtered through CheckInstancing.
                                        if (obj.unique_evvirel_id != 0)
                                        {
                                            bool exist_another = false;
                                            foreach (Obj _obj in objs)
                                            {
                                                if ((_obj as SceneBuilder2.ObjectColliderMem).unique_evvirel_id != obj.unique_evvirel_id)
                                                {
                                                    exist_another = true;
                                                    break;
                                                }
                                            }
                                            if (exist_another)
                                            {
                                                // Rebuilds the list with unique ids in the same
                                                // order as objs, so index i refers to the same
                                                // object in both.
                                                native_instances.Clear();
                                                foreach (Obj o in objs)
                                                    native_instances.Add((o as SceneBuilder2.ObjectColliderMem).unique_evvirel_id);
                                                // On true, entries that the call leaves nonzero are
                                                // kept; for example, objs [A,B,C] with ids [5,0,7]
                                                // becomes [A,C]. On false, the result is empty.
                                                if (this.owner.sceneProps.CheckInstancing(objectPropertyDef, native_instances))
                                                {
                                                    List<Obj> objs2 = new List<Obj>();
                                                    for (int i = 0; i < objs.Count; ++i)
                                                        if (native_instances[i] != 0)
                                                            objs2.Add(objs[i]);
                                                    objs = objs2;
                                                }
                                                else
                                                    objs.Clear();
                                            }
                                        }
                                    }
                                }

                                ress.Add(objs);
                                continue;

                            }
                            // An unknown unique id still adds an empty list, which keeps result
                            // positions aligned with selection indices.
                            ress.Add(new List<Obj>());
                        }
                        else
                        {
                            native_instances = this.owner.sceneProps.GetRelatives(selection.AuthoringToolId);
                            if (_this != SceneBuilder2.THIS || this.owner.instanceGetObjectCollidersRelativesAsync != requestInstance || this.owner.sceneProps == null)
                                return;
                            objs = new List<Obj>();
                            if (native_instances != null)
                            {
                                foreach (long id in native_instances)
                                {
                                    // Unlike the unique-id path, this lookup is not filtered by
                                    // scene_index.
                                    List<SceneBuilder2.ObjectColliderMem> l = owner.objectsColliderList.FindAll(_obj => _obj.evvirel_id == id);
                                    if (l != null)
                                    {
                                        foreach (SceneBuilder2.ObjectColliderMem o in l)
                                            objs.Add(o);
                                    }
                                }
                            }

                            ress.Add(objs);
                            continue;
                        }
                    }
                    continue;
                }

                // Results are applied on the main thread; the validity check repeats there because
                // the scene can change before the action runs.
                vim.MainThreadActions.Add(() =>
                {
                    if (_this != SceneBuilder2.THIS || this.owner.instanceGetObjectCollidersRelativesAsync != requestInstance || this.owner.sceneProps == null)
                        return;

                    foreach (List<SceneBuilder.Obj> res in ress)
                    {
                        // The post-increment pairs each result with its selection index and
                        // advances indx for the next Process call.
                        if (!this.answer(this.indx++, res))
                            return;
                    }
                    this.step();
                });
            }
            catch (Exception ex)
            {
                // On an exception, the batch is logged and nothing is posted, so step is not
                // called.
                amazon.lib.Log.Write(ex.ToString());
            }
        }
    }
}
