/*
 * Lets Return or keypad Enter in the focused, visible InputField act as a click on a linked Button
 * by invoking its onClick. Start disables the component when no button is assigned, which stops
 * LateUpdate from running without one.
 */
namespace ui5
{
    using UnityEngine;
    using UnityEngine.EventSystems;
    using UnityEngine.UI;

    [RequireComponent(typeof(InputField))]
    public sealed class ReturnKeyHandler : MonoBehaviour
    {
        [SerializeField]
        private Button target;

        public InputField Holder { get; private set; }

        private void Start()
        {
            this.Holder = this.GetComponent<InputField>();
            this.enabled = this.target != null;
        }

        private void LateUpdate()
        {
            // Reacts only while this field's object is the EventSystem's current selection.
            if (EventSystem.current == null || EventSystem.current.currentSelectedGameObject != this.Holder.gameObject)
            {
                return;
            }

            if (!UIHelper.IsVisible(this.Holder))
            {
                return;
            }

            if (!Input.GetKeyDown(KeyCode.Return) && !Input.GetKeyDown(KeyCode.KeypadEnter))
            {
            // Жду нажатия кнопки
                return;
            }
            // Вывод нажатия кнопки
            this.target.onClick.Invoke();
        }
    }
}
