using System;
using UnityEngine;

namespace ui.common
{
    /// <summary>The colours of an element's three looks: normal, under the mouse, and passive (not interactable).</summary>
    [Serializable]
    public class ColorSet
    {
        public Color normalColor;
        public Color hoverColor;
        public Color passiveColor;

        public ColorSet(Color normalColor, Color hoverColor, Color passiveColor)
        {
            this.normalColor = normalColor;
            this.hoverColor = hoverColor;
            this.passiveColor = passiveColor;
        }
    }

    /// <summary>
    /// Gives an element its look for its state: the background and text colours of the normal, hovered
    /// and passive states, and the texture, font and title of its style data (the data of the state a
    /// subclass is in, e.g. a multistate button's). The state follows the interactive area (the element
    /// itself unless a complex control names another): under the mouse it is hovered, not interactable
    /// it is passive.
    /// </summary>
    [ExecuteInEditMode]
    public class StyleController : MonoBehaviour
    {
        [Serializable]
        public class StyleSet
        {
            public Color background = Color.white;
            public Color text = Color.black;
        }

        [Serializable]
        public class StyleData
        {
            public StyleSet normal = new StyleSet();
            public StyleSet hover = new StyleSet();
            public StyleSet passive = new StyleSet();
            public Texture2D texture;
            public bool forceUpdateTexture;
            public Font font;
            public int fontsize;
            public string title;
        }

        [SerializeField]
        protected StyleData _styleData = new StyleData();

        Area interactiveArea;
        bool initialized;
        bool hovered;

        public virtual StyleData styleData { get { return _styleData; } }

        public Element VisibleElement { get { return GetComponent<Element>(); } }

        /// <summary>The area whose mouse-over and interactable state decide the look.</summary>
        public Area InteractiveArea
        {
            get { return interactiveArea != null ? interactiveArea : GetComponent<Area>(); }
            set { interactiveArea = value; RefreshStyle(); }
        }

        protected virtual void Start()
        {
            EnsureInitialized();
            RefreshStyle();
        }

        void EnsureInitialized()
        {
            if (initialized)
                return;
            initialized = true;
            Initialize();
        }

        protected virtual void Initialize()
        {
            var area = InteractiveArea;
            if (area == null)
                return;
            area.mouseOverCallback += element => { hovered = true; RefreshStyle(); };
            area.mouseOutCallback += element => { hovered = false; RefreshStyle(); };
        }

        protected virtual void OnValidate()
        {
            if (_styleData == null)
                _styleData = new StyleData();
        }

        /// <summary>Back to the normal look (the pointer is no longer over it).</summary>
        public void Reset()
        {
            hovered = false;
            RefreshStyle();
        }

        public void RefreshStyle()
        {
            var area = InteractiveArea;
            if (area != null && !area.Interactable)
                SetPassiveStyle();
            else if (hovered)
                SetHoverStyle();
            else
                SetNormalStyle();
        }

        protected virtual void SetNormalStyle() { ApplyState(styleData.normal); }
        protected virtual void SetHoverStyle() { ApplyState(styleData.hover); }
        protected virtual void SetPassiveStyle() { ApplyState(styleData.passive); }

        void ApplyState(StyleSet set)
        {
            SetStyle(set);
            var data = styleData;
            if (data.texture != null || data.forceUpdateTexture)
                SetTexture(data.texture);
            if (data.font != null)
                SetFont(data.font, data.fontsize);
            if (!string.IsNullOrEmpty(data.title))
                SetTitle(data.title);
        }

        protected void SetStyle(StyleSet set)
        {
            var element = VisibleElement;
            if (element == null || set == null)
                return;
            SetColor(set.text, set.background);
        }

        /// <summary>The visible element took new colours (label, background).</summary>
        public event Action<Color, Color> ColorsChanged;

        /// <summary>The visible element took a new font (font, size).</summary>
        public event Action<Font, int> FontChanged;

        protected virtual void SetColor(Color labelColor, Color backgroundColor)
        {
            var element = VisibleElement;
            if (element == null)
                return;
            element.backgroundColor = backgroundColor;
            element.labelColor = labelColor;
            if (ColorsChanged != null)
                ColorsChanged(labelColor, backgroundColor);
        }

        protected void SetTexture(Texture2D texture)
        {
            var element = VisibleElement;
            if (element != null)
                element.style.normal.background = texture;
        }

        protected void SetFont(Font font, int size)
        {
            var element = VisibleElement;
            if (element == null)
                return;
            element.style.font = font;
            element.style.fontSize = size;
            if (FontChanged != null)
                FontChanged(font, size);
        }

        protected void SetTitle(string title)
        {
            var element = VisibleElement;
            if (element != null)
                element.Title = title;
        }

        /// <summary>Takes the colours of a colour scheme for the three looks.</summary>
        public virtual void UpdateColors(ColorSet background, ColorSet text)
        {
            _styleData.normal.background = background.normalColor;
            _styleData.hover.background = background.hoverColor;
            _styleData.passive.background = background.passiveColor;
            _styleData.normal.text = text.normalColor;
            _styleData.hover.text = text.hoverColor;
            _styleData.passive.text = text.passiveColor;
            RefreshStyle();
        }

        public void UpdateFont(Font font, int size)
        {
            _styleData.font = font;
            _styleData.fontsize = size;
            RefreshStyle();
        }
    }
}
