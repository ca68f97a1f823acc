using System.Collections.Generic;
using UnityEngine;

namespace ui.common
{
    /// <summary>
    /// Picks the one area a mouse press or release goes to when overlapping areas all queue it in the GUI
    /// pass: on the next update each queued event goes to the topmost of its areas (highest layer, then
    /// the deepest in the hierarchy, then the last queued, i.e. the last drawn), through ProcessEvent.
    /// </summary>
    public sealed class LayoutManager : MonoBehaviour
    {
        private sealed class Queued
        {
            public Area area;
            public EventWrapper e;
            public int sequence;
        }

        private readonly List<Queued> queue = new List<Queued>();
        private int sequence;

        public void QueueEvent(Area area, EventWrapper e)
        {
            if (area == null || e == null)
                return;
            queue.Add(new Queued { area = area, e = e, sequence = sequence++ });
        }

        private void Update()
        {
            Dispatch();
        }

        public void Dispatch()
        {
            if (queue.Count == 0)
                return;
            var pending = new List<Queued>(queue);
            queue.Clear();
            while (pending.Count > 0)
            {
                var first = pending[0];
                var same = pending.FindAll(q => q.e.Type == first.e.Type && q.e.Position == first.e.Position);
                pending.RemoveAll(same.Contains);
                Queued top = null;
                foreach (var q in same)
                    if (q.area != null && (top == null || IsAbove(q, top)))
                        top = q;
                if (top != null)
                    top.area.ProcessEvent(top.e);
            }
        }

        private static bool IsAbove(Queued a, Queued b)
        {
            if (a.area.layer != b.area.layer)
                return a.area.layer > b.area.layer;
            int da = Depth(a.area.transform), db = Depth(b.area.transform);
            if (da != db)
                return da > db;
            return a.sequence > b.sequence;
        }

        private static int Depth(Transform t)
        {
            int depth = 0;
            for (; t != null; t = t.parent)
                depth++;
            return depth;
        }
    }
}
