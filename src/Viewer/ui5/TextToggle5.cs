/*
 * Toggle that shows one of two configured strings in a Text, depending on its state.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    [ExecuteInEditMode]
    public class TextToggle5 : Toggle5
    {
        [SerializeField]
        private Text elem;
        [SerializeField]
        private string off;
        [SerializeField]
        private string on;

        protected override void Awake()
        {
            base.Awake();

            if (elem == null)
            {
                elem = this.GetComponent<Text>();
            }
        }

        protected override void RefreshView()
        {
            // OnValidate in the editor can call RefreshView before Awake has run, so the Text is
            // looked up again here.
            if (elem == null)
            {
                elem = this.GetComponent<Text>();
            }

            if (elem == null)
                return;

            elem.text = _state == true ? on : off;
        }
    }
}
