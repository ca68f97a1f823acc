using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace uCP
{
    /// <summary>
    /// Picks a colour by pointing in a rect: the horizontal position sets the xAxis channel of the
    /// colour, the vertical one the yAxis channel (a slider uses one axis). Setting Color moves the
    /// handle to it without raising OnColorWasChanged; pointing raises it.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class GetColorInRect : MonoBehaviour, IPointerDownHandler, IDragHandler
    {
        [SerializeField] ColorAxis xAxis = ColorAxis.Value;
        [SerializeField] ColorAxis yAxis = ColorAxis.None;
        [SerializeField] RectTransform handle;

        Color color = Color.white;

        public event Action OnColorWasChanged;

        public Color Color
        {
            get { return color; }
            set
            {
                color = value;
                RefreshHandle();
            }
        }

        /// <summary>Where the colour stands in the rect, 0..1 on each axis.</summary>
        public Vector2 NormalizedPosition
        {
            get { return new Vector2(HSV.Get(color, xAxis), HSV.Get(color, yAxis)); }
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            Pick(eventData);
        }

        public void OnDrag(PointerEventData eventData)
        {
            Pick(eventData);
        }

        /// <summary>Sets the colour from a point of the rect given 0..1 on each axis.</summary>
        public void PickNormalized(Vector2 position)
        {
            color = HSV.Set(color, xAxis, position.x);
            color = HSV.Set(color, yAxis, position.y);
            RefreshHandle();
            if (OnColorWasChanged != null)
                OnColorWasChanged();
        }

        void Pick(PointerEventData eventData)
        {
            var rectTransform = (RectTransform)transform;
            Vector2 local;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, eventData.position, eventData.pressEventCamera, out local))
                return;
            var rect = rectTransform.rect;
            PickNormalized(new Vector2(
                rect.width > 0 ? (local.x - rect.xMin) / rect.width : 0f,
                rect.height > 0 ? (local.y - rect.yMin) / rect.height : 0f));
        }

        void RefreshHandle()
        {
            if (handle == null)
                return;
            var pos = NormalizedPosition;
            handle.anchorMin = handle.anchorMax = new Vector2(xAxis == ColorAxis.None ? 0.5f : pos.x, yAxis == ColorAxis.None ? 0.5f : pos.y);
        }
    }
}
