/*
 * Keeps a stack of inactive tiles per prefab and a map from each tile it created to that prefab.
 * TakeView pops a pooled tile or instantiates a new one under the content container; GiveBack
 * resets the tile, deactivates it and pushes it onto its prefab's stack.
 */
using System.Collections.Generic;
using iGUI;
using UnityEngine;

namespace ui.screens.gallery.mvc
{
    /// <summary>The scroll area of a gallery: it lends element models tiles made from their prefab (reused once given back).</summary>
    public class GalleryScrollView : MonoBehaviour
    {
        [SerializeField] private iGUIContainer content = null;

        private readonly Dictionary<GalleryElementView, Stack<GalleryElementView>> pools = new Dictionary<GalleryElementView, Stack<GalleryElementView>>();
        /// <summary>
        /// GiveBack ignores any tile that is missing here, so only tiles created by TakeView are
        /// ever pooled.
        /// </summary>
        private readonly Dictionary<GalleryElementView, GalleryElementView> prefabOf = new Dictionary<GalleryElementView, GalleryElementView>();

        public GalleryElementView TakeView(GalleryElementView prefab)
        {
            if (prefab == null)
                return null;
            Stack<GalleryElementView> pool;
            GalleryElementView view;
            if (pools.TryGetValue(prefab, out pool) && pool.Count > 0)
                view = pool.Pop();
            else
            {
                // Falls back to this object's transform when no content container is assigned.
                var parent = content != null ? content.transform : transform;
                view = Instantiate(prefab.gameObject, parent).GetComponent<GalleryElementView>();
                prefabOf[view] = prefab;
            }
            view.gameObject.SetActive(true);
            // Reset runs on both paths, so a pooled tile shows no title, selection or preview left
            // over from its last element.
            view.Reset();
            return view;
        }

        public void GiveBack(GalleryElementView view)
        {
            GalleryElementView prefab;
            if (view == null || !prefabOf.TryGetValue(view, out prefab))
                return;
            view.Reset();
            view.gameObject.SetActive(false);
            Stack<GalleryElementView> pool;
            if (!pools.TryGetValue(prefab, out pool))
                pools[prefab] = pool = new Stack<GalleryElementView>();
            pool.Push(view);
        }
    }
}
