using iGUI;
using UnityEngine;

namespace ui.screens
{
    /// <summary>The preference panels of the settings window (tabs and their pages), shown or hidden as one.</summary>
    public sealed class PreferencePanelController : MonoBehaviour
    {
        [SerializeField] private iGUIElement container = null;

        private iGUIElement Container
        {
            get { return container != null ? container : GetComponent<iGUIElement>(); }
        }

        public bool IsVisble
        {
            get { return Container != null ? Container.enabled : gameObject.activeSelf; }
            set
            {
                if (Container != null)
                    Container.setEnabled(value);
                else
                    gameObject.SetActive(value);
            }
        }
    }
}
