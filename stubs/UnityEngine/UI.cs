// Stand-in for Unity's uGUI (UnityEngine.UI, UnityEngine.EventSystems, UnityEngine.Events, and Canvas,
// CanvasGroup, RectTransformUtility of UnityEngine), including the viewer's forked Text (RTL and
// text-processing hooks) and InputField (static spell-check hooks). Widgets keep their state and raise
// their events (a click, a toggle, a value change) when code or a test drives them; nothing is drawn,
// text is measured with each glyph taken as 0.6 em, and no pointer device sends events.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

    public abstract class UnityEventBase
    {
        public abstract void RemoveAllListeners();
        /// <summary>
        /// Always 0 here; in Unity this counts the persistent listeners set up in the Inspector,
        /// which this UnityEvent never holds.
        /// </summary>
        public int GetPersistentEventCount() { return 0; }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) { listeners.Add(call); }
        public void RemoveListener(UnityAction call) { listeners.Remove(call); }
        public override void RemoveAllListeners() { listeners.Clear(); }
        public void Invoke() { foreach (var l in listeners.ToArray()) l(); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) { listeners.Add(call); }
        public void RemoveListener(UnityAction<T0> call) { listeners.Remove(call); }
        public override void RemoveAllListeners() { listeners.Clear(); }
        public void Invoke(T0 arg0) { foreach (var l in listeners.ToArray()) l(arg0); }
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        private readonly List<UnityAction<T0, T1>> listeners = new List<UnityAction<T0, T1>>();
        public void AddListener(UnityAction<T0, T1> call) { listeners.Add(call); }
        public void RemoveListener(UnityAction<T0, T1> call) { listeners.Remove(call); }
        public override void RemoveAllListeners() { listeners.Clear(); }
        public void Invoke(T0 arg0, T1 arg1) { foreach (var l in listeners.ToArray()) l(arg0, arg1); }
    }
}

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum AdditionalCanvasShaderChannels { None = 0, TexCoord1 = 1, TexCoord2 = 2, TexCoord3 = 4, Normal = 8, Tangent = 16 }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public float referencePixelsPerUnit { get; set; } = 100f;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; }
        public bool overrideSorting { get; set; }
        public bool pixelPerfect { get; set; }
        public float planeDistance { get; set; } = 100f;
        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }
        public bool isRootCanvas { get { return transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null; } }
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }
        public Rect pixelRect { get { return new Rect(0, 0, Screen.width, Screen.height); } }
        /// <summary>
        /// Does nothing in this stub; Unity runs the pending layout and graphic rebuilds of every
        /// canvas at once.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public sealed class CanvasRenderer : Component
    {
        public Color GetColor() { return color; }
        public void SetColor(Color c) { color = c; }
        public float GetAlpha() { return color.a; }
        public void SetAlpha(float a) { var c = color; c.a = a; color = c; }
        private Color color = Color.white;
        public bool cull { get; set; }
        /// <summary>
        /// Does nothing here; Unity's Clear drops the renderer's vertices and materials.
        /// </summary>
        public void Clear() { }
    }

    public static class RectTransformUtility
    {
        private static Vector2 ToScreen(Camera cam, Vector3 world)
        {
            return cam == null ? new Vector2(world.x, world.y) : (Vector2)cam.WorldToScreenPoint(world);
        }

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) { return ToScreen(cam, worldPoint); }

        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            if (cam == null) { worldPoint = new Vector3(screenPoint.x, screenPoint.y, rect.position.z); return true; }
            Ray ray = cam.ScreenPointToRay(screenPoint);
            var plane = new Plane(rect.rotation * Vector3.back, rect.position);
            float enter;
            if (!plane.Raycast(ray, out enter)) { worldPoint = Vector3.zero; return false; }
            worldPoint = ray.GetPoint(enter);
            return true;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            Vector3 world;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out world)) { localPoint = Vector2.zero; return false; }
            localPoint = rect.InverseTransformPoint(world);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) { return RectangleContainsScreenPoint(rect, screenPoint, null); }
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            Vector2 local;
            return ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out local) && rect.rect.Contains(local);
        }

        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            var rt = child as RectTransform;
            if (rt == null) return new Bounds();
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            var b = new Bounds(root.InverseTransformPoint(corners[0]), Vector3.zero);
            for (int i = 1; i < 4; i++) b.Encapsulate(root.InverseTransformPoint(corners[i]));
            return b;
        }
        public static Bounds CalculateRelativeRectTransformBounds(Transform trans) { return CalculateRelativeRectTransformBounds(trans, trans); }

        /// <summary>
        /// Returns the rect unchanged; Unity snaps it to whole pixels when the canvas is pixel
        /// perfect.
        /// </summary>
        public static Rect PixelAdjustRect(RectTransform rectTransform, Canvas canvas) { return rectTransform.rect; }
    }
}

