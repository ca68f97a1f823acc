using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Added to a ZText (its context menu "Add tooltip"): while the pointer is over a text that was cut
/// to fit (ZText.IsShorten), the tooltip shows its whole text; it hides on exit or when disabled.
/// </summary>
[RequireComponent(typeof(ZText))]
public class TooltipOnText : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [SerializeField] private Text tooltipText;
    [SerializeField] private Transform tooltipTransform;

    private ZText zText;

    private void Awake()
    {
        zText = GetComponent<ZText>();
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (zText == null || !zText.IsShorten || tooltipText == null || tooltipTransform == null)
            return;
        // ZText.text is the whole text; only what is drawn is cut.
        tooltipText.text = zText.text;
        tooltipTransform.position = transform.position;
        tooltipTransform.gameObject.SetActive(true);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        Hide();
    }

    private void OnDisable()
    {
        // No pointer-exit event comes after the element is disabled.
        Hide();
    }

    private void Hide()
    {
        if (tooltipTransform != null)
            tooltipTransform.gameObject.SetActive(false);
    }
}
