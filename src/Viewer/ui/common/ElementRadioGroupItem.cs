/*
 * A radio item that also exposes the normal background texture of its Element's style.
 */
using UnityEngine;

namespace ui.common
{
    public class ElementRadioGroupItem : RadioGroupItem
    {
        [SerializeField]
        private Element element;
        
        public Texture2D Texture
        {
            get { return element.Style.normal.background; }
        }
    }
}
