// Stand-in for the Unity engine's immediate-mode GUI, editor attributes and XR settings (UnityEngine).
// Nothing is drawn and no event arrives: buttons and toggles answer as if not touched, Event.current
// carries what a caller put in it. XR has no headset here.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's IMGUI, editor attributes, scene and XR calls so that code built against
    /// them compiles and runs without an engine. Text measures are estimated from character counts,
    /// control IDs come from one process-wide counter, and state objects are cached per type and
    /// ID.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, Inherited = true)]
    public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Method | AttributeTargets.Event, Inherited = true)]
    public sealed class HideInInspector : Attribute { }
    public abstract class PropertyAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = true)]
    public class HeaderAttribute : PropertyAttribute
    {
        public readonly string header;
        public HeaderAttribute(string header) { this.header = header; }
    }
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Class | AttributeTargets.Struct, Inherited = true, AllowMultiple = true)]
    public class SpaceAttribute : PropertyAttribute
    {
        public readonly float height;
        public SpaceAttribute() { height = 8f; }
        public SpaceAttribute(float height) { this.height = height; }
    }
    [AttributeUsage(AttributeTargets.Field, Inherited = true)]
    public sealed class RangeAttribute : PropertyAttribute
    {
        public readonly float min;
        public readonly float max;
        public RangeAttribute(float min, float max) { this.min = min; this.max = max; }
    }
    [AttributeUsage(AttributeTargets.Field, Inherited = true)]
    public sealed class TooltipAttribute : PropertyAttribute
    {
        public readonly string tooltip;
        public TooltipAttribute(string tooltip) { this.tooltip = tooltip; }
    }
    [AttributeUsage(AttributeTargets.Field, Inherited = true)]
    public sealed class TextAreaAttribute : PropertyAttribute
    {
        public TextAreaAttribute() { }
        public TextAreaAttribute(int minLines, int maxLines) { }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public Type m_Type1;
        public Type m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3; }
    }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExecuteInEditMode : Attribute { }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AddComponentMenu : Attribute
    {
        public AddComponentMenu(string menuName) { }
        public AddComponentMenu(string menuName, int order) { }
    }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string menuName { get; set; }
        public string fileName { get; set; }
        public int order { get; set; }
    }
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class ContextMenu : Attribute
    {
        public ContextMenu(string itemName) { }
        public ContextMenu(string itemName, bool isValidateFunction) { }
    }
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute { }

    public interface ISerializationCallbackReceiver
    {
        void OnBeforeSerialize();
        void OnAfterDeserialize();
    }

    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8,
        DragUpdated = 9, DragPerform = 10, DragExited = 15, Ignore = 11, Used = 12, ValidateCommand = 13, ExecuteCommand = 14,
        ContextClick = 16, MouseEnterWindow = 20, MouseLeaveWindow = 21,
        [Obsolete] keyDown = 4, [Obsolete] keyUp = 5, [Obsolete] mouseDown = 0, [Obsolete] mouseUp = 1
    }

    [Flags]
    public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }

    public sealed class Event
    {
        public static Event current { get; set; }

        public Event() { }
        public Event(Event other)
        {
            type = other.type; keyCode = other.keyCode; character = other.character; modifiers = other.modifiers;
            mousePosition = other.mousePosition; delta = other.delta; button = other.button; clickCount = other.clickCount;
        }

        public EventType type { get; set; } = EventType.Layout;
        public EventType rawType { get { return type; } }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public string commandName { get; set; }
        public EventModifiers modifiers { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; }
        public bool shift { get { return (modifiers & EventModifiers.Shift) != 0; } }
        public bool control { get { return (modifiers & EventModifiers.Control) != 0; } }
        public bool alt { get { return (modifiers & EventModifiers.Alt) != 0; } }
        public bool command { get { return (modifiers & EventModifiers.Command) != 0; } }
        public bool functionKey { get { return (modifiers & EventModifiers.FunctionKey) != 0; } }
        public bool isKey { get { return type == EventType.KeyDown || type == EventType.KeyUp; } }
        public bool isMouse { get { return type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseMove || type == EventType.MouseDrag; } }
        public bool isScrollWheel { get { return type == EventType.ScrollWheel; } }
        public void Use() { type = EventType.Used; }
        /// <summary>The event's type as seen by a control (mouse events go only to the hot control while one holds the mouse).</summary>
        public EventType GetTypeForControl(int controlID)
        {
            if (GUIUtility.hotControl != 0 && GUIUtility.hotControl != controlID && (type == EventType.MouseDrag || type == EventType.MouseUp))
                return EventType.Ignore;
            return type;
        }
        /// <summary>
        /// This stub does not read modifier prefixes. A string such as "^a" or "#space" sets
        /// neither keyCode nor character. Unity's KeyboardEvent reads ^, %, # and &amp; as Control,
        /// Command, Shift and Alt.
        /// </summary>
        public static Event KeyboardEvent(string key)
        {
            var e = new Event { type = EventType.KeyDown };
            KeyCode code;
            if (Enum.TryParse(key, true, out code)) e.keyCode = code;
            else if (key.Length == 1) e.character = key[0];
            return e;
        }
        /// <summary>
        /// This stub keeps no event queue and always returns false, leaving outEvent untouched.
        /// Unity pops the next queued event into outEvent.
        /// </summary>
        public static bool PopEvent(Event outEvent) { return false; }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow, Clip }
    public enum ImagePosition { ImageLeft, ImageAbove, ImageOnly, TextOnly }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    [Serializable]
    public class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal { get { return left + right; } }
        public int vertical { get { return top + bottom; } }
        public Rect Add(Rect rect) { return new Rect(rect.x - left, rect.y - top, rect.width + horizontal, rect.height + vertical); }
        public Rect Remove(Rect rect) { return new Rect(rect.x + left, rect.y + top, rect.width - horizontal, rect.height - vertical); }
    }

    [Serializable]
    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
    }

    [Serializable]
    public sealed class GUIStyle
    {
        public static GUIStyle none { get { return new GUIStyle(); } }

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight; imagePosition = other.imagePosition; contentOffset = other.contentOffset;
            normal = other.normal; hover = other.hover; active = other.active; focused = other.focused;
            onNormal = other.onNormal; onHover = other.onHover; onActive = other.onActive; onFocused = other.onFocused;
            padding = other.padding; margin = other.margin; border = other.border; overflow = other.overflow;
        }

        public string name { get; set; }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public TextClipping clipping { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; }
        public bool stretchHeight { get; set; }
        public ImagePosition imagePosition { get; set; }
        public Vector2 contentOffset { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset overflow { get; set; } = new RectOffset();
        public float lineHeight { get { return Mathf.Round((fontSize == 0 ? 13 : fontSize) * 1.2f); } }

        /// <summary>Text measured with each glyph taken as 0.6 em (no font renderer here).</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string text = content?.text ?? string.Empty;
            int size = fontSize == 0 ? 13 : fontSize;
            int longest = 0;
            string[] lines = text.Split('\n');
            foreach (var l in lines) longest = Math.Max(longest, l.Length);
            return new Vector2(longest * size * 0.6f + padding.horizontal, lines.Length * lineHeight + padding.vertical);
        }
        public float CalcHeight(GUIContent content, float width)
        {
            string text = content?.text ?? string.Empty;
            int size = fontSize == 0 ? 13 : fontSize;
            float usable = Math.Max(1f, width - padding.horizontal);
            int lines = 0;
            foreach (var l in text.Split('\n'))
                lines += wordWrap ? Math.Max(1, (int)Math.Ceiling(l.Length * size * 0.6f / usable)) : 1;
            return lines * lineHeight + padding.vertical;
        }
        public void CalcMinMaxWidth(GUIContent content, out float minWidth, out float maxWidth)
        {
            minWidth = maxWidth = CalcSize(content).x;
        }
        public Vector2 GetCursorPixelPosition(Rect position, GUIContent content, int cursorStringIndex)
        {
            int size = fontSize == 0 ? 13 : fontSize;
            return new Vector2(position.x + padding.left + cursorStringIndex * size * 0.6f, position.y + padding.top);
        }
        public int GetCursorStringIndex(Rect position, GUIContent content, Vector2 cursorPixelPosition)
        {
            int size = fontSize == 0 ? 13 : fontSize;
            int len = content?.text?.Length ?? 0;
            return Mathf.Clamp((int)((cursorPixelPosition.x - position.x - padding.left) / (size * 0.6f)), 0, len);
        }
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }
        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }
        public void Draw(Rect position, GUIContent content, int controlID) { }
        /// <summary>
        /// This stub builds a new style that carries only the name. Unity's conversion looks the
        /// name up in the current skin.
        /// </summary>
        public static implicit operator GUIStyle(string str) { return new GUIStyle { name = str }; }
    }

    [Serializable]
    public class GUIContent
    {
        public static GUIContent none { get { return new GUIContent(""); } }
        public string text { get; set; }
        public Texture image { get; set; }
        public string tooltip { get; set; }
        public GUIContent() { text = string.Empty; }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, Texture image) { this.text = text; this.image = image; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
        public GUIContent(Texture image) { this.image = image; text = string.Empty; }
        public GUIContent(GUIContent src) { text = src.text; image = src.image; tooltip = src.tooltip; }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public Font font { get; set; }
        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle textField { get; set; } = new GUIStyle();
        public GUIStyle textArea { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle();
        public GUIStyle toggle { get; set; } = new GUIStyle();
        public GUIStyle window { get; set; } = new GUIStyle();
        public GUIStyle horizontalSlider { get; set; } = new GUIStyle();
        public GUIStyle horizontalSliderThumb { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle();
        public GUIStyle scrollView { get; set; } = new GUIStyle();
        public GUIStyle[] customStyles { get; set; } = new GUIStyle[0];
        /// <summary>
        /// This stub searches only customStyles and returns an unnamed-content style on a miss.
        /// Unity's GetStyle also finds the skin's built-in styles such as "button".
        /// </summary>
        public GUIStyle GetStyle(string styleName)
        {
            foreach (var s in customStyles) if (s.name == styleName) return s;
            return new GUIStyle { name = styleName };
        }
        public GUIStyle FindStyle(string styleName)
        {
            foreach (var s in customStyles) if (s.name == styleName) return s;
            return null;
        }
    }

    public sealed class GUILayoutOption
    {
        internal readonly string kind;
        internal readonly float value;
        internal GUILayoutOption(string kind, float value) { this.kind = kind; this.value = value; }
    }

    /// <summary>Immediate-mode GUI with no screen: nothing is drawn, nothing is clicked.</summary>
    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static GUISkin skin { get; set; } = ScriptableObject.CreateInstance<GUISkin>();
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static void Label(Rect position, string text) { }
        public static void Label(Rect position, string text, GUIStyle style) { }
        public static void Label(Rect position, GUIContent content) { }
        public static void Label(Rect position, GUIContent content, GUIStyle style) { }
        public static void Label(Rect position, Texture image) { }
        public static void Box(Rect position, string text) { }
        public static void Box(Rect position, string text, GUIStyle style) { }
        public static void Box(Rect position, GUIContent content) { }
        public static void Box(Rect position, GUIContent content, GUIStyle style) { }
        public static void Box(Rect position, Texture image) { }
        public static bool Button(Rect position, string text) { return false; }
        public static bool Button(Rect position, string text, GUIStyle style) { return false; }
        public static bool Button(Rect position, GUIContent content) { return false; }
        public static bool Button(Rect position, GUIContent content, GUIStyle style) { return false; }
        public static bool Button(Rect position, Texture image) { return false; }
        public static bool Button(Rect position, Texture image, GUIStyle style) { return false; }
        public static bool Toggle(Rect position, bool value, string text) { return value; }
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) { return value; }
        public static string TextField(Rect position, string text) { return text; }
        public static string TextField(Rect position, string text, GUIStyle style) { return text; }
        public static string TextArea(Rect position, string text) { return text; }
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) { return value; }
        public static float VerticalSlider(Rect position, float value, float topValue, float bottomValue) { return value; }
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
        public static void BeginGroup(Rect position) { }
        public static void BeginGroup(Rect position, GUIStyle style) { }
        public static void EndGroup() { }
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) { return scrollPosition; }
        public static void EndScrollView() { }
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) { return clientRect; }
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) { return clientRect; }
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content) { return clientRect; }
        public static void DragWindow() { }
        public static void DragWindow(Rect position) { }
        public static void BringWindowToFront(int windowID) { }
        public static void FocusControl(string name) { }
        public static void SetNextControlName(string name) { }
        /// <summary>
        /// This stub always returns an empty string, whatever SetNextControlName or FocusControl
        /// were given.
        /// </summary>
        public static string GetNameOfFocusedControl() { return string.Empty; }
        public static void FocusWindow(int windowID) { }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) { return new GUILayoutOption("width", width); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption("height", height); }
        public static GUILayoutOption MinWidth(float w) { return new GUILayoutOption("minWidth", w); }
        public static GUILayoutOption MaxWidth(float w) { return new GUILayoutOption("maxWidth", w); }
        public static GUILayoutOption MinHeight(float h) { return new GUILayoutOption("minHeight", h); }
        public static GUILayoutOption MaxHeight(float h) { return new GUILayoutOption("maxHeight", h); }
        public static GUILayoutOption ExpandWidth(bool expand) { return new GUILayoutOption("expandWidth", expand ? 1 : 0); }
        public static GUILayoutOption ExpandHeight(bool expand) { return new GUILayoutOption("expandHeight", expand ? 1 : 0); }

        public static void Label(string text, params GUILayoutOption[] options) { }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { }
        public static void Label(GUIContent content, params GUILayoutOption[] options) { }
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) { }
        public static void Label(Texture image, params GUILayoutOption[] options) { }
        public static void Box(string text, params GUILayoutOption[] options) { }
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) { }
        public static void Box(Texture image, params GUILayoutOption[] options) { }
        public static void Box(GUIContent content, params GUILayoutOption[] options) { }
        public static void Box(GUIContent content, GUIStyle style, params GUILayoutOption[] options) { }
        public static bool Button(string text, params GUILayoutOption[] options) { return false; }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { return false; }
        public static bool Button(Texture image, params GUILayoutOption[] options) { return false; }
        public static bool Button(GUIContent content, params GUILayoutOption[] options) { return false; }
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) { return false; }
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) { return value; }
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) { return value; }
        public static bool Toggle(bool value, Texture image, GUIStyle style, params GUILayoutOption[] options) { return value; }
        public static string TextField(string text, params GUILayoutOption[] options) { return text; }
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) { return text; }
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) { return value; }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void BeginVertical(string text, GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginArea(Rect screenRect) { }
        public static void BeginArea(Rect screenRect, GUIStyle style) { }
        public static void EndArea() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { return scrollPosition; }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options) { return scrollPosition; }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options) { return scrollPosition; }
        public static void EndScrollView() { }
    }

    public enum FocusType { Passive = 2, Keyboard = 1 }

    public static class GUIUtility
    {
        private static int nextControlId = 1;
        private static readonly Dictionary<KeyValuePair<Type, int>, object> stateObjects = new Dictionary<KeyValuePair<Type, int>, object>();
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }
        /// <summary>The clipboard of this process (no system clipboard is reached).</summary>
        public static string systemCopyBuffer { get; set; } = string.Empty;
        /// <summary>
        /// This stub ignores the hint, focus and rect, and the counter never resets. The same
        /// control therefore gets a new ID on every call, and GetStateObject then makes a fresh
        /// object each time. Unity repeats IDs for the same call order within a frame.
        /// </summary>
        public static int GetControlID(FocusType focus) { return nextControlId++; }
        public static int GetControlID(int hint, FocusType focus) { return nextControlId++; }
        public static int GetControlID(FocusType focus, Rect position) { return nextControlId++; }
        public static object GetStateObject(Type t, int controlID)
        {
            var key = new KeyValuePair<Type, int>(t, controlID);
            object o;
            if (!stateObjects.TryGetValue(key, out o)) { o = Activator.CreateInstance(t); stateObjects[key] = o; }
            return o;
        }
        /// <summary>
        /// This stub returns the point unchanged, and ScreenToGUIPoint does the same. Unity applies
        /// GUI.matrix and the current group and window offsets.
        /// </summary>
        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) { return guiPoint; }
        public static Vector2 ScreenToGUIPoint(Vector2 screenPoint) { return screenPoint; }
        /// <summary>
        /// This stub does nothing, so code after the call keeps running. Unity throws
        /// ExitGUIException to abort the current GUI pass.
        /// </summary>
        public static void ExitGUI() { }
    }

    /// <summary>Text editor state of the immediate-mode GUI (used by text fields).</summary>
    public class TextEditor
    {
        public string text { get; set; } = string.Empty;
        public int cursorIndex { get; set; }
        public int selectIndex { get; set; }
        /// <summary>Where the caret is drawn, in the control's pixels (no text is laid out here: stays where it is set).</summary>
        public Vector2 graphicalCursorPos;
        public void SelectAll() { selectIndex = 0; cursorIndex = text.Length; }
        /// <summary>
        /// This stub copies the whole text. Unity copies only the selected range.
        /// </summary>
        public void Copy() { GUIUtility.systemCopyBuffer = text; }
        /// <summary>
        /// This stub appends the buffer to the end of the text and returns true even when the
        /// buffer is empty. Unity inserts at the cursor, replaces any selection, and reports
        /// whether anything was pasted.
        /// </summary>
        public bool Paste() { text += GUIUtility.systemCopyBuffer; return true; }
    }
}

