/*
 * Abstract factory that ListController.Spawn calls to create a NodeView for a given view id.
 */
using UnityEngine;

namespace ui5
{
    public abstract class NodeViewBuilder : MonoBehaviour
    {
        protected abstract void Start();
        public abstract NodeView Build(int viewId);
    }
}
