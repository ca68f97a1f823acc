// Stand-in for the iGUI asset (namespace iGUI): the legacy immediate-mode GUI of the viewer. Elements are
// MonoBehaviours with a rect, a label, an enabled flag and their callbacks; containers keep their items
// (the child elements in the hierarchy). Nothing is drawn and no pointer arrives: a click is raised by
// the code (or a test) through the callbacks.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace iGUI
{
    public delegate void iGUIEventCallback(iGUIElement caller);

    [Serializable]
    public class iGUIContent : GUIContent
    {
        public iGUIContent() { }
        public iGUIContent(string text) : base(text) { }
    }

    public enum iGUIElementType { Element, Container }

    public class iGUIElement : MonoBehaviour
    {
        private bool enabledFlag = true;

        public string variableName;
        public string type;
        public int order;
        public int layer;
        public bool passive;
        public float opacity = 1f;
        public float scale = 1f;
        public float rotation;
        public RectOffset padding = new RectOffset();
        /// <summary>Position and size in the container (fractions up to 1, else pixels); refreshRect applies a change.</summary>
        public Rect positionAndSize = new Rect(0, 0, 1, 1);
        public bool ignoreLayout;
        public bool ignoreTouch;
        public GUIStyle style = new GUIStyle();
        public iGUIContent label = new iGUIContent();
        /// <summary>The child elements (a container's; none for a plain element).</summary>
        public iGUIElement[] items = new iGUIElement[0];
        public Color labelColor = Color.white;
        public Color backgroundColor = Color.white;
        public string tooltip = string.Empty;
        public Rect rect;
        public object userData;

        public iGUIEventCallback clickCallback;
        public iGUIEventCallback doubleClickCallback;
        public iGUIEventCallback enableCallback;
        public iGUIEventCallback disableCallback;
        public iGUIEventCallback focusCallback;
        public iGUIEventCallback unFocusCallback;
        public iGUIEventCallback valueChangeCallback;
        public iGUIEventCallback mouseOverCallback;
        public iGUIEventCallback mouseOutCallback;
        public iGUIEventCallback dragStartCallback;
        public iGUIEventCallback dragEndCallback;

        public iGUIContainer container { get { return transform.parent != null ? transform.parent.GetComponent<iGUIContainer>() : null; } }

        /// <summary>The GUI event being handled (an empty layout event outside event handling).</summary>
        protected Event e { get { return Event.current ?? (Event.current = new Event()); } }

        protected Vector2 m_center;
        protected Rect scaledRect;
        protected Vector2 scaledCenter;
        /// <summary>A static rect is not moved by the scroll offset of its containers.</summary>
        public bool isRectStatic;
        /// <summary>Space kept free around the element inside its container (left, right, top, bottom pixels).</summary>
        public RectOffset margin = new RectOffset();
        /// <summary>The rect as laid out, before position changes made after layout.</summary>
        public Rect baseRect;
        private Vector2 positionDiff;
        public bool ignoreMouseOver;

        public iGUIRoot root { get { return GetComponentInParent<iGUIRoot>(); } }

        /// <summary>The rect of the container this element is laid out in (the screen for a top element).</summary>
        public Rect containerRect
        {
            get
            {
                if (container != null) return container.rect;
                var r = root;
                return r != null && r != this ? r.containerRect : new Rect(0, 0, Screen.width, Screen.height);
            }
        }

        public virtual void onCreate() { }
        protected virtual void Start() { }

        /// <summary>
        /// The rect within the container: sizes of 1 or less are fractions of the container's size,
        /// positions of 0..1 place the element between the container's edges, larger values are pixels.
        /// </summary>
        public Rect generateRect(Rect container, Rect positionAndSize)
        {
            Rect s = positionAndSize;
            float w = s.width <= 1f ? s.width * container.width : s.width;
            float h = s.height <= 1f ? s.height * container.height : s.height;
            float x = s.x <= 1f && s.x >= 0f ? s.x * (container.width - w) : s.x;
            float y = s.y <= 1f && s.y >= 0f ? s.y * (container.height - h) : s.y;
            return new Rect(x, y, w, h);
        }

        public Vector2 getRectCenter(Rect r) { return r.center; }

        /// <summary>The offset of this element's rect from its absolute position (the containers' positions and scrolls).</summary>
        public Vector2 getXYDiff(bool ignoreScroll)
        {
            Vector2 diff = Vector2.zero;
            for (var c = container; c != null; c = c.container)
            {
                diff += c.rect.position;
                var scroll = c as iGUIScrollView;
                if (scroll != null && !ignoreScroll) diff -= scroll.scrollPosition;
            }
            return diff;
        }

        /// <summary>The layer the element is drawn in.</summary>
        public int Layer() { return layer; }
        public bool visible { get { return enabledFlag && gameObject.activeInHierarchy && (container == null || container.visible); } }
        public new bool enabled { get { return enabledFlag; } set { setEnabled(value); } }

        public virtual void setEnabled(bool value)
        {
            if (enabledFlag == value) return;
            enabledFlag = value;
            var cb = value ? enableCallback : disableCallback;
            if (cb != null) cb(this);
        }

        public void setPositionAndSize(Rect r) { positionAndSize = r; refreshRect(); }
        public void setPosition(Vector2 p) { positionAndSize.x = p.x; positionAndSize.y = p.y; refreshRect(); }
        public void setX(float x) { positionAndSize.x = x; refreshRect(); }
        public void setY(float y) { positionAndSize.y = y; refreshRect(); }
        public void setWidth(float w) { positionAndSize.width = w; refreshRect(); }
        public void setHeight(float h) { positionAndSize.height = h; refreshRect(); }
        public void setLayer(int l) { layer = l; }
        public void setMargin(RectOffset m) { margin = m ?? new RectOffset(); refreshRect(); }
        /// <summary>Moves the element by diff from its laid-out place (kept across layouts).</summary>
        public void updatePositionDiff(Vector2 diff, bool refresh)
        {
            positionDiff += diff;
            if (refresh) refreshRect();
            else rect.position += diff;
        }
        public void setOrder(int o) { order = o; }
        public void setOpacity(float o) { opacity = o; }
        public void setScale(float s) { scale = s; }
        public void setLabelColor(Color c) { labelColor = c; }
        public void setBackgroundColor(Color c) { backgroundColor = c; }
        public void setPassive(bool p) { passive = p; }
        public void setTooltip(string t) { tooltip = t; }
        public void setPadding(RectOffset p) { padding = p; }
        public virtual void setLabel(string text) { label.text = text; }

        private Rect ParentRect()
        {
            if (container != null) return container.rect;
            return new Rect(0, 0, Screen.width, Screen.height);
        }

        /// <summary>Sizes of 1 or less are fractions of the parent's size; larger ones are pixels.</summary>
        public virtual void refreshRect()
        {
            Rect p = margin.Remove(ParentRect());
            baseRect = generateRect(new Rect(0, 0, p.width, p.height), positionAndSize);
            baseRect.position += new Vector2(margin.left, margin.top);
            rect = baseRect;
            rect.position += positionDiff;
            m_center = getRectCenter(rect);
            float scale = root != null ? root.dpiScale : 1f;
            scaledRect = rect.scaleRect(Vector2.zero, scale);
            scaledCenter = m_center.scalePoint(Vector2.zero, scale);
        }

        public Rect getAbsoluteRect()
        {
            Rect r = rect;
            for (var c = container; c != null; c = c.container) { r.x += c.rect.x; r.y += c.rect.y; }
            return r;
        }
        public Rect getAbsoluteRectNonScaled() { return getAbsoluteRect(); }

        public virtual List<string> getEventNames() { return new List<string> { "Click", "Double click", "Enable", "Disable" }; }

        /// <summary>Raises the click as a pointer would.</summary>
        public void Click()
        {
            if (!visible || passive) return;
            clickCallback?.Invoke(this);
            foreach (var a in GetComponents<iGUIAction>()) a.act(this);
        }

        public void addAction(iGUIAction action) { }
        public virtual void draw() { }
    }

    public abstract class iGUIAction : MonoBehaviour
    {
        public string eventName;
        private iGUIElement callerValue;
        /// <summary>The element the action sits on (its game object's element, unless set).</summary>
        public iGUIElement caller { get { return callerValue != null ? callerValue : (callerValue = GetComponent<iGUIElement>()); } set { callerValue = value; } }
        public abstract void act(iGUIElement caller);

        /// <summary>Runs the action at the end of the frame (after the click that started it is handled).</summary>
        public void startActRoutine(iGUIElement caller)
        {
            if (isActiveAndEnabled) StartCoroutine(ActRoutine(caller));
            else act(caller);
        }

        private System.Collections.IEnumerator ActRoutine(iGUIElement caller)
        {
            yield return new WaitForEndOfFrame();
            act(caller);
        }
    }

    public class iGUIContainer : iGUIElement
    {
        public bool clipChildren;
        public bool ignoreDisabledElements;
        /// <summary>Space kept around each item of the container.</summary>
        public RectOffset itemsMargin = new RectOffset();

        protected virtual void Awake() { fetchItems(false); }

        public virtual void fetchItems(bool ignoreDisabled)
        {
            var list = new List<iGUIElement>();
            foreach (Transform t in transform)
            {
                var e = t.GetComponent<iGUIElement>();
                if (e != null && (!ignoreDisabled || e.enabled)) list.Add(e);
            }
            items = list.OrderBy(e => e.order).ToArray();
        }

        public T addElement<T>() where T : iGUIElement { return addElement<T>(typeof(T).Name); }
        public T addElement<T>(string name) where T : iGUIElement
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var e = go.AddComponent<T>();
            e.order = items.Length;
            fetchItems(false);
            e.refreshRect();
            return e;
        }
        public T addElement<T>(Rect positionAndSize) where T : iGUIElement
        {
            var e = addElement<T>();
            e.positionAndSize = positionAndSize;
            e.refreshRect();
            return e;
        }
        public void removeElement(iGUIElement element)
        {
            if (element == null) return;
            Destroy(element.gameObject);
            element.transform.SetParent(null);
            fetchItems(false);
        }
        public void removeAll() { foreach (var e in items.ToArray()) removeElement(e); }

        protected virtual void beforeInitItems() { }
        protected virtual void initItems() { foreach (var e in items) e.refreshRect(); }
        protected virtual void afterInit() { }
        protected virtual void afterInitItems() { }
        protected virtual void beforeDrawItems() { }
        protected virtual void afterDrawItems() { }

        protected void refreshRectSelf() { base.refreshRect(); }

        public override void refreshRect()
        {
            refreshRectSelf();
            fetchItems(ignoreDisabledElements);
            beforeInitItems();
            initItems();
            afterInit();
            afterInitItems();
        }

        public override void draw()
        {
            beforeDrawItems();
            foreach (var e in items) if (e.enabled) e.draw();
            afterDrawItems();
        }
    }

    public class iGUICustomContainer : iGUIContainer
    {
        public virtual bool Click(Vector2 mouse) { return false; }
        public virtual bool DoubleClick(Vector2 mouse) { return false; }
        protected virtual void customDraw() { }
    }

    public class iGUIPanel : iGUIContainer { }

    public class iGUIWindow : iGUIContainer
    {
        public bool draggable;
        public iGUIEventCallback closeCallback;

        /// <summary>Puts the window above its siblings (iGUI does it after the frame's drawing).</summary>
        public void bringToFrontLate()
        {
            var parent = container;
            if (parent == null)
                return;
            foreach (var e in parent.items)
                if (e != this && e.layer >= layer)
                    layer = e.layer + 1;
        }
    }

    public class iGUIScrollView : iGUIContainer
    {
        public Vector2 scrollPosition;
        public Rect areaRect;
        public float areaHeight;
        public float areaWidth;
        public bool showVerticalScrollbar = true;
        public bool showHorizontalScrollbar;
        public void setScrollPosition(Vector2 p) { scrollPosition = p; }
        public void setVerticalScrollPosition(float y) { scrollPosition.y = Mathf.Clamp(y, 0f, Math.Max(0f, areaHeight - rect.height)); }
        public void setHorizontalScrollPosition(float x) { scrollPosition.x = x; }
        public void setAreaHeight(float h) { areaHeight = h; }
        public void setAreaWidth(float w) { areaWidth = w; }
        public void scrollToBottom() { setVerticalScrollPosition(areaHeight); }
        /// <summary>Hides both scroll bars (content that fits needs none).</summary>
        public bool hideScrollBars;
        public void scrollTo(Vector2 p) { setScrollPosition(p); }
        /// <summary>Scrolls to y; the time of the animation is not kept (nothing is drawn).</summary>
        public void scrollToVertical(float y, float time) { setVerticalScrollPosition(y); }
    }

    public class iGUILabel : iGUIElement { }

    /// <summary>Scaling of rects and points about a pivot (for the GUI's density scale).</summary>
    public static class iGUIRectExtensions
    {
        public static Rect scaleRect(this Rect r, Vector2 pivot, float scale)
        {
            return new Rect(pivot.x + (r.x - pivot.x) * scale, pivot.y + (r.y - pivot.y) * scale, r.width * scale, r.height * scale);
        }

        public static Vector2 scalePoint(this Vector2 p, Vector2 pivot, float scale)
        {
            return pivot + (p - pivot) * scale;
        }
    }

    public class iGUIButton : iGUIElement
    {
        public Texture image;
        public void setImage(Texture t) { image = t; }
    }

    public class iGUIAreaButton : iGUIButton { }

    public class iGUIImage : iGUIElement
    {
        public Texture image;
        public bool scaleMode;
        public void setImage(Texture t) { image = t; }
    }

    public class iGUITextarea : iGUIElement
    {
        private string valueField = string.Empty;
        public iGUIEventCallback enterKeyCallback;
        public iGUIEventCallback keyPressedCallback;
        public int maxLength;
        public bool readOnly;
        public string value { get { return valueField; } set { setValue(value); } }
        public void setValue(string v)
        {
            v = v ?? string.Empty;
            if (maxLength > 0 && v.Length > maxLength) v = v.Substring(0, maxLength);
            if (valueField == v) return;
            valueField = v;
            valueChangeCallback?.Invoke(this);
        }
    }

    public class iGUITextfield : iGUITextarea { }
    public class iGUIPasswordField : iGUITextarea { }

    /// <summary>Slider with a value clamped to [min, max]; a change raises valueChangeCallback.</summary>
    public abstract class iGUISlider<T> : iGUIElement where T : IComparable<T>
    {
        protected T valueField;
        public T min;
        public T max;
        /// <summary>When set, the value stays within allowedMin..allowedMax (a part of the track).</summary>
        public bool restrictValue;
        public T allowedMin;
        public T allowedMax;
        public T value { get { return valueField; } set { setValue(value); } }
        public void setValue(T v)
        {
            if (restrictValue && v.CompareTo(allowedMin) < 0) v = allowedMin;
            if (restrictValue && v.CompareTo(allowedMax) > 0) v = allowedMax;
            if (v.CompareTo(min) < 0) v = min;
            if (v.CompareTo(max) > 0 && max.CompareTo(min) > 0) v = max;
            if (v.CompareTo(valueField) == 0) return;
            valueField = v;
            valueChangeCallback?.Invoke(this);
        }
    }

    public class iGUIFloatHorizontalSlider : iGUISlider<float> { public iGUIFloatHorizontalSlider() { max = 1f; } }
    public class iGUIFloatVerticalSlider : iGUISlider<float> { public iGUIFloatVerticalSlider() { max = 1f; } }
    public class iGUIIntHorizontalSlider : iGUISlider<int> { public iGUIIntHorizontalSlider() { max = 10; } }
    public class iGUIIntVerticalSlider : iGUISlider<int> { public iGUIIntVerticalSlider() { max = 10; } }

    public class iGUIListManager : MonoBehaviour
    {
        public iGUIContainer listContainer;
        /// <summary>The item last chosen in the list.</summary>
        public MonoBehaviour selectedItem;
        /// <summary>An item of the list was clicked: it becomes the selected one.</summary>
        public virtual void ProcessItem(MonoBehaviour item) { selectedItem = item; }
    }

    /// <summary>The root of the iGUI tree (one per scene).</summary>
    public class iGUIRoot : iGUIContainer
    {
        private static iGUIRoot instanceValue;
        public static iGUIRoot instance
        {
            get
            {
                if (instanceValue == null) instanceValue = FindObjectOfType<iGUIRoot>() ?? new GameObject("iGUIRoot").AddComponent<iGUIRoot>();
                return instanceValue;
            }
        }
        public float tooltipAppearTime = 1f;
        public GUISkin skin;
        /// <summary>Scale of the whole GUI for the screen's pixel density.</summary>
        public float dpiScale = 1f;
        public new Rect containerRect { get { return new Rect(0, 0, Screen.width / dpiScale, Screen.height / dpiScale); } }
    }

}

