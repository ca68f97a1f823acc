using System;
using UnityEngine;

namespace ui
{
    /// <summary>
    /// The viewer's GUI in a headset: a panel floating in front of the user. It is shown and hidden
    /// (controller menu button, selections, tooltips), can be hidden for the ruler and restored after,
    /// and is placed again in front of the head on request. OnVRGUIVisibilityChanged reports each change.
    /// </summary>
    public class VRGUI : MonoBehaviour
    {
        public static VRGUI Instance { get { return aux.Singleton<VRGUI>.Instance; } }

        /// <summary>The objects that make up the panel (shown with it).</summary>
        [SerializeField] protected GameObject guiHolder;
        /// <summary>Distance of the panel in front of the head, in metres.</summary>
        [SerializeField] protected float distance = 1.5f;
        /// <summary>Size of the panel, in metres.</summary>
        [SerializeField] protected float width = 1.6f;
        [SerializeField] protected float height = 0.9f;

        private bool visible;
        private bool hiddenByRuler;

        public event Action<bool> OnVRGUIVisibilityChanged;

        /// <summary>Whether the VR GUI exists and is shown (false outside VR).</summary>
        public static bool IsGUIVisible()
        {
            return aux.Singleton<VRGUI>.Exists && Instance.Visible;
        }

        public bool Visible
        {
            get { return visible; }
            set
            {
                if (visible == value)
                    return;
                visible = value;
                if (guiHolder != null)
                    guiHolder.SetActive(value);
                if (value)
                    RefreshGUIPosition();
                if (OnVRGUIVisibilityChanged != null)
                    OnVRGUIVisibilityChanged(value);
            }
        }

        public void ToggleGui()
        {
            hiddenByRuler = false;
            Visible = !Visible;
        }

        /// <summary>Shows the GUI when hidden; with refreshPosition it is also placed in front of the head again.</summary>
        public void ShowGuiIfItsHidden(bool refreshPosition)
        {
            hiddenByRuler = false;
            if (Visible)
            {
                if (refreshPosition)
                    RefreshGUIPosition();
                return;
            }
            Visible = true;
        }

        /// <summary>The ruler opened: the GUI steps aside (remembering it was shown).</summary>
        public void HideGUIFromRuler()
        {
            if (!Visible)
                return;
            hiddenByRuler = true;
            Visible = false;
        }

        /// <summary>The ruler closed: the GUI comes back if the ruler hid it.</summary>
        public void ShowGUIFromRuler()
        {
            if (!hiddenByRuler)
                return;
            hiddenByRuler = false;
            Visible = true;
        }

        /// <summary>Places the panel in front of the head after a delay (the headset pose settles first).</summary>
        public void RefreshGUIPositionIn(float seconds)
        {
            CancelInvoke("RefreshGUIPosition");
            Invoke("RefreshGUIPosition", seconds);
        }

        /// <summary>Places the panel distance metres in front of the head, facing it, level.</summary>
        public void RefreshGUIPosition()
        {
            Transform head = aux.UnityHelpers.CameraTransform;
            if (head == null)
                return;
            Vector3 forward = head.forward;
            forward.y = 0;
            if (forward.sqrMagnitude < 1e-6f)
                forward = Vector3.forward;
            forward.Normalize();
            transform.position = head.position + forward * distance;
            transform.rotation = Quaternion.LookRotation(forward, Vector3.up);
        }
    }
}
