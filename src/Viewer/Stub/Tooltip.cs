/*
 * Shows a tooltip object while the pointer is over this UI element. On enter it fills in the text,
 * optionally through the localization singleton, moves the tooltip to the configured anchor and
 * activates it. Leaving the element or disabling this component hides the tooltip again.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using aux;
using Daltalia.Localization;

namespace Stub
{
    public sealed class Tooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField]
        private string _tooltipText = string.Empty;
        [SerializeField]
        private Text _textComponent;
        [SerializeField]
        private Transform _tooltipTransform;
        [SerializeField]
        private bool _locolizeText;
        [SerializeField]
        private Transform _tooltipPosition;

        public void OnPointerEnter(PointerEventData eventData)
        {
            // The text is resolved on every enter rather than once.
            _textComponent.text = _locolizeText ? Singleton<LocalizationImpl>.Instance.Localize(_tooltipText) : _tooltipText;
            // The position is copied from the anchor on every enter, so the tooltip follows an
            // anchor that has moved.
            _tooltipTransform.position = _tooltipPosition.position;
            _tooltipTransform.gameObject.SetActive(true);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _tooltipTransform.gameObject.SetActive(false);
        }

        /// <summary>
        /// Also hides it on disable, so the tooltip is not left active when the element goes away
        /// while hovered.
        /// </summary>
        private void OnDisable()
        {
            _tooltipTransform.gameObject.SetActive(false);
        }
    }
}
