using iGUI;
using ui.common;
using UnityEngine;

namespace ui.screens.gallery.mvc
{
    /// <summary>The tile of a gallery element: its title and a selection frame, placed by the gallery's scroll view.</summary>
    public class GalleryElementView : MonoBehaviour
    {
        [SerializeField] protected Element titleElement;
        [SerializeField] protected iGUIElement selectionFrame;

        private iGUIElement root;

        public iGUIElement Root
        {
            get
            {
                if (root == null)
                    root = GetComponent<iGUIElement>();
                return root;
            }
        }

        public string Title
        {
            set
            {
                if (titleElement != null)
                    titleElement.Title = value ?? string.Empty;
            }
        }

        public bool Selected
        {
            set
            {
                if (selectionFrame != null)
                    selectionFrame.setEnabled(value);
            }
        }

        public void SetPosition(float x, float y)
        {
            if (Root != null)
                Root.setPosition(new Vector2(x, y));
        }

        /// <summary>Empties the tile before it shows another element.</summary>
        public virtual void Reset()
        {
            Title = string.Empty;
            Selected = false;
        }
    }
}
