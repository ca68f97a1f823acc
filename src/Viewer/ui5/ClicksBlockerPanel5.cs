/*
 * Turns the panel's Image into a click blocker while the shared observer reports any message
 * visible. Awake subscribes and then applies the current value at once, so the panel starts in the
 * matching state.
 */
using UnityEngine;
using aux;
using UI2;
using UnityEngine.UI;

namespace ui5
{
    public class ClicksBlockerPanel5 : MonoBehaviour 
    {
        [SerializeField] Image img;

        bool BlockRaycasts
        {
            get { return this.img.raycastTarget; }
            set { this.img.raycastTarget = value; }
        }

        void Awake() 
        {
            IGUIMsg_VisibilityObserver bcMsgVisibilityService = LSingleton<IGUIMsg_VisibilityObserver>.Instance;
            bcMsgVisibilityService.OnChanged += this.IGUIMsg_VisibilityObserver_OnChangedS;
            IGUIMsg_VisibilityObserver_OnChangedS(bcMsgVisibilityService.Value);
        }

        void IGUIMsg_VisibilityObserver_OnChangedS(bool anyMsgVisible)
        {
            this.BlockRaycasts = anyMsgVisible;
        }
    }
}