namespace iTween.Scripts
{
    /// <summary>The tween helper that ships with iGUI: its easing curves.</summary>
    public static class iTweeniGUI
    {
        public enum EaseType { linear, easeInQuad, easeOutQuad, easeInOutQuad, easeInCubic, easeOutCubic, easeInOutCubic, spring }

        /// <summary>Eased progress (0..1) for linear progress t (0..1).</summary>
        public static float Ease(EaseType type, float t)
        {
            t = UnityEngine.Mathf.Clamp01(t);
            switch (type)
            {
                case EaseType.easeInQuad: return t * t;
                case EaseType.easeOutQuad: return t * (2f - t);
                case EaseType.easeInOutQuad: return t < 0.5f ? 2f * t * t : -1f + (4f - 2f * t) * t;
                case EaseType.easeInCubic: return t * t * t;
                case EaseType.easeOutCubic: { float u = t - 1f; return u * u * u + 1f; }
                case EaseType.easeInOutCubic: return t < 0.5f ? 4f * t * t * t : (t - 1f) * (2f * t - 2f) * (2f * t - 2f) + 1f;
                case EaseType.spring: return UnityEngine.Mathf.Sin(t * UnityEngine.Mathf.PI * (0.2f + 2.5f * t * t * t)) * UnityEngine.Mathf.Pow(1f - t, 2.2f) + t;
                default: return t;
            }
        }
    }
}
