using System;
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    /// <summary>
    /// A uGUI button with several looks, one per state (e.g. 0 hidden, 1 visible, 2 mixed): the view of
    /// the current state is shown, the others hidden. A click raises OnWasClicked; the owner sets State.
    /// </summary>
    public class ButtonMultiState5 : MonoBehaviour
    {
        [SerializeField]
        Button button;

        [SerializeField]
        GameObject[] stateViews = new GameObject[0];

        int state;

        public event Action OnWasClicked;

        public int State
        {
            get { return state; }
            set
            {
                state = value;
                for (int i = 0; i < stateViews.Length; i++)
                {
                    if (stateViews[i] != null)
                    {
                        stateViews[i].SetActive(i == state);
                    }
                }
            }
        }

        public bool Interactable
        {
            get { return button == null || button.interactable; }
            set
            {
                if (button != null)
                {
                    button.interactable = value;
                }
            }
        }

        void Awake()
        {
            if (button == null)
            {
                button = GetComponent<Button>();
            }
            if (button != null)
            {
                button.onClick.AddListener(FireClick);
            }
            State = state;
        }

        void FireClick()
        {
            if (OnWasClicked != null)
            {
                OnWasClicked();
            }
        }
    }
}
