using System;
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    /// <summary>
    /// A uGUI button that holds an on/off state: a press raises clickCallback (the owner decides the new
    /// state with SetState); its interactability is the button's.
    /// </summary>
    public class ButtonToggle5 : Toggle5
    {
        [SerializeField]
        protected Button button;

        public event Action clickCallback;

        public RectTransform Rect { get { return transform as RectTransform; } }

        public Button.ButtonClickedEvent onClick { get { return Button.onClick; } }

        private Button Button
        {
            get
            {
                if (button == null)
                    button = GetComponent<Button>() ?? gameObject.AddComponent<Button>();
                return button;
            }
        }

        protected override void Awake()
        {
            base.Awake();
            Button.onClick.AddListener(FireOnClick);
        }

        public void FireOnClick()
        {
            if (clickCallback != null)
                clickCallback();
        }

        public override bool IsInteractable { get { return Button.interactable; } }

        public override void SetInteractable(bool interactable)
        {
            Button.interactable = interactable;
            RefreshView();
        }

        public bool IsVisible()
        {
            return gameObject.activeInHierarchy;
        }
    }
}
