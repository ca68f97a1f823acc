using UnityEngine;

namespace ui5
{
    /// <summary>A checkbox with several states (0 off, 1 on, ...): the view of the current state is shown, the others hidden.</summary>
    [RequireComponent(typeof(Area5))]
    public class MultistateCheckbox5 : MonoBehaviour
    {
        [SerializeField]
        private GameObject[] stateViews = new GameObject[0];

        private int state;

        public Area5 Area { get { return GetComponent<Area5>(); } }

        public int State
        {
            get { return state; }
            set
            {
                state = value;
                for (int i = 0; i < stateViews.Length; i++)
                    if (stateViews[i] != null)
                        stateViews[i].SetActive(i == state);
            }
        }

        void Awake()
        {
            State = state;
        }
    }
}
