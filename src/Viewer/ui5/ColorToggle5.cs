using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    /// <summary>A toggle drawn as a Graphic tinted with the off or on color (a frame, a background).</summary>
    public class ColorToggle5 : Toggle5
    {
        [SerializeField] protected Graphic graphic;
        [SerializeField] protected Color offColor = new Color(1f, 1f, 1f, 0f);
        [SerializeField] protected Color onColor = Color.white;

        protected override void Awake()
        {
            base.Awake();
            if (graphic == null)
                graphic = GetComponent<Graphic>();
            RefreshView();
        }

        protected override void RefreshView()
        {
            if (graphic == null)
                graphic = GetComponent<Graphic>();
            if (graphic != null)
                graphic.color = _state ? onColor : offColor;
        }
    }
}
