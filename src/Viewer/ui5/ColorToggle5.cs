using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    /// <summary>
    /// Shows the colour that matches the state on its graphic (the one on the same object when none
    /// is set). ExecuteInEditMode makes the colour update in the editor as well.
    /// </summary>
    [ExecuteInEditMode]
    public class ColorToggle5 : Toggle5
    {
        [SerializeField]
        private Graphic elem;
        [SerializeField]
        private Color off = Color.clear;
        [SerializeField]
        private Color on = Color.white;

        protected override void Awake()
        {
            base.Awake();
            if (elem == null)
                elem = GetComponent<Graphic>();
        }

        protected override void RefreshView()
        {
            if (elem == null)
                elem = GetComponent<Graphic>();
            if (elem == null)
                return;
            elem.color = _state ? on : off;
        }
    }
}
