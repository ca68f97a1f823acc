/*
 * Shows or hides its own GameObject to follow the toggle state, inverted when reverseLogic is set.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    public class ToggleActive5 : Toggle5
    {
        [SerializeField]
        private bool reverseLogic;

        protected override void RefreshView()
        {
            if (reverseLogic != true)
                (gameObject as GameObject).SetActive(_state);
            else
                (gameObject as GameObject).SetActive(!_state);
        }
    }
}
