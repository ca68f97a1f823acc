using iGUI;
using UnityEngine;

namespace ui6
{
    /// <summary>A list row view made of iGUI elements; it is placed by moving its root element.</summary>
    public abstract partial class BaseViewIGUI : MonoBehaviour, IViewPrefab
    {
        public void SetPosition(float x, float y)
        {
            var root = GetComponent<iGUIElement>();
            if (root != null)
                root.setPosition(new Vector2(x, y));
        }
    }
}