namespace UnityEngine.XR
{
    /// <summary>No headset here: XR is off and loads no device.</summary>
    public static class XRSettings
    {
        public static bool enabled { get; set; }
        public static string loadedDeviceName { get; private set; } = string.Empty;
        public static string[] supportedDevices { get { return new string[0]; } }
        public static float eyeTextureResolutionScale { get; set; } = 1f;
        public static bool isDeviceActive { get { return false; } }
        /// <summary>
        /// This stub loads nothing, so loadedDeviceName stays empty and isDeviceActive stays false.
        /// Unity loads the named device on the next frame.
        /// </summary>
        public static void LoadDeviceByName(string deviceName) { }
        public static void LoadDeviceByName(string[] prioritizedDeviceNameList) { }
    }

    public static class XRDevice
    {
        public static bool isPresent { get { return false; } }
        public static string model { get { return string.Empty; } }
    }

    public enum XRNode { LeftEye, RightEye, CenterEye, Head, LeftHand, RightHand }

    public static class InputTracking
    {
        public static void Recenter() { }
        /// <summary>
        /// This stub always returns zero here and identity from GetLocalRotation, for every node.
        /// </summary>
        public static Vector3 GetLocalPosition(XRNode node) { return Vector3.zero; }
        public static Quaternion GetLocalRotation(XRNode node) { return Quaternion.identity; }
    }
}

namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class FormerlySerializedAsAttribute : Attribute
    {
        public FormerlySerializedAsAttribute(string oldName) { this.oldName = oldName; }
        public string oldName { get; private set; }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; set; }
        public bool isLoaded { get { return true; } }
    }

    public static class SceneManager
    {
        /// <summary>
        /// This stub always returns a new scene named "Main" whose isLoaded is true. LoadScene
        /// changes nothing.
        /// </summary>
        public static Scene GetActiveScene() { return new Scene { name = "Main" }; }
        public static void LoadScene(string sceneName) { }
        public static void LoadScene(int sceneBuildIndex) { }
    }
}

namespace AOT
{
    /// <summary>Marks a static method that native code calls back (no effect under this runtime).</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class MonoPInvokeCallbackAttribute : Attribute
    {
        public MonoPInvokeCallbackAttribute(Type type) { }
    }
}
