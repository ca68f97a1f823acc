using UnityEngine;

namespace markup.create
{
    /// <summary>
    /// The sheet under the markups in the markup editor: the sheet drawn (its document) and the
    /// view that draws it, and whether it shows (a picture issue has no sheet behind it).
    /// </summary>
    public class SheetLayer : MonoBehaviour
    {
        [SerializeField] iGUI.iGUIElement container;

        public ralveto.Project.Sheet sheet { get; private set; }
        public IVectorTexureView view { get; private set; }
        public bool IsShown { get { return sheet != null && container != null && container.enabled; } }

        public void Show(ralveto.Project.Sheet sheet, IVectorTexureView view)
        {
            this.sheet = sheet;
            this.view = view;
            if (container != null)
                container.setEnabled(sheet != null);
        }

        public void Hide()
        {
            sheet = null;
            view = null;
            if (container != null)
                container.setEnabled(false);
        }
    }
}