namespace UnityEngine.EventSystems
{
    public enum MoveDirection { Left, Up, Right, Down, None }

    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnValidate() { }
        protected virtual void Reset() { }
        protected virtual void OnRectTransformDimensionsChange() { }
        protected virtual void OnTransformParentChanged() { }
        protected virtual void OnCanvasGroupChanged() { }
        public virtual bool IsActive() { return isActiveAndEnabled; }
        public bool IsDestroyed() { return this == null; }
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { currentInputModule = null; this.eventSystem = eventSystem; }
        protected readonly EventSystem eventSystem;
        public BaseInputModule currentInputModule { get; private set; }
        public GameObject selectedObject { get { return eventSystem != null ? eventSystem.currentSelectedGameObject : null; } set { eventSystem?.SetSelectedGameObject(value); } }
        public bool used { get; private set; }
        public void Use() { used = true; }
        public void Reset() { used = false; }
    }

    public class AxisEventData : BaseEventData
    {
        public AxisEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 moveVector { get; set; }
        public MoveDirection moveDir { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
        public BaseRaycaster module;
        public float distance;
        public float index;
        public int depth;
        public int sortingLayer;
        public int sortingOrder;
        public Vector3 worldPosition;
        public Vector3 worldNormal;
        public Vector2 screenPosition;
        public bool isValid { get { return module != null && gameObject != null; } }
        /// <summary>
        /// Only gameObject, module and distance are reset here; Unity's Clear also resets the
        /// index, depth, sorting values, world position and normal, and screen position.
        /// </summary>
        public void Clear() { gameObject = null; module = null; distance = 0; }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }
        public enum FramePressState { Pressed, Released, PressedAndReleased, NotChanged }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public GameObject pointerEnter { get; set; }
        public GameObject lastPress { get; private set; }
        public GameObject rawPointerPress { get; set; }
        public GameObject pointerDrag { get; set; }
        public GameObject pointerPress { get { return pointerPressValue; } set { if (pointerPressValue != value) { lastPress = pointerPressValue; pointerPressValue = value; } } }
        private GameObject pointerPressValue;
        public RaycastResult pointerCurrentRaycast { get; set; }
        public RaycastResult pointerPressRaycast { get; set; }
        public List<GameObject> hovered = new List<GameObject>();
        public bool eligibleForClick { get; set; }
        public int pointerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 pressPosition { get; set; }
        public float clickTime { get; set; }
        public int clickCount { get; set; }
        public Vector2 scrollDelta { get; set; }
        public bool useDragThreshold { get; set; }
        public bool dragging { get; set; }
        public InputButton button { get; set; }
        public Camera enterEventCamera { get { return pointerCurrentRaycast.module != null ? pointerCurrentRaycast.module.eventCamera : null; } }
        public Camera pressEventCamera { get { return pointerPressRaycast.module != null ? pointerPressRaycast.module.eventCamera : null; } }
        public bool IsPointerMoving() { return delta.sqrMagnitude > 0f; }
        public bool IsScrolling() { return scrollDelta.sqrMagnitude > 0f; }
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IInitializePotentialDragHandler : IEventSystemHandler { void OnInitializePotentialDrag(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IDropHandler : IEventSystemHandler { void OnDrop(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface IUpdateSelectedHandler : IEventSystemHandler { void OnUpdateSelected(BaseEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface IMoveHandler : IEventSystemHandler { void OnMove(AxisEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }
    public interface ICancelHandler : IEventSystemHandler { void OnCancel(BaseEventData eventData); }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        public static EventFunction<IPointerEnterHandler> pointerEnterHandler { get { return (h, e) => h.OnPointerEnter((PointerEventData)e); } }
        public static EventFunction<IPointerExitHandler> pointerExitHandler { get { return (h, e) => h.OnPointerExit((PointerEventData)e); } }
        public static EventFunction<IPointerDownHandler> pointerDownHandler { get { return (h, e) => h.OnPointerDown((PointerEventData)e); } }
        public static EventFunction<IPointerUpHandler> pointerUpHandler { get { return (h, e) => h.OnPointerUp((PointerEventData)e); } }
        public static EventFunction<IPointerClickHandler> pointerClickHandler { get { return (h, e) => h.OnPointerClick((PointerEventData)e); } }
        public static EventFunction<IBeginDragHandler> beginDragHandler { get { return (h, e) => h.OnBeginDrag((PointerEventData)e); } }
        public static EventFunction<IDragHandler> dragHandler { get { return (h, e) => h.OnDrag((PointerEventData)e); } }
        public static EventFunction<IEndDragHandler> endDragHandler { get { return (h, e) => h.OnEndDrag((PointerEventData)e); } }
        public static EventFunction<IScrollHandler> scrollHandler { get { return (h, e) => h.OnScroll((PointerEventData)e); } }
        public static EventFunction<ISubmitHandler> submitHandler { get { return (h, e) => h.OnSubmit(e); } }
        public static EventFunction<ISelectHandler> selectHandler { get { return (h, e) => h.OnSelect(e); } }
        public static EventFunction<IDeselectHandler> deselectHandler { get { return (h, e) => h.OnDeselect(e); } }

        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            if (target == null) return false;
            // A handler that throws stops the handlers after it here; Unity catches each handler's
            // exception, logs it and goes on.
            var handlers = target.GetComponents<Component>().OfType<T>().Where(h => !(h is Behaviour b) || b.isActiveAndEnabled).ToArray();
            foreach (var h in handlers) functor(h, eventData);
            return handlers.Length > 0;
        }
        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction) where T : IEventSystemHandler
        {
            for (Transform t = root != null ? root.transform : null; t != null; t = t.parent)
                if (Execute(t.gameObject, eventData, callbackFunction)) return t.gameObject;
            return null;
        }
        /// <summary>
        /// Disabled Behaviours count here, unlike the Execute above; Unity's CanHandleEvent counts
        /// only handlers that are active and enabled.
        /// </summary>
        public static bool CanHandleEvent<T>(GameObject go) where T : IEventSystemHandler { return go != null && go.GetComponents<Component>().OfType<T>().Any(); }
        public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            for (Transform t = root != null ? root.transform : null; t != null; t = t.parent)
                if (CanHandleEvent<T>(t.gameObject)) return t.gameObject;
            return null;
        }
    }

    public abstract class BaseRaycaster : UIBehaviour
    {
        public abstract Camera eventCamera { get; }
        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);
    }

    public class PhysicsRaycaster : BaseRaycaster
    {
        public override Camera eventCamera { get { return GetComponent<Camera>(); } }
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            var cam = eventCamera;
            if (cam == null) return;
            foreach (var hit in Physics.RaycastAll(cam.ScreenPointToRay(eventData.position)))
                resultAppendList.Add(new RaycastResult { gameObject = hit.collider.gameObject, module = this, distance = hit.distance, worldPosition = hit.point, worldNormal = hit.normal, screenPosition = eventData.position });
        }
    }

    public abstract class BaseInputModule : UIBehaviour
    {
        public abstract void Process();
    }

    public class StandaloneInputModule : BaseInputModule
    {
        /// <summary>
        /// Does nothing here; Unity's module reads mouse, touch and keyboard input each frame and
        /// sends the pointer and navigation events.
        /// </summary>
        public override void Process() { }
    }

    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> systems = new List<EventSystem>();
        private GameObject selected;

        public static EventSystem current
        {
            // With no enabled EventSystem this stub creates one, so the getter never returns null;
            // Unity returns null in that case.
            get { return systems.FirstOrDefault(s => s) ?? CreateDefault(); }
            set { if (value != null) { systems.Remove(value); systems.Insert(0, value); } }
        }
        private static EventSystem CreateDefault() { return new GameObject("EventSystem").AddComponent<EventSystem>(); }

        protected override void OnEnable() { if (!systems.Contains(this)) systems.Add(this); }
        protected override void OnDisable() { systems.Remove(this); }

        public bool sendNavigationEvents { get; set; } = true;
        public int pixelDragThreshold { get; set; } = 10;
        public GameObject firstSelectedGameObject { get; set; }
        public GameObject currentSelectedGameObject { get { return selected; } }
        public bool alreadySelecting { get; private set; }
        public BaseInputModule currentInputModule { get { return GetComponent<BaseInputModule>(); } }

        public void SetSelectedGameObject(GameObject selected) { SetSelectedGameObject(selected, new BaseEventData(this)); }
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            // A nested call is dropped silently here; Unity logs an error when selection is
            // attempted while already selecting.
            if (alreadySelecting || selected == this.selected) return;
            alreadySelecting = true;
            ExecuteEvents.Execute(this.selected, pointer, ExecuteEvents.deselectHandler);
            this.selected = selected;
            ExecuteEvents.Execute(this.selected, pointer, ExecuteEvents.selectHandler);
            alreadySelecting = false;
        }

        /// <summary>No pointer device: the pointer is over a UI object only when a raycaster finds one.</summary>
        public bool IsPointerOverGameObject() { return IsPointerOverGameObject(-1); }
        /// <summary>
        /// The pointerId is ignored and the current mouse position is raycast; Unity looks up the
        /// pointer data that the input module holds for that id.
        /// </summary>
        public bool IsPointerOverGameObject(int pointerId)
        {
            var results = new List<RaycastResult>();
            RaycastAll(new PointerEventData(this) { position = Input.mousePosition }, results);
            return results.Count > 0;
        }

        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            // Results are ordered only by distance, so graphic hits (all at distance 0) keep no
            // reliable order; Unity's comparer also weighs raycaster priority, sorting layer and
            // order, and depth.
            foreach (var r in FindObjectsOfType<BaseRaycaster>()) r.Raycast(eventData, raycastResults);
            raycastResults.Sort((a, b) => a.distance.CompareTo(b.distance));
        }
    }

    public class EventTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler
    {
        public enum EventTriggerType { PointerEnter = 0, PointerExit = 1, PointerDown = 2, PointerUp = 3, PointerClick = 4 }

        [Serializable]
        public class TriggerEvent : UnityEvent<BaseEventData> { }

        [Serializable]
        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
            public TriggerEvent callback = new TriggerEvent();
        }

        public List<Entry> triggers { get; set; } = new List<Entry>();

        private void Fire(EventTriggerType id, BaseEventData data)
        {
            foreach (var e in triggers.Where(e => e.eventID == id)) e.callback.Invoke(data);
        }
        public virtual void OnPointerEnter(PointerEventData eventData) { Fire(EventTriggerType.PointerEnter, eventData); }
        public virtual void OnPointerExit(PointerEventData eventData) { Fire(EventTriggerType.PointerExit, eventData); }
        public virtual void OnPointerDown(PointerEventData eventData) { Fire(EventTriggerType.PointerDown, eventData); }
        public virtual void OnPointerUp(PointerEventData eventData) { Fire(EventTriggerType.PointerUp, eventData); }
        public virtual void OnPointerClick(PointerEventData eventData) { Fire(EventTriggerType.PointerClick, eventData); }
    }
}

namespace UnityEngine.UI
{
    public enum CanvasUpdate { Prelayout, Layout, PostLayout, PreRender, LatePreRender }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public interface ICanvasElement
    {
        void Rebuild(CanvasUpdate executing);
        Transform transform { get; }
        void LayoutComplete();
        void GraphicUpdateComplete();
        bool IsDestroyed();
    }

    public interface ILayoutElement
    {
        void CalculateLayoutInputHorizontal();
        void CalculateLayoutInputVertical();
        float minWidth { get; }
        float preferredWidth { get; }
        float flexibleWidth { get; }
        float minHeight { get; }
        float preferredHeight { get; }
        float flexibleHeight { get; }
        int layoutPriority { get; }
    }

    public interface ILayoutController { void SetLayoutHorizontal(); void SetLayoutVertical(); }
    public interface ILayoutGroup : ILayoutController { }
    public interface ILayoutSelfController : ILayoutController { }

    public class VertexHelper : IDisposable
    {
        private readonly List<UIVertex> verts = new List<UIVertex>();
        private readonly List<int> indices = new List<int>();
        public int currentVertCount { get { return verts.Count; } }
        public int currentIndexCount { get { return indices.Count; } }
        public void Clear() { verts.Clear(); indices.Clear(); }
        public void AddVert(UIVertex v) { verts.Add(v); }
        public void AddVert(Vector3 position, Color32 color, Vector2 uv0) { verts.Add(new UIVertex { position = position, color = color, uv0 = uv0 }); }
        public void AddTriangle(int idx0, int idx1, int idx2) { indices.Add(idx0); indices.Add(idx1); indices.Add(idx2); }
        public void PopulateUIVertex(ref UIVertex vertex, int i) { vertex = verts[i]; }
        public void SetUIVertex(UIVertex vertex, int i) { verts[i] = vertex; }
        public void GetUIVertexStream(List<UIVertex> stream) { stream.Clear(); stream.AddRange(indices.Select(i => verts[i])); }
        public void AddUIVertexTriangleStream(List<UIVertex> verts)
        {
            for (int i = 0; i < verts.Count; i++) { this.verts.Add(verts[i]); indices.Add(this.verts.Count - 1); }
        }
        public void Dispose() { Clear(); }
    }

