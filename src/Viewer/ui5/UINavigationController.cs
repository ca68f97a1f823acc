/*
 * Consume is fed each frame's input data. The first listed key that went down fires
 * OnKeyWasPressed and is consumed; while that key stays held, deltaTime adds up in heldTime and
 * the key fires again after repeatDelay. IsActive joins the component's enabled state with the
 * owner's callback, and Fill writes it to the input log.
 */
using System;
using input2;
using UnityEngine;

namespace ui5
{
    /// <summary>
    /// Keyboard navigation of a list or tree: while IsActiveExternal says its owner has the focus, a press
    /// of one of the navigation keys raises OnKeyWasPressed (the owner reads which key from Input) and is
    /// consumed; a held key raises it again after repeatDelay, then every repeatInterval.
    /// </summary>
    public class UINavigationController : MonoBehaviour, IToggleConsumer
    {
        /// <summary>
        /// Order matters: when several keys go down in the same frame, only the earliest in this
        /// array is handled.
        /// </summary>
        [SerializeField]
        private KeyCode[] keys =
        {
            KeyCode.UpArrow, KeyCode.DownArrow, KeyCode.LeftArrow, KeyCode.RightArrow,
            KeyCode.Space, KeyCode.Return, KeyCode.KeypadEnter
        };

        [SerializeField] private float repeatDelay = 0.4f;
        [SerializeField] private float repeatInterval = 0.05f;

        private string logName;
        private KeyCode heldKey = KeyCode.None;
        private float heldTime;
        private float nextRepeat;

        public Func<bool> IsActiveExternal { get; set; }

        public event Action OnKeyWasPressed;

        public void SetLogName(string name)
        {
            logName = name;
        }

        public bool IsActive
        {
            // False whenever no owner callback has been set.
            get { return isActiveAndEnabled && IsActiveExternal != null && IsActiveExternal(); }
        }

        public void Consume(IReusableData inputData)
        {
            KeyCode pressed = KeyCode.None;
            foreach (var key in keys)
                if (inputData.IsKeyDown(key))
                {
                    pressed = key;
                    break;
                }

            if (pressed != KeyCode.None)
            {
                heldKey = pressed;
                heldTime = 0f;
                // Repeats count from the press; with the defaults the first repeat comes at 0.4 s
                // held, then about every 0.05 s.
                nextRepeat = repeatDelay;
                inputData.ConsumeKeyDown(pressed);
                Fire();
                return;
            }

            if (heldKey == KeyCode.None)
                return;
            if (!inputData.IsKeyPressed(heldKey))
            {
                heldKey = KeyCode.None;
                return;
            }
            heldTime += inputData.deltaTime;
            if (heldTime >= nextRepeat)
            {
                // The next repeat is counted from heldTime, so a long frame fires once rather than
                // several catch-up repeats.
                nextRepeat = heldTime + repeatInterval;
                inputData.ConsumeKey(heldKey);
                Fire();
            }
        }

        private void Fire()
        {
            if (OnKeyWasPressed != null)
                OnKeyWasPressed();
        }

        public void Fill(Input2Log log)
        {
            log.Add(string.Format("UINavigationController {0}: active {1}", string.IsNullOrEmpty(logName) ? name : logName, IsActive));
        }
    }
}
