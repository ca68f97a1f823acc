using UnityEngine;

namespace ui.common
{
    /// <summary>A component that marks its element as highlighted (HighLight) and takes the mark off (Restore).</summary>
    public abstract class IHighlighter : MonoBehaviour
    {
        public virtual bool Hightlighted { get; protected set; }

        public abstract void HighLight();
        public abstract void Restore();
    }
}