    public struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector2 uv0;
        public Vector2 uv1;
        public static UIVertex simpleVert { get { return new UIVertex { color = new Color32(255, 255, 255, 255), normal = Vector3.back }; } }
    }

    public abstract class Graphic : UIBehaviour, ICanvasElement
    {
        private Color colorValue = Color.white;
        public virtual Color color { get { return colorValue; } set { colorValue = value; } }
        public virtual bool raycastTarget { get; set; } = true;
        public virtual Material material { get; set; }
        public virtual Material materialForRendering { get { return material; } }
        public virtual Texture mainTexture { get { return null; } }
        /// <summary>
        /// Each call here builds a new material with no shader; Unity returns one shared default UI
        /// material.
        /// </summary>
        public static Material defaultGraphicMaterial { get { return new Material((Shader)null); } }
        public RectTransform rectTransform { get { return transform as RectTransform ?? (RectTransform)gameObject.AddComponent(typeof(RectTransform)); } }
        public Canvas canvas { get { return GetComponentInParent<Canvas>(); } }
        public CanvasRenderer canvasRenderer { get { return GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>(); } }
        public int depth { get { return transform.GetSiblingIndex(); } }

        public virtual void SetAllDirty() { SetLayoutDirty(); SetVerticesDirty(); SetMaterialDirty(); }
        /// <summary>
        /// The three dirty markers do nothing here; in Unity they queue the graphic for a layout,
        /// vertex or material rebuild.
        /// </summary>
        public virtual void SetLayoutDirty() { }
        public virtual void SetVerticesDirty() { }
        public virtual void SetMaterialDirty() { }
        public virtual void Rebuild(CanvasUpdate update) { }
        public virtual void LayoutComplete() { }
        public virtual void GraphicUpdateComplete() { }
        /// <summary>
        /// Leaves the mesh empty; Unity's Graphic fills a quad that covers its rect.
        /// </summary>
        protected virtual void OnPopulateMesh(VertexHelper vh) { vh.Clear(); }
        /// <summary>
        /// The screen point and camera are ignored; Unity's version walks the parents for raycast
        /// filters and CanvasGroups that block raycasts, and it does not check raycastTarget.
        /// </summary>
        public virtual bool Raycast(Vector2 sp, Camera eventCamera) { return raycastTarget && isActiveAndEnabled; }
        public virtual void SetNativeSize() { }
        /// <summary>
        /// These cross-fades set Graphic.color at once and ignore the duration and flags; Unity
        /// tweens the CanvasRenderer's color over the duration and leaves Graphic.color as it is.
        /// </summary>
        public void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) { color = targetColor; }
        public void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha, bool useRGB) { color = targetColor; }
        public void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) { var c = color; c.a = alpha; color = c; }
        /// <summary>
        /// Returns the point unchanged; Unity snaps it to pixels on a pixel-perfect canvas.
        /// </summary>
        public Vector2 PixelAdjustPoint(Vector2 point) { return point; }
        public Rect GetPixelAdjustedRect() { return rectTransform.rect; }
    }

    public abstract class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
        public virtual void RecalculateClipping() { }
        public virtual void RecalculateMasking() { }
    }

    public class Image : MaskableGraphic, ILayoutElement
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum OriginHorizontal { Left, Right }
        public enum OriginVertical { Bottom, Top }

        public Sprite sprite { get; set; }
        public Sprite overrideSprite { get { return overrideSpriteValue ?? sprite; } set { overrideSpriteValue = value; } }
        private Sprite overrideSpriteValue;
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public bool fillCenter { get; set; } = true;
        public FillMethod fillMethod { get; set; }
        private float fillAmountValue = 1f;
        public float fillAmount { get { return fillAmountValue; } set { fillAmountValue = Mathf.Clamp01(value); } }
        public bool fillClockwise { get; set; } = true;
        public int fillOrigin { get; set; }
        public float alphaHitTestMinimumThreshold { get; set; }
        public bool hasBorder { get { return sprite != null && sprite.border.sqrMagnitude > 0f; } }
        public override Texture mainTexture { get { return overrideSprite != null ? overrideSprite.texture : null; } }
        /// <summary>
        /// Divides by a fixed 100; Unity divides the sprite's pixels per unit by the canvas's
        /// reference pixels per unit.
        /// </summary>
        public float pixelsPerUnit { get { return sprite != null ? sprite.pixelsPerUnit / 100f : 1f; } }

        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth { get { return 0; } }
        public virtual float preferredWidth { get { return overrideSprite == null ? 0 : overrideSprite.rect.width / pixelsPerUnit; } }
        public virtual float flexibleWidth { get { return -1; } }
        public virtual float minHeight { get { return 0; } }
        public virtual float preferredHeight { get { return overrideSprite == null ? 0 : overrideSprite.rect.height / pixelsPerUnit; } }
        public virtual float flexibleHeight { get { return -1; } }
        public virtual int layoutPriority { get { return 0; } }
        public override void SetNativeSize()
        {
            if (overrideSprite == null) return;
            rectTransform.anchorMax = rectTransform.anchorMin;
            rectTransform.sizeDelta = new Vector2(preferredWidth, preferredHeight);
        }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0, 0, 1, 1);
        public override Texture mainTexture { get { return texture; } }
        public override void SetNativeSize()
        {
            if (texture == null) return;
            rectTransform.anchorMax = rectTransform.anchorMin;
            rectTransform.sizeDelta = new Vector2(texture.width * uvRect.width, texture.height * uvRect.height);
        }
    }

    public struct TextGenerationSettings
    {
        public Font font;
        public Color color;
        public int fontSize;
        public float lineSpacing;
        public bool richText;
        public float scaleFactor;
        public FontStyle fontStyle;
        public TextAnchor textAnchor;
        public bool alignByGeometry;
        public bool resizeTextForBestFit;
        public int resizeTextMinSize;
        public int resizeTextMaxSize;
        public bool updateBounds;
        public VerticalWrapMode verticalOverflow;
        public HorizontalWrapMode horizontalOverflow;
        public Vector2 generationExtents;
        public Vector2 pivot;
        public bool generateOutOfBounds;
    }

    public struct UICharInfo
    {
        public Vector2 cursorPos;
        public float charWidth;
    }

    public struct UILineInfo
    {
        public int startCharIdx;
        public int height;
        public float topY;
        public float leading;
    }

    /// <summary>
    /// Lays text out with each glyph 0.6 em wide and lines 1.2 em high (no font renderer here): wraps at
    /// spaces when the horizontal overflow is Wrap, and counts the characters that fit the extents.
    /// </summary>
    public class TextGenerator
    {
        public TextGenerator() { }
        public TextGenerator(int initialCapacity) { }

        public IList<UICharInfo> characters { get; private set; } = new List<UICharInfo>();
        public IList<UILineInfo> lines { get; private set; } = new List<UILineInfo>();
        /// <summary>
        /// Stays empty in this stub, since Populate adds no vertices; Unity fills it with a quad
        /// per glyph.
        /// </summary>
        public IList<UIVertex> verts { get; private set; } = new List<UIVertex>();
        public int characterCount { get { return characters.Count; } }
        public int characterCountVisible { get; private set; }
        public int lineCount { get { return lines.Count; } }
        public Rect rectExtents { get; private set; }
        public int fontSizeUsedForBestFit { get; private set; }

        private static string StripTags(string text, bool rich)
        {
            if (!rich) return text;
            return System.Text.RegularExpressions.Regex.Replace(text, "<[^>]*>", "");
        }

        private static float GlyphWidth(TextGenerationSettings s) { return 0.6f * (s.fontSize == 0 ? 14 : s.fontSize); }
        private static float LineHeight(TextGenerationSettings s) { return 1.2f * (s.fontSize == 0 ? 14 : s.fontSize) * (s.lineSpacing == 0 ? 1f : s.lineSpacing); }

        public float GetPreferredWidth(string str, TextGenerationSettings settings)
        {
            string plain = StripTags(str ?? "", settings.richText);
            return plain.Split('\n').Max(l => l.Length) * GlyphWidth(settings);
        }
        public float GetPreferredHeight(string str, TextGenerationSettings settings)
        {
            Populate(str, settings);
            return lines.Count * LineHeight(settings);
        }

        public bool PopulateWithErrors(string str, TextGenerationSettings settings, GameObject context) { return Populate(str, settings); }

        public bool Populate(string str, TextGenerationSettings settings)
        {
            string plain = StripTags(str ?? "", settings.richText);
            float gw = GlyphWidth(settings), lh = LineHeight(settings);
            float maxW = settings.horizontalOverflow == HorizontalWrapMode.Wrap && settings.generationExtents.x > 0 ? settings.generationExtents.x : float.MaxValue;
            float maxH = settings.verticalOverflow == VerticalWrapMode.Truncate && settings.generationExtents.y > 0 ? settings.generationExtents.y : float.MaxValue;
            var chars = new List<UICharInfo>();
            var lineInfos = new List<UILineInfo>();
            float x = 0, y = 0;
            int visible = 0;
            lineInfos.Add(new UILineInfo { startCharIdx = 0, height = (int)lh, topY = 0 });
            for (int i = 0; i < plain.Length; i++)
            {
                char c = plain[i];
                bool newLine = c == '\n' || x + gw > maxW + 0.001f;
                if (newLine && i > 0)
                {
                    x = 0;
                    y -= lh;
                    lineInfos.Add(new UILineInfo { startCharIdx = i, height = (int)lh, topY = y });
                }
                chars.Add(new UICharInfo { cursorPos = new Vector2(x, y), charWidth = c == '\n' ? 0 : gw });
                if (-y + lh <= maxH + 0.001f) visible++;
                if (c != '\n') x += gw;
            }
            characters = chars;
            lines = lineInfos;
            characterCountVisible = visible;
            // Set to the requested extents; Unity reports the bounds of the laid-out glyphs.
            rectExtents = new Rect(0, 0, settings.generationExtents.x, settings.generationExtents.y);
            // Best fit is not applied, so this is always the requested size; Unity reports the
            // size that best fit picked.
            fontSizeUsedForBestFit = settings.fontSize;
            return true;
        }

        public void Invalidate() { characters = new List<UICharInfo>(); lines = new List<UILineInfo>(); characterCountVisible = 0; }
    }

    [Serializable]
    public class FontData
    {
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public bool bestFit { get; set; }
        public int minSize { get; set; } = 10;
        public int maxSize { get; set; } = 40;
        public TextAnchor alignment { get; set; }
        public bool alignByGeometry { get; set; }
        public bool richText { get; set; } = true;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public float lineSpacing { get; set; } = 1f;
    }

    /// <summary>The viewer's forked uGUI Text: RTL conversion callbacks and an overridable TextProcessing step.</summary>
    public class Text : MaskableGraphic, ILayoutElement
    {
        /// <summary>Font parameters handed to the RTL wrap callback.</summary>
        public class FontInfo
        {
            public Font font;
            public int fontSize;
            public FontStyle fontStyle;
        }

        public delegate string RTLConvertDelegate(string value);
        public delegate string RTLWrapConvertDelegate(string value, float width, FontInfo fontInfo);

        /// <summary>Turns a right-to-left string into display order (set while RTL is on, else null).</summary>
        public static RTLConvertDelegate RTLConvertCallback;
        /// <summary>Like RTLConvertCallback, wrapping at the given width.</summary>
        public static RTLWrapConvertDelegate RTLWrapConvertCallback;

        private readonly FontData fontData = new FontData();
        protected string m_Text = string.Empty;
        private TextGenerator textCache;
        private TextGenerator textCacheForLayout;

        public virtual string text
        {
            get { return m_Text; }
            set
            {
                value = value ?? string.Empty;
                if (m_Text == value) return;
                m_Text = value;
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        public Font font { get { return fontData.font; } set { fontData.font = value; } }
        public int fontSize { get { return fontData.fontSize; } set { fontData.fontSize = value; } }
        public FontStyle fontStyle { get { return fontData.fontStyle; } set { fontData.fontStyle = value; } }
        public TextAnchor alignment { get { return fontData.alignment; } set { fontData.alignment = value; } }
        public bool alignByGeometry { get { return fontData.alignByGeometry; } set { fontData.alignByGeometry = value; } }
        public bool supportRichText { get { return fontData.richText; } set { fontData.richText = value; } }
        public bool resizeTextForBestFit { get { return fontData.bestFit; } set { fontData.bestFit = value; } }
        public int resizeTextMinSize { get { return fontData.minSize; } set { fontData.minSize = value; } }
        public int resizeTextMaxSize { get { return fontData.maxSize; } set { fontData.maxSize = value; } }
        public HorizontalWrapMode horizontalOverflow { get { return fontData.horizontalOverflow; } set { fontData.horizontalOverflow = value; } }
        public VerticalWrapMode verticalOverflow { get { return fontData.verticalOverflow; } set { fontData.verticalOverflow = value; } }
        public float lineSpacing { get { return fontData.lineSpacing; } set { fontData.lineSpacing = value; } }
        /// <summary>
        /// Fixed at 1 here; Unity derives it from the canvas scale factor and the font.
        /// </summary>
        public float pixelsPerUnit { get { return 1f; } }

        public TextGenerator cachedTextGenerator { get { return textCache ?? (textCache = new TextGenerator()); } }
        public TextGenerator cachedTextGeneratorForLayout { get { return textCacheForLayout ?? (textCacheForLayout = new TextGenerator()); } }

        public TextGenerationSettings GetGenerationSettings(Vector2 extents)
        {
            return new TextGenerationSettings
            {
                generationExtents = extents, font = font, fontSize = fontSize, fontStyle = fontStyle, color = color, lineSpacing = lineSpacing,
                richText = supportRichText, textAnchor = alignment, resizeTextForBestFit = resizeTextForBestFit, resizeTextMinSize = resizeTextMinSize,
                resizeTextMaxSize = resizeTextMaxSize, horizontalOverflow = horizontalOverflow, verticalOverflow = verticalOverflow,
                scaleFactor = 1f, pivot = rectTransform.pivot, alignByGeometry = alignByGeometry, updateBounds = false
            };
        }

        /// <summary>Hook of the fork: turns the text into what is drawn (subclasses cut or convert it).</summary>
        protected virtual string TextProcessing(string value, TextGenerationSettings settings)
        {
            if (RTLConvertCallback == null) return value;
            if (horizontalOverflow == HorizontalWrapMode.Wrap && RTLWrapConvertCallback != null)
                return RTLWrapConvertCallback(value, settings.generationExtents.x, new FontInfo { font = font, fontSize = fontSize, fontStyle = fontStyle });
            return RTLConvertCallback(value);
        }

        /// <summary>The text as it would be drawn at the current size.</summary>
        public string DisplayedText
        {
            get
            {
                var settings = GetGenerationSettings(rectTransform.rect.size);
                string shown = TextProcessing(text, settings);
                cachedTextGenerator.Populate(shown, settings);
                return shown;
            }
        }

        protected override void OnPopulateMesh(VertexHelper toFill)
        {
            // No vertices are added, so the mesh stays empty; Unity turns the generated glyphs
            // into vertices here.
            toFill.Clear();
            var settings = GetGenerationSettings(rectTransform.rect.size);
            cachedTextGenerator.Populate(TextProcessing(text, settings), settings);
        }

        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth { get { return 0; } }
        public virtual float preferredWidth { get { return cachedTextGeneratorForLayout.GetPreferredWidth(text, GetGenerationSettings(Vector2.zero)); } }
        public virtual float flexibleWidth { get { return -1; } }
        public virtual float minHeight { get { return 0; } }
        public virtual float preferredHeight
        {
            get { return cachedTextGeneratorForLayout.GetPreferredHeight(text, GetGenerationSettings(new Vector2(rectTransform.rect.size.x, 0f))); }
        }
        public virtual float flexibleHeight { get { return -1; } }
        public virtual int layoutPriority { get { return 0; } }
        public void FontTextureChanged() { }
    }

    [Serializable]
    public struct Navigation
    {
        [Flags]
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }
        public static Navigation defaultNavigation { get { return new Navigation { mode = Mode.Automatic }; } }
    }

    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }
        public static ColorBlock defaultColorBlock
        {
            get
            {
                return new ColorBlock
                {
                    normalColor = Color.white, highlightedColor = new Color(0.96f, 0.96f, 0.96f), pressedColor = new Color(0.78f, 0.78f, 0.78f),
                    selectedColor = new Color(0.96f, 0.96f, 0.96f), disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f), colorMultiplier = 1f, fadeDuration = 0.1f
                };
            }
        }
    }

    [Serializable]
    public struct SpriteState
    {
        public Sprite highlightedSprite { get; set; }
        public Sprite pressedSprite { get; set; }
        public Sprite selectedSprite { get; set; }
        public Sprite disabledSprite { get; set; }
    }

    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        protected enum SelectionState { Normal, Highlighted, Pressed, Selected, Disabled }

        private static readonly List<Selectable> all = new List<Selectable>();
        public static List<Selectable> allSelectables { get { return all; } }
        public static Selectable[] allSelectablesArray { get { return all.ToArray(); } }

        private bool interactableValue = true;
        private bool pointerInside, pointerDown, hasSelection;

        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public SpriteState spriteState { get; set; }
        public Graphic targetGraphic { get; set; }
        public Image image { get { return targetGraphic as Image; } set { targetGraphic = value; } }
        public Animator animator { get { return GetComponent<Animator>(); } }

        public bool interactable
        {
            get { return interactableValue; }
            set
            {
                if (interactableValue == value) return;
                interactableValue = value;
                if (!value && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
                    EventSystem.current.SetSelectedGameObject(null);
                DoStateTransition(currentSelectionState, false);
            }
        }

        protected override void OnEnable() { if (!all.Contains(this)) all.Add(this); }
        protected override void OnDisable() { all.Remove(this); pointerInside = pointerDown = hasSelection = false; }

        public virtual bool IsInteractable()
        {
            if (!interactableValue) return false;
            for (Transform t = transform; t != null; t = t.parent)
            {
                var g = t.GetComponent<CanvasGroup>();
                if (g != null && g.enabled)
                {
                    if (!g.interactable) return false;
                    if (g.ignoreParentGroups) break;
                }
            }
            return true;
        }

        protected SelectionState currentSelectionState
        {
            get
            {
                if (!IsInteractable()) return SelectionState.Disabled;
                if (pointerDown) return SelectionState.Pressed;
                if (hasSelection) return SelectionState.Selected;
                if (pointerInside) return SelectionState.Highlighted;
                return SelectionState.Normal;
            }
        }

        protected bool IsPressed() { return IsActive() && pointerDown && pointerInside; }
        protected bool IsHighlighted() { return IsActive() && pointerInside && !pointerDown; }

        protected virtual void DoStateTransition(SelectionState state, bool instant)
        {
            if (transition != Transition.ColorTint || targetGraphic == null) return;
            var cb = colors;
            Color tint;
            switch (state)
            {
                case SelectionState.Highlighted: tint = cb.highlightedColor; break;
                case SelectionState.Pressed: tint = cb.pressedColor; break;
                case SelectionState.Selected: tint = cb.selectedColor; break;
                case SelectionState.Disabled: tint = cb.disabledColor; break;
                default: tint = cb.normalColor; break;
            }
            // Only ColorTint does anything, and the tint is applied at once, ignoring fadeDuration
            // and the instant flag; Unity cross-fades the color and also supports sprite swap and
            // animation triggers.
            targetGraphic.canvasRenderer.SetColor(tint * cb.colorMultiplier);
        }

        public virtual void Select()
        {
            if (EventSystem.current == null || EventSystem.current.alreadySelecting) return;
            EventSystem.current.SetSelectedGameObject(gameObject);
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (IsInteractable() && navigation.mode != Navigation.Mode.None && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            pointerDown = true;
            DoStateTransition(currentSelectionState, false);
        }
        public virtual void OnPointerUp(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            pointerDown = false;
            DoStateTransition(currentSelectionState, false);
        }
        public virtual void OnPointerEnter(PointerEventData eventData) { pointerInside = true; DoStateTransition(currentSelectionState, false); }
        public virtual void OnPointerExit(PointerEventData eventData) { pointerInside = false; DoStateTransition(currentSelectionState, false); }
        public virtual void OnSelect(BaseEventData eventData) { hasSelection = true; DoStateTransition(currentSelectionState, false); }
        public virtual void OnDeselect(BaseEventData eventData) { hasSelection = false; DoStateTransition(currentSelectionState, false); }

        /// <summary>
        /// These return the explicit targets whatever the navigation mode; in Unity the automatic,
        /// horizontal and vertical modes search for the nearest selectable in that direction.
        /// </summary>
        public Selectable FindSelectableOnUp() { return navigation.selectOnUp; }
        public Selectable FindSelectableOnDown() { return navigation.selectOnDown; }
        public Selectable FindSelectableOnLeft() { return navigation.selectOnLeft; }
        public Selectable FindSelectableOnRight() { return navigation.selectOnRight; }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        /// <summary>The viewer's fork: a passive button shows and acts as not interactable.</summary>
        public void SetPassive(bool passive) { interactable = !passive; }

        private void Press()
        {
            if (!IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            Press();
        }
        public virtual void OnSubmit(BaseEventData eventData) { Press(); }
    }

    public class ToggleGroup : UIBehaviour
    {
        private readonly List<Toggle> toggles = new List<Toggle>();
        public bool allowSwitchOff { get; set; }
        internal void Register(Toggle t) { if (!toggles.Contains(t)) toggles.Add(t); }
        internal void Unregister(Toggle t) { toggles.Remove(t); }
        public void RegisterToggle(Toggle t) { Register(t); }
        public void UnregisterToggle(Toggle t) { Unregister(t); }
        public void NotifyToggleOn(Toggle toggle) { NotifyToggleOn(toggle, true); }
        /// <summary>
        /// A toggle outside this group is not checked here; Unity throws an ArgumentException for
        /// it.
        /// </summary>
        public void NotifyToggleOn(Toggle toggle, bool sendCallback)
        {
            foreach (var t in toggles.ToArray())
                if (t != toggle)
                {
                    if (sendCallback) t.isOn = false; else t.SetIsOnWithoutNotify(false);
                }
        }
        public bool AnyTogglesOn() { return toggles.Any(t => t.isOn); }
        public IEnumerable<Toggle> ActiveToggles() { return toggles.Where(t => t.isOn); }
        public void SetAllTogglesOff() { SetAllTogglesOff(true); }
        public void SetAllTogglesOff(bool sendCallback)
        {
            bool old = allowSwitchOff;
            allowSwitchOff = true;
            foreach (var t in toggles.ToArray()) if (sendCallback) t.isOn = false; else t.SetIsOnWithoutNotify(false);
            allowSwitchOff = old;
        }
        internal bool MaySwitchOff(Toggle t) { return allowSwitchOff || toggles.Count(x => x.isOn && x != t) > 0; }
    }

    public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public enum ToggleTransition { None, Fade }

        [Serializable]
        public class ToggleEvent : UnityEvent<bool> { }

        private bool isOnValue;
        private ToggleGroup groupValue;

        public ToggleTransition toggleTransition { get; set; } = ToggleTransition.Fade;
        public Graphic graphic { get; set; }
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();

        public ToggleGroup group
        {
            get { return groupValue; }
            set
            {
                groupValue?.Unregister(this);
                groupValue = value;
                if (value != null)
                {
                    value.Register(this);
                    if (isOnValue) value.NotifyToggleOn(this);
                }
            }
        }

        public bool isOn { get { return isOnValue; } set { Set(value, true); } }
        public void SetIsOnWithoutNotify(bool value) { Set(value, false); }

        private void Set(bool value, bool sendCallback)
        {
            if (isOnValue == value) return;
            if (!value && groupValue != null && groupValue.isActiveAndEnabled && !groupValue.MaySwitchOff(this)) return;
            isOnValue = value;
            if (value && groupValue != null) groupValue.NotifyToggleOn(this, sendCallback);
            if (graphic != null) graphic.CrossFadeAlpha(value ? 1f : 0f, 0f, true);
            if (sendCallback) onValueChanged.Invoke(value);
        }

        private void InternalToggle()
        {
            if (!IsActive() || !IsInteractable()) return;
            isOn = !isOn;
        }
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            InternalToggle();
        }
        public virtual void OnSubmit(BaseEventData eventData) { InternalToggle(); }
    }

    public class Slider : Selectable, IDragHandler, IInitializePotentialDragHandler
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }

        [Serializable]
        public class SliderEvent : UnityEvent<float> { }

        private float minValueField;
        private float maxValueField = 1f;
        private float valueField;

        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
        public bool wholeNumbers { get; set; }
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public float minValue { get { return minValueField; } set { minValueField = value; Set(valueField, true); } }
        public float maxValue { get { return maxValueField; } set { maxValueField = value; Set(valueField, true); } }
        public virtual float value { get { return wholeNumbers ? Mathf.Round(valueField) : valueField; } set { Set(value, true); } }
        public float normalizedValue
        {
            get { return Mathf.Approximately(minValue, maxValue) ? 0f : Mathf.InverseLerp(minValue, maxValue, value); }
            set { this.value = Mathf.Lerp(minValue, maxValue, value); }
        }
        public void SetValueWithoutNotify(float input) { Set(input, false); }

        protected virtual void Set(float input, bool sendCallback)
        {
            // Only the value changes here; Unity's Set also moves the fill and handle rects.
            float newValue = Mathf.Clamp(input, Math.Min(minValueField, maxValueField), Math.Max(minValueField, maxValueField));
            if (wholeNumbers) newValue = Mathf.Round(newValue);
            if (valueField == newValue) return;
            valueField = newValue;
            if (sendCallback) onValueChanged.Invoke(newValue);
        }

        /// <summary>
        /// Does nothing here; Unity moves the value to follow the pointer.
        /// </summary>
        public virtual void OnDrag(PointerEventData eventData) { }
        public virtual void OnInitializePotentialDrag(PointerEventData eventData) { eventData.useDragThreshold = false; }
    }

    public class Scrollbar : Selectable, IBeginDragHandler, IDragHandler
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }

        [Serializable]
        public class ScrollEvent : UnityEvent<float> { }

        private float valueField;
        private float sizeField = 0.2f;
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
        public int numberOfSteps { get; set; }
        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();
        public float value
        {
            get { return numberOfSteps > 1 ? Mathf.Round(valueField * (numberOfSteps - 1)) / (numberOfSteps - 1) : valueField; }
            // The handle is not moved here; Unity's setter also updates the handle to the new
            // value and size.
            set { float v = Mathf.Clamp01(value); if (valueField == v) return; valueField = v; onValueChanged.Invoke(this.value); }
        }
        public float size { get { return sizeField; } set { sizeField = Mathf.Clamp01(value); } }
        public void SetValueWithoutNotify(float input) { valueField = Mathf.Clamp01(input); }
        public virtual void OnBeginDrag(PointerEventData eventData) { }
        /// <summary>
        /// The drag handlers do nothing here; Unity's scrollbar moves its value with the pointer.
        /// </summary>
        public virtual void OnDrag(PointerEventData eventData) { }
    }

    public class ScrollRect : UIBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
    {
        /// <summary>A drag may start: it follows the pointer at once (no drag threshold).</summary>
        public virtual void OnInitializePotentialDrag(PointerEventData eventData) { eventData.useDragThreshold = false; }

        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }

        [Serializable]
        public class ScrollRectEvent : UnityEvent<Vector2> { }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float elasticity { get; set; } = 0.1f;
        public bool inertia { get; set; } = true;
        public float decelerationRate { get; set; } = 0.135f;
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar horizontalScrollbar { get; set; }
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility horizontalScrollbarVisibility { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();
        public Vector2 velocity { get; set; }

        private RectTransform ViewRect { get { return viewport ?? (RectTransform)transform; } }

        private float HiddenLength(int axis)
        {
            if (content == null) return 0f;
            return Math.Max(0f, content.rect.size[axis] - ViewRect.rect.size[axis]);
        }

        /// <summary>0 is the left/bottom end, 1 the right/top end, from the content's offset in the view.</summary>
        private float GetNormalized(int axis)
        {
            float hidden = HiddenLength(axis);
            if (hidden <= 0f) return 0f;
            float offset = content.anchoredPosition[axis];
            return axis == 0 ? Mathf.Clamp01(-offset / hidden) : Mathf.Clamp01(1f - offset / hidden);
        }

        private void SetNormalized(float value, int axis)
        {
            if (content == null) return;
            float hidden = HiddenLength(axis);
            Vector2 pos = content.anchoredPosition;
            pos[axis] = axis == 0 ? -value * hidden : (1f - value) * hidden;
            if (pos == content.anchoredPosition) return;
            content.anchoredPosition = pos;
            onValueChanged.Invoke(normalizedPosition);
        }

        public float horizontalNormalizedPosition { get { return GetNormalized(0); } set { SetNormalized(value, 0); } }
        public float verticalNormalizedPosition { get { return GetNormalized(1); } set { SetNormalized(value, 1); } }
        public Vector2 normalizedPosition
        {
            get { return new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition); }
            set { SetNormalized(value.x, 0); SetNormalized(value.y, 1); }
        }

        public void StopMovement() { velocity = Vector2.zero; }
        public virtual void OnBeginDrag(PointerEventData eventData) { }
        /// <summary>
        /// The drag handlers do nothing and velocity never changes, so there is no inertia or
        /// elastic return; in Unity a drag moves the content.
        /// </summary>
        public virtual void OnDrag(PointerEventData eventData) { }
        public virtual void OnEndDrag(PointerEventData eventData) { }
        /// <summary>
        /// scrollDelta.x is ignored and movementType never limits the result, so content can scroll
        /// past its ends; Unity's OnScroll also uses the x delta and clamps when movement is
        /// Clamped.
        /// </summary>
        public virtual void OnScroll(PointerEventData data)
        {
            if (content == null) return;
            Vector2 delta = data.scrollDelta * scrollSensitivity;
            Vector2 pos = content.anchoredPosition;
            if (vertical) pos.y -= delta.y;
            if (horizontal) pos.x += vertical ? 0f : delta.y;
            content.anchoredPosition = pos;
            onValueChanged.Invoke(normalizedPosition);
        }
        /// <summary>
        /// Does nothing here; Unity updates content bounds and scrollbars on rebuild.
        /// </summary>
        public virtual void Rebuild(CanvasUpdate executing) { }
    }

    public class Mask : UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
        public RectTransform rectTransform { get { return (RectTransform)transform; } }
        public Graphic graphic { get { return GetComponent<Graphic>(); } }
        public virtual bool MaskEnabled() { return IsActive() && graphic != null; }
    }

    public class RectMask2D : UIBehaviour
    {
        public RectTransform rectTransform { get { return (RectTransform)transform; } }
    }

    public class LayoutElement : UIBehaviour, ILayoutElement
    {
        public virtual bool ignoreLayout { get; set; }
        public virtual float minWidth { get; set; } = -1;
        public virtual float minHeight { get; set; } = -1;
        public virtual float preferredWidth { get; set; } = -1;
        public virtual float preferredHeight { get; set; } = -1;
        public virtual float flexibleWidth { get; set; } = -1;
        public virtual float flexibleHeight { get; set; } = -1;
        public virtual int layoutPriority { get; set; } = 1;
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
    }

    /// <summary>Layout values of an element: the highest-priority ILayoutElement that sets the value.</summary>
    public static class LayoutUtility
    {
        private static float Get(RectTransform rect, Func<ILayoutElement, float> property, float defaultValue)
        {
            if (rect == null) return 0f;
            float result = defaultValue;
            int priority = int.MinValue;
            foreach (var e in rect.GetComponents<ILayoutElement>())
            {
                if (e is LayoutElement le && le.ignoreLayout) continue;
                float v = property(e);
                if (v < 0f) continue;
                if (e.layoutPriority > priority || (e.layoutPriority == priority && v > result))
                {
                    result = v;
                    priority = e.layoutPriority;
                }
            }
            return result;
        }
        public static float GetMinWidth(RectTransform rect) { return Get(rect, e => e.minWidth, 0); }
        public static float GetPreferredWidth(RectTransform rect) { return Math.Max(GetMinWidth(rect), Get(rect, e => e.preferredWidth, 0)); }
        public static float GetFlexibleWidth(RectTransform rect) { return Get(rect, e => e.flexibleWidth, 0); }
        public static float GetMinHeight(RectTransform rect) { return Get(rect, e => e.minHeight, 0); }
        public static float GetPreferredHeight(RectTransform rect) { return Math.Max(GetMinHeight(rect), Get(rect, e => e.preferredHeight, 0)); }
        public static float GetFlexibleHeight(RectTransform rect) { return Get(rect, e => e.flexibleHeight, 0); }
        public static float GetMinSize(RectTransform rect, int axis) { return axis == 0 ? GetMinWidth(rect) : GetMinHeight(rect); }
        public static float GetPreferredSize(RectTransform rect, int axis) { return axis == 0 ? GetPreferredWidth(rect) : GetPreferredHeight(rect); }
        public static float GetFlexibleSize(RectTransform rect, int axis) { return axis == 0 ? GetFlexibleWidth(rect) : GetFlexibleHeight(rect); }
    }

    public abstract class LayoutGroup : UIBehaviour, ILayoutElement, ILayoutGroup
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
        protected RectTransform rectTransform { get { return (RectTransform)transform; } }
        protected List<RectTransform> rectChildren
        {
            get
            {
                var list = new List<RectTransform>();
                foreach (Transform t in transform)
                    if (t is RectTransform rt && t.gameObject.activeInHierarchy && !(t.GetComponent<LayoutElement>()?.ignoreLayout ?? false)) list.Add(rt);
                return list;
            }
        }
        public virtual void CalculateLayoutInputHorizontal() { }
        public abstract void CalculateLayoutInputVertical();
        public virtual float minWidth { get { return padding.horizontal; } }
        public virtual float preferredWidth { get { return padding.horizontal; } }
        public virtual float flexibleWidth { get { return -1; } }
        public virtual float minHeight { get { return padding.vertical; } }
        public virtual float preferredHeight { get { return padding.vertical; } }
        public virtual float flexibleHeight { get { return -1; } }
        public virtual int layoutPriority { get { return 0; } }
        public abstract void SetLayoutHorizontal();
        public abstract void SetLayoutVertical();
    }

    /// <summary>Stacks the children along one axis with the spacing and padding (child sizes are kept).</summary>
    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        protected abstract int Axis { get; }

        private float Total(int axis)
        {
            var kids = rectChildren;
            float pad = axis == 0 ? padding.horizontal : padding.vertical;
            if (axis == Axis) return pad + kids.Sum(k => LayoutUtility.GetPreferredSize(k, axis)) + spacing * Math.Max(0, kids.Count - 1);
            return pad + (kids.Count == 0 ? 0 : kids.Max(k => LayoutUtility.GetPreferredSize(k, axis)));
        }
        public override float preferredWidth { get { return Total(0); } }
        public override float preferredHeight { get { return Total(1); } }
        public override void CalculateLayoutInputVertical() { }
        public override void SetLayoutHorizontal() { Place(0); }
        public override void SetLayoutVertical() { Place(1); }
        /// <summary>
        /// childAlignment and the control and force-expand flags have no effect here; Unity's
        /// layout groups use them to size and align the children.
        /// </summary>
        private void Place(int axis)
        {
            if (axis != Axis) return;
            float pos = axis == 0 ? padding.left : padding.top;
            foreach (var k in rectChildren)
            {
                float size = LayoutUtility.GetPreferredSize(k, axis);
                Vector2 ap = k.anchoredPosition;
                ap[axis] = axis == 0 ? pos + size * k.pivot.x : -(pos + size * (1f - k.pivot.y));
                k.anchoredPosition = ap;
                pos += size + spacing;
            }
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { protected override int Axis { get { return 0; } } }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { protected override int Axis { get { return 1; } } }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Corner { UpperLeft, UpperRight, LowerLeft, LowerRight }
        public enum Axis { Horizontal, Vertical }
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        public Vector2 cellSize { get; set; } = new Vector2(100, 100);
        public Vector2 spacing { get; set; }
        public Corner startCorner { get; set; }
        public Axis startAxis { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;
        /// <summary>
        /// The grid does nothing here: children keep their places; Unity arranges them in cells by
        /// cellSize, spacing, corner and constraint.
        /// </summary>
        public override void CalculateLayoutInputVertical() { }
        public override void SetLayoutHorizontal() { }
        public override void SetLayoutVertical() { }
    }

    public class ContentSizeFitter : UIBehaviour, ILayoutSelfController
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
        public virtual void SetLayoutHorizontal() { Fit(0, horizontalFit); }
        public virtual void SetLayoutVertical() { Fit(1, verticalFit); }
        private void Fit(int axis, FitMode mode)
        {
            if (mode == FitMode.Unconstrained) return;
            var rt = (RectTransform)transform;
            float size = mode == FitMode.MinSize ? LayoutUtility.GetMinSize(rt, axis) : LayoutUtility.GetPreferredSize(rt, axis);
            rt.SetSizeWithCurrentAnchors((RectTransform.Axis)axis, size);
        }
    }

    public class AspectRatioFitter : UIBehaviour
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }
        /// <summary>
        /// Has no effect here; Unity resizes the rect to keep the aspect ratio.
        /// </summary>
        public AspectMode aspectMode { get; set; }
        public float aspectRatio { get; set; } = 1f;
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        public ScaleMode uiScaleMode { get; set; }
        /// <summary>
        /// Nothing here changes Canvas.scaleFactor; Unity's scaler sets it from the screen size and
        /// these settings.
        /// </summary>
        public float scaleFactor { get; set; } = 1f;
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
        public float referencePixelsPerUnit { get; set; } = 100f;
    }

    public class GraphicRaycaster : BaseRaycaster
    {
        public bool ignoreReversedGraphics { get; set; } = true;
        public override Camera eventCamera
        {
            get
            {
                var canvas = GetComponent<Canvas>();
                return canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            }
        }
        /// <summary>Hits the raycast-target graphics under this canvas whose rect holds the pointer.</summary>
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            // Neither ignoreReversedGraphics nor CanvasGroup blocksRaycasts is applied here, and
            // depth is the sibling index; Unity uses the graphic's canvas depth and sorts hits by
            // it.
            foreach (var g in GetComponentsInChildren<Graphic>())
            {
                if (!g.raycastTarget || !g.isActiveAndEnabled) continue;
                if (!RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, eventData.position, eventCamera)) continue;
                resultAppendList.Add(new RaycastResult { gameObject = g.gameObject, module = this, depth = g.depth, screenPosition = eventData.position });
            }
        }
    }

    public abstract class BaseMeshEffect : UIBehaviour
    {
        protected Graphic graphic { get { return GetComponent<Graphic>(); } }
        public abstract void ModifyMesh(VertexHelper vh);
    }

    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0, 0, 0, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1, -1);
        public bool useGraphicAlpha { get; set; } = true;
        /// <summary>
        /// Adds nothing to the mesh, here or in Outline; Unity's Shadow adds an offset copy of the
        /// vertices, and Outline adds four copies.
        /// </summary>
        public override void ModifyMesh(VertexHelper vh) { }
    }

    public class Outline : Shadow { }

    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            // No CalculateLayoutInput methods run, and each controller is set horizontally then
            // vertically in turn; Unity first computes inputs bottom-up, then sets every
            // horizontal layout and then every vertical one, parents first.
            foreach (var c in layoutRoot.GetComponentsInChildren<ILayoutController>())
            {
                c.SetLayoutHorizontal();
                c.SetLayoutVertical();
            }
        }
        /// <summary>
        /// Does nothing here; Unity queues the layout root for a rebuild.
        /// </summary>
        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }

    public class Dropdown : Selectable, IPointerClickHandler, ISubmitHandler, ICancelHandler
    {
        [Serializable]
        public class OptionData
        {
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
            public OptionData(Sprite image) { this.image = image; }
            public OptionData(string text, Sprite image) { this.text = text; this.image = image; }
            public string text { get; set; }
            public Sprite image { get; set; }
        }

        [Serializable]
        public class DropdownEvent : UnityEvent<int> { }

        private List<OptionData> optionsValue = new List<OptionData>();
        private int valueField;

        public RectTransform template { get; set; }
        public Text captionText { get; set; }
        public Image captionImage { get; set; }
        public Text itemText { get; set; }
        public Image itemImage { get; set; }
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();
        public List<OptionData> options { get { return optionsValue; } set { optionsValue = value ?? new List<OptionData>(); RefreshShownValue(); } }
        public bool IsExpanded { get; private set; }

        // The viewer's fork: the expanded state and interactability as overridable properties, and
        // whether the current click lies outside the dropdown (no pointer here: while it is expanded
        // every click the code reports counts as outside).
        public virtual bool Expanded { get { return IsExpanded; } set { if (value) Show(); else Hide(); } }
        public virtual bool Interactable { get { return interactable; } set { interactable = value; if (!value) Hide(); } }
        protected virtual bool IsExternalClick { get { return IsExpanded; } }

        public int value { get { return valueField; } set { Set(value, true); } }
        public void SetValueWithoutNotify(int input) { Set(input, false); }
        private void Set(int input, bool sendCallback)
        {
            int v = optionsValue.Count == 0 ? 0 : Mathf.Clamp(input, 0, optionsValue.Count - 1);
            if (v == valueField) return;
            valueField = v;
            RefreshShownValue();
            if (sendCallback) onValueChanged.Invoke(v);
        }

        public void RefreshShownValue()
        {
            var data = optionsValue.Count > 0 && valueField < optionsValue.Count ? optionsValue[valueField] : null;
            if (captionText != null) captionText.text = data != null ? data.text ?? string.Empty : string.Empty;
            if (captionImage != null) { captionImage.sprite = data?.image; captionImage.enabled = captionImage.sprite != null; }
        }
        public void AddOptions(List<OptionData> options) { optionsValue.AddRange(options); RefreshShownValue(); }
        public void AddOptions(List<string> options) { optionsValue.AddRange(options.Select(o => new OptionData(o))); RefreshShownValue(); }
        public void AddOptions(List<Sprite> options) { optionsValue.AddRange(options.Select(o => new OptionData(o))); RefreshShownValue(); }
        public void ClearOptions() { optionsValue.Clear(); valueField = 0; RefreshShownValue(); }
        /// <summary>
        /// Only the flag changes; Unity's Show also builds the option list from the template.
        /// </summary>
        public void Show() { if (IsActive() && IsInteractable()) IsExpanded = true; }
        public void Hide() { IsExpanded = false; }
        public virtual void OnPointerClick(PointerEventData eventData) { Show(); }
        public virtual void OnSubmit(BaseEventData eventData) { Show(); }
        public virtual void OnCancel(BaseEventData eventData) { Hide(); }
    }

    /// <summary>
    /// The viewer's forked InputField: the text and caret state with its events, plus the static hooks
    /// through which the spell checker marks wrong words, shows its menu and maps caret positions.
    /// </summary>
    public class InputField : Selectable, IUpdateSelectedHandler, IPointerClickHandler, ISubmitHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum InputType { Standard, AutoCorrect, Password }
        public enum CharacterValidation { None, Integer, Decimal, Alphanumeric, Name, EmailAddress }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }

        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        [Serializable]
        public class SubmitEvent : UnityEvent<string> { }
        [Serializable]
        public class OnChangeEvent : UnityEvent<string> { }

        /// <summary>The state of the text being edited that the spell checker compares between calls.</summary>
        public struct ParamsOfEditedText
        {
            public string text;
            public int caretPosition;
            public float modificationTime;
        }

        public delegate Color SpellCheckerMenuVisualizerDelegate(Vector2 position, float lineHeight, string word, Action<string> answer);
        public delegate ICollection<RangeInt> IncorrectedWordDeterminerDelegate(ParamsOfEditedText currentParams, ref ParamsOfEditedText cachedParams, ICollection<RangeInt> previousIncorrectedWordIndexes);
        public delegate string IncorrectWordsHighlighterDelegate(string text, int indexOffset, ICollection<RangeInt> incorrectedWords);
        public delegate int HighlightedText2PlaneTextConverterDelegate(string text, int highlightedTextPos);
        public delegate int CursorCorrectorDelegate(int planeTextCursorPosition, int fromIndex, ICollection<RangeInt> incorrectedWordIndexes);

        public static event SpellCheckerMenuVisualizerDelegate SpellCheckerMenuVisualizer;
        public static event Action ContextMenuHider;
        public static event IncorrectedWordDeterminerDelegate IncorrectedWordDeterminer;
        public static IncorrectWordsHighlighterDelegate IncorrectWordsHighlighter;
        public static HighlightedText2PlaneTextConverterDelegate HighlightedText2PlaneTextConverter;
        public static CursorCorrectorDelegate CursorCorrector;
        public static Func<bool> SpellCheckerAviabilityDeterminer;

        private string textValue = string.Empty;
        private ParamsOfEditedText cachedParams;
        private ICollection<RangeInt> incorrectWords = new List<RangeInt>();

        public Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public ContentType contentType { get; set; }
        public InputType inputType { get; set; }
        public LineType lineType { get; set; }
        public CharacterValidation characterValidation { get; set; }
        public TouchScreenKeyboardType keyboardType { get; set; }
        public int characterLimit { get; set; }
        public char asteriskChar { get; set; } = '*';
        public float caretBlinkRate { get; set; } = 0.85f;
        public int caretWidth { get; set; } = 1;
        public Color caretColor { get; set; } = Color.black;
        public Color selectionColor { get; set; } = new Color(0.66f, 0.8f, 1f, 0.75f);
        public bool readOnly { get; set; }
        public bool shouldHideMobileInput { get; set; }
        public bool customCaretColor { get; set; }
        public bool multiLine { get { return lineType != LineType.SingleLine; } }
        public bool isFocused { get; private set; }
        public bool wasCanceled { get; private set; }
        public int caretPosition { get; set; }
        public int selectionAnchorPosition { get; set; }
        public int selectionFocusPosition { get; set; }
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public OnChangeEvent onValueChange { get { return onValueChanged; } set { onValueChanged = value; } }
        public OnValidateInput onValidateInput { get; set; }

        public string text { get { return textValue; } set { SetText(value, true); } }
        public void SetTextWithoutNotify(string input) { SetText(input, false); }

        private void SetText(string value, bool sendCallback)
        {
            value = value ?? string.Empty;
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (textValue == value) return;
            textValue = value;
            caretPosition = Math.Min(caretPosition, value.Length);
            UpdateLabel();
            if (sendCallback) onValueChanged.Invoke(textValue);
        }

        private bool SpellCheckOn { get { return SpellCheckerAviabilityDeterminer != null && SpellCheckerAviabilityDeterminer() && contentType != ContentType.Password; } }

        /// <summary>Puts the text into the label; with spell checking on, the wrong words are marked by the hooks.</summary>
        private void UpdateLabel()
        {
            if (textComponent == null) return;
            string shown = inputType == InputType.Password || contentType == ContentType.Password ? new string(asteriskChar, textValue.Length) : textValue;
            if (SpellCheckOn && IncorrectedWordDeterminer != null)
            {
                var current = new ParamsOfEditedText { text = textValue, caretPosition = caretPosition, modificationTime = Time.realtimeSinceStartup };
                incorrectWords = IncorrectedWordDeterminer(current, ref cachedParams, incorrectWords) ?? new List<RangeInt>();
                if (IncorrectWordsHighlighter != null && incorrectWords.Count > 0) shown = IncorrectWordsHighlighter(shown, 0, incorrectWords);
            }
            textComponent.text = shown;
            if (placeholder != null) placeholder.enabled = textValue.Length == 0;
        }

        /// <summary>Caret position in the plain text for a position in the label (which may hold highlight marks).</summary>
        public int PlainTextPosition(int labelPosition)
        {
            if (SpellCheckOn && HighlightedText2PlaneTextConverter != null && textComponent != null)
                return HighlightedText2PlaneTextConverter(textComponent.text, labelPosition);
            return labelPosition;
        }

        /// <summary>Opens the spell checker's menu for the word at the caret; the chosen word replaces it.</summary>
        public bool ShowSpellMenuAtCaret(Vector2 position, float lineHeight)
        {
            if (!SpellCheckOn || SpellCheckerMenuVisualizer == null) return false;
            foreach (var range in incorrectWords)
            {
                if (caretPosition < range.start || caretPosition > range.end) continue;
                string word = textValue.Substring(range.start, range.length);
                var r = range;
                SpellCheckerMenuVisualizer(position, lineHeight, word, answer =>
                {
                    text = textValue.Substring(0, r.start) + answer + textValue.Substring(r.end);
                    caretPosition = CursorCorrector != null ? CursorCorrector(r.start + answer.Length, 0, incorrectWords) : r.start + answer.Length;
                });
                return true;
            }
            return false;
        }

        /// <summary>
        /// Focus is taken at once here; Unity defers activation to the next update and may open the
        /// touch keyboard.
        /// </summary>
        public void ActivateInputField() { isFocused = true; wasCanceled = false; }
        public void DeactivateInputField()
        {
            if (!isFocused) return;
            isFocused = false;
            ContextMenuHider?.Invoke();
            onEndEdit.Invoke(textValue);
        }
        /// <summary>
        /// The shift flag is ignored and the selection is left as it is; with shift, Unity extends
        /// the selection instead of moving the caret.
        /// </summary>
        public void MoveTextEnd(bool shift) { caretPosition = textValue.Length; }
        public void MoveTextStart(bool shift) { caretPosition = 0; }
        public void ForceLabelUpdate() { UpdateLabel(); }
        /// <summary>
        /// Only Backspace and typed characters are handled; Unity's ProcessEvent also handles
        /// Delete, arrow keys, Enter, selection and clipboard.
        /// </summary>
        public void ProcessEvent(Event e)
        {
            if (readOnly || e == null || e.type != EventType.KeyDown) return;
            if (e.keyCode == KeyCode.Backspace && caretPosition > 0)
            {
                int at = caretPosition - 1;
                text = textValue.Remove(at, 1);
                caretPosition = at;
            }
            else if (e.character != '\0' && (e.character != '\n' || multiLine))
            {
                char c = onValidateInput != null ? onValidateInput(textValue, caretPosition, e.character) : e.character;
                if (c == '\0') return;
                int at = Math.Min(caretPosition, textValue.Length);
                text = textValue.Insert(at, c.ToString());
                caretPosition = Math.Min(at + 1, textValue.Length);
            }
        }
        /// <summary>
        /// Does nothing here; Unity processes the queued keyboard events here while the field is
        /// focused.
        /// </summary>
        public virtual void OnUpdateSelected(BaseEventData eventData) { }
        public virtual void OnPointerClick(PointerEventData eventData) { ActivateInputField(); }
        public virtual void OnSubmit(BaseEventData eventData) { ActivateInputField(); }
        public override void OnDeselect(BaseEventData eventData) { DeactivateInputField(); base.OnDeselect(eventData); }
    }
}

namespace UnityEngine
{
    public enum TouchScreenKeyboardType { Default, ASCIICapable, NumbersAndPunctuation, URL, NumberPad, PhonePad, NamePhonePad, EmailAddress }
}
