using application.logic;
using iTween.Scripts;

namespace ui.common
{
    /// <summary>
    /// Fades an iGUI element in and out: its original state is transparent (opacity 0, the element
    /// disabled once there), the other one opaque. Message boxes and windows show and hide through it.
    /// </summary>
    public class TransparencyAnimation : Animatable
    {
        protected const float opaque = 1f;
        protected const float transparent = 0f;

        protected override object From { get { return OriginalState ? opaque : transparent; } }
        protected override object Target { get { return OriginalState ? transparent : opaque; } }

        protected override bool HideInOriginalState { get { return true; } }

        public bool Transparent
        {
            get { return OriginalState; }
            set { OriginalState = value; }
        }

        protected override void Awake()
        {
            base.Awake();
            onUpdateName = "setOpacity";
            easeType = iTweeniGUI.EaseType.easeInOutQuad;
        }

        protected override void SetFrom()
        {
            if (Holder != null)
                Holder.setOpacity((float)From);
        }

        protected override void SetTarget()
        {
            if (Holder != null)
                Holder.setOpacity((float)Target);
        }

        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
        }
    }
}
