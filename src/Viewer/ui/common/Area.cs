/*
 * Turns an iGUI container into a clickable, hotkey-aware region with its own GUI control id. On
 * each GUI event, beforeDrawItems opens an optional clip group and calls customDraw, which filters
 * the event and passes it to EventDispatcher. EventDispatcher does not act on input itself: it
 * queues hotkeys with HotkeysController and presses or releases with LayoutManager. ProcessEvent
 * routes key presses to ProcessKeyDown and mouse events to ProcessClick, which raise the click,
 * detailed-click or double-click events. Passive and Blocked together decide Active, and the
 * accessibility callback pushes that state to child Areas as Blocked.
 */
using System;
using System.Linq;
using aux;
using iGUI;
using UnityEngine;
using vim;

namespace ui.common
{
  [ExecuteInEditMode]
  public partial class Area : iGUICustomContainer, ui6.IInteractable
  {
    private partial class HotKeyWrapper : IHotKeyAction
    {
      private readonly Area holder;
      public KeyCode      keyDown { get; private set; }

      public HotKeyWrapper(Area holder, KeyCode keyDown)
      {
        this.holder = holder;
        this.keyDown = keyDown;
      }

      /// <summary>
      /// Called for the queued hotkey; the event goes back into the owning Area's ProcessEvent and
      /// from there to ProcessKeyDown.
      /// </summary>
      public void Invoke(EventWrapper e)
      {
        holder.ProcessEvent(e);
      }

      public override string ToString()
      {
        return string.Format("name: {0}, priority: {1}", holder.FullName, Priority);
      }
    }

    /// <summary>
    /// Seed for GUIUtility.GetControlID, set in Awake from the hash of a new GUID so that each
    /// instance asks with its own hint.
    /// </summary>
    protected int hint;
    private string _fullName;

    /// <summary>
    /// Primary and alternative hotkeys, each paired with its own modifier list; KeyCode.None turns
    /// either one off.
    /// </summary>
    [SerializeField] public KeyCode hotKey;
    [SerializeField] protected KeyCode alternativelyHotKey;

    [SerializeField]
    protected EventModifiers[] modifierKeys;

    [SerializeField]
    protected EventModifiers[] alternativelyModifierKeys;

    [SerializeField]
    private bool _passive = false;

    private bool _blocked = false;

    [SerializeField]
    private bool clipChildren;

    /// <summary>
    /// Makes the area capture presses inside its rect even when no click handler is subscribed.
    /// </summary>
    [SerializeField]
    private bool isModal = false;

    /// <summary>
    /// Time of the last single click or hotkey press; a click within clickBetweenTime (0.3 s) of it
    /// counts as a double click.
    /// </summary>
    float lastClickTime;
    const float clickBetweenTime = 0.3f;
    /// <summary>
    /// When true, the click fires on MouseDown; otherwise it fires on MouseUp, and only for a press
    /// that began inside the rect.
    /// </summary>
    [SerializeField] private bool ProccessCkickOnMouseDown = false;
    /// <summary>
    /// Static, so shared by every Area: it is set when a click was handled on MouseDown, which
    /// stops the next MouseUp in any Area from queuing another click, and it is cleared on each
    /// MouseDown.
    /// </summary>
    private static bool WasLastMouseDownEventProcessed = false;
    /// <summary>
    /// Absolute position of the area at the press; ProcessEvent drops the MouseUp click if the area
    /// has moved since then.
    /// </summary>
    Vector2 elementPositionOnMouseDown = Vector2.zero;
    /// <summary>
    /// Press position when the press began inside the rect, otherwise zero; used by the MouseUp
    /// inside check and by the 30-unit touch tolerance.
    /// </summary>
    Vector2 downEventMousePosition = Vector2.zero;
    protected virtual int GenerateId()
    {
      var focus = !IsClicksHandlerPresent && !isModal ? FocusType.Passive : FocusType.Passive;
      return GUIUtility.GetControlID(hint, focus);
    }

    private int _id = -1;

    public virtual int Id
    {
      get { 
        return _id;
      }
      protected set
      {
        if (_id == value) {
          return;
        }
        var prevId = _id;
        _id = value;
        // IdChanged receives (previous, new) and fires only for a new positive id; setting an
        // equal value returns early.
        if( _id > 0) {
          if( null != IdChanged) {
            IdChanged(prevId, value);
          }
        }
      }
    }
    public event Action<int, int> IdChanged;

    public string FullName
    {
      // Cached on first use, and recomputed on each access while the result is null or empty.
      get { return string.IsNullOrEmpty(_fullName) ? _fullName = this.FullName() : _fullName; }
    }

    public bool Visible
    {
      get { return this.IsVisible(); }
    }

    public bool IsHotControl
    {
      get { return Singleton<FocusManager>.Instance.HotControl == Id; }
    }

    void customDraw()
    {
      // While UIHelper.IgnoreInput is set, every input event is consumed here so no control reacts
      // to it; Layout and Repaint still pass through.
      if( UIHelper.IgnoreInput && e.type != EventType.Layout && e.type != EventType.Repaint && e.type != EventType.Used) {
        e.Use();
      }
      if (!Visible) {
        return;
      }

      var eventTypeForControl = e.GetTypeForControl(Id);

      // Inactive areas still receive Repaint, but no input.
      if (!Active && eventTypeForControl != EventType.Repaint) {
        return;
      }

      EventDispatcher(eventTypeForControl);
    }

    protected virtual void Awake()
    {
      // Whenever the accessibility callback fires, child Areas become Blocked while this area is
      // inactive. All stops at the first child that is not an Area, so children after it are not
      // visited.
      changeAccessibilityCallback += _ => items.All(element => {
        var area = element as Area;
        if( area == null) {
          return false;
        }
        area.Blocked = !Active;
        return true;
      } );

      hint = System.Guid.NewGuid().GetHashCode();
      Id = GenerateId();
    }

    protected virtual void Start()
    {
    }

    protected virtual void OnDestroy()
    {
    }

    /// <summary>
    /// Example: modifierKeys {Control, Shift} with S, plus an alternative F1 with no modifiers,
    /// give "Control+Shift+S, F1"; if both keys are None the result is an empty string.
    /// </summary>
    public string GetHotKeysString()
    {
      var keys = string.Empty;      
      if (hotKey != KeyCode.None) {
        foreach (EventModifiers key in modifierKeys) {
          keys += key + "+";
        }
        keys += hotKey;        
      }
      if (alternativelyHotKey != KeyCode.None) {
        if (!string.IsNullOrEmpty(keys)) {
          keys += ", ";
        }
        foreach (EventModifiers key in alternativelyModifierKeys) {
          keys += key + "+";
        }
        keys += alternativelyHotKey;
      }
      return keys;
    }
    

    public void RemoveHotkeys()
    {
      hotKey = KeyCode.None;
      alternativelyHotKey = KeyCode.None;
      // Empty arrays rather than null, because GetHotKeysString iterates these lists and
      // ModifierActive counts them.
      modifierKeys = new EventModifiers[0];
      alternativelyModifierKeys = new EventModifiers[0];
    }

    bool ModifierActive( EventModifiers activeModifiers, KeyCode keyCode )
    {
      // Unity adds FunctionKey for arrows, F-keys and similar keys; dropping it lets those keys
      // match the same way as other keys.
      if( activeModifiers.Has( EventModifiers.FunctionKey )) {
        activeModifiers = activeModifiers.Remove(EventModifiers.FunctionKey);
      }
      var modifiers = modifierKeys;
      var alternativelyModifiers = alternativelyModifierKeys;
      // An empty list means no modifiers; the single zero entry keeps GenerateKeyFromList, which
      // reads mods[0], from failing.
      if (modifierKeys.Count() == 0) {
        modifiers = new EventModifiers[1] { 0 };
      }
      if (alternativelyModifierKeys.Count() == 0) {
        alternativelyModifiers = new EventModifiers[1] { 0 };
      }
            
      var modifierValue = GenerateKeyFromList(modifiers);
      var alternativelyModifierValue = GenerateKeyFromList(alternativelyModifiers);
            
      // Command is dropped from the configured combinations only, not from the modifiers that are
      // actually held.
      if (modifierValue.Has(EventModifiers.Command)) {
        modifierValue = modifierValue.Remove(EventModifiers.Command);
      }
            
      if (alternativelyModifierValue.Has(EventModifiers.Command)) {
        alternativelyModifierValue = alternativelyModifierValue.Remove(EventModifiers.Command);
      }

      // True when either pair matches: its OR-ed modifiers are compared with the held ones through
      // Is, and its key is compared with the event's keyCode.
      if (modifierValue.Is(activeModifiers) && hotKey == e.keyCode ||
          alternativelyModifierValue.Is(activeModifiers) && alternativelyHotKey == e.keyCode) {
        return true;
      }
      
      return false;
    }
    
    /// <summary>
    /// ORs all the flags together, so {Control, Shift} gives Control|Shift; the array needs at
    /// least one element.
    /// </summary>
    EventModifiers GenerateKeyFromList(EventModifiers[] mods)
    {
      var modifierKey = mods[0];
      if (mods.Count() > 1) {
        for (var i = 1; i < mods.Count(); ++i) {
          var modifier = mods[i];
          modifierKey |= modifier;
        }
      }
      return modifierKey;
    }

    public virtual bool Interactable
    {
      get { return !Passive; }
      set { Passive = !value;}
    }
    
    public virtual bool Passive
    {
      private get { return _passive; }
      set {
        if (_passive == value) {
          return;
        }            
        _passive = value;
        // Fires with the new Active value every time the flag is set, but on clearing only if the
        // other flag is also clear, that is, when the area has just become active.
        if (Active == !value && changeAccessibilityCallback != null) {
          changeAccessibilityCallback(Active);
        }
      }
    }

    public virtual bool Blocked
    {
      private get { return _blocked; }
      set
      {
        if (_blocked == value) {
          return;
        }
        _blocked = value;
        if (Active == !value && changeAccessibilityCallback != null) {
          changeAccessibilityCallback(Active);
        }
      }
    }

    public virtual bool Active
    {
      get { return !(Passive || Blocked); }
    }

    protected override void beforeDrawItems()
    {
      // Both this method and afterDrawItems read clipChildren, so it must stay unchanged during a
      // pass or BeginGroup and EndGroup fall out of pair.
      if( clipChildren) {
        GUI.BeginGroup( rect);
      }
      customDraw();
    }

    protected override void afterDrawItems()
    {
      if( clipChildren) {
        GUI.EndGroup();
      }
    }

    public event Action OnRectWillRefresh;
    public event Action OnRectDidRefresh;

    [ContextMenu("RefreshRect")]
    public override void refreshRect()
    {
      // Order of steps: OnRectWillRefresh, then the area's own rect, then children are fetched and
      // initialised, then OnRectDidRefresh, which AutoMarginController listens to.
      if( null != OnRectWillRefresh) {
        OnRectWillRefresh();
      }
      refreshRectSelf();
      base.fetchItems(ignoreDisabledElements);
      beforeInitItems();
      initItems();
      afterInit();
      afterInitItems();
      afterInit();
      if (null != OnRectDidRefresh) {
        OnRectDidRefresh();
      }
    }

    public void refreshRectSelf()
    {
      // The scaled centre at first uses the origin as pivot; non-static rects are then rescaled
      // around the centre of the root rect shifted by the scroll offset, when a root is set.
      rect = this.generateRect(containerRect, positionAndSize);
      m_center = getRectCenter(rect);

      var realDpiScale = root != null ? root.dpiScale : 1.0f;

      scaledRect  = rect.scaleRect(Vector2.zero, realDpiScale);
      scaledCenter = m_center.scalePoint(Vector2.zero, realDpiScale);

      if (isRectStatic || root == null)
      {
        return;
      }

      var realXYDiff = this.getXYDiff(false).scalePoint( Vector2.zero, realDpiScale);
      var rpc      = root.containerRect;
      // The scroll offset is in scaled units, so dividing by dpiScale brings the root rect origin
      // back to unscaled units before its centre becomes the pivot.
      rpc.x      = -realXYDiff.x / root.dpiScale;
      rpc.y      = -realXYDiff.y / root.dpiScale;
      scaledCenter = m_center.scalePoint(getRectCenter(rpc), realDpiScale);
    }

    [HideInInspector]
    public event Action clickCallback;

    public void FireOnClick()
    {
      if (clickCallback != null) {
        clickCallback();
      }
    }

    public void RemoveClickListeners()
    {
      clickCallback = null;
    }

    [HideInInspector]
    public event Action<EventWrapper> clickCallbackWithDetails;

    public void FireOnClickWithDetails(EventWrapper e)
    {
      if (clickCallbackWithDetails != null) {
        clickCallbackWithDetails(e);
      }
    }

    [HideInInspector]
    public event Action doubleClickCallback;

    public void FireOnDoubleClick()
    {
      if (doubleClickCallback != null) {
        doubleClickCallback();
      }
    }

    /// <summary>
    /// Any click subscriber makes the area catch hotkeys and presses; ComboBox subscribes empty
    /// handlers on its items holder, which turns this on.
    /// </summary>
    protected bool IsClicksHandlerPresent
    {
      get { return ( clickCallback != null || doubleClickCallback != null || clickCallbackWithDetails != null ); }
    }

    [HideInInspector]
    public event Action OnExternalClick;

    protected void FireOnExternalClick()
    {
      if (OnExternalClick != null) {
        OnExternalClick();
      }
    }

    [HideInInspector]
    public event Action<bool> changeAccessibilityCallback;

    [HideInInspector]
    public event Action onHot;

    [HideInInspector]
    public event Action onMouseUp;

    public bool IsMouseOver
    {
      get { return container != null && getAbsoluteRect().Contains(UnityHelpers.ui3AbsMousePosition); }
    }

    protected virtual void EventDispatcher(EventType eventTypeForControl)
    {
      var mp            = e.mousePosition;
      var isMouseInZone = rect.Contains(mp);
      switch (eventTypeForControl) {

      case EventType.KeyDown:
        if( e.keyCode == KeyCode.None) {
          break;
        }
        // Queued as a HotKeyWrapper instead of running now, and only when a click handler is
        // present and no input field has focus.
        if (IsClicksHandlerPresent && Active && (hotKey == e.keyCode || alternativelyHotKey == e.keyCode)
          && !UIHelper.IsSomeInputFieldFocused && ModifierActive( e.modifiers, e.keyCode) ) {
          HotkeysController.Instance.QueueAction(new HotKeyWrapper(this, e.keyCode), new EventWrapper(Event.current));
          return;
        }
        break;

      case EventType.MouseDown:
        WasLastMouseDownEventProcessed = false;
        downEventMousePosition = Vector2.zero;
        if (Active && !ignoreMouseOver) {
          if (!isMouseInZone) {
            FireOnExternalClick();
          }
          if (IsClicksHandlerPresent || isModal ) {
            elementPositionOnMouseDown = getAbsoluteRect().position;
            if (isMouseInZone) {
              downEventMousePosition = mp;
              // A press inside the rect is queued with LayoutManager, and the method returns here.
              Singleton<LayoutManager>.Instance.QueueEvent(this, new EventWrapper(Event.current));
              return;
            }
          }
        }

        break;

      case EventType.MouseUp:
        if (Active && !ignoreMouseOver) {
          if (onMouseUp != null && (Singleton<FocusManager>.Instance.HotControl == Id || isMouseInZone) ) {
            onMouseUp();
          }
          if (Singleton<FocusManager>.Instance.HotControl == Id && !isMouseInZone) {
            Singleton<FocusManager>.Instance.HotControl = 0;
          }
          // A release is queued only when the press also began inside the rect and was not already
          // handled on MouseDown.
          if (isMouseInZone && !ProccessCkickOnMouseDown && !WasLastMouseDownEventProcessed && rect.Contains(downEventMousePosition) && (IsClicksHandlerPresent || isModal )) {
            Singleton<LayoutManager>.Instance.QueueEvent(this, new EventWrapper(Event.current));
          }
        }
        return;

      case EventType.Used:
        // A press that another control already used still counts as external if it landed outside
        // this rect.
        if (Active && !ignoreMouseOver && e.rawType == EventType.MouseDown && !isMouseInZone) {
          FireOnExternalClick();
        }
        break;
      }
    }

    public virtual void ProcessEvent(EventWrapper current)
    {
      switch( current.Type) {
      case EventType.KeyDown:
        ProcessKeyDown(current);
        break;
      case EventType.MouseUp:
        var rect = getAbsoluteRect();
        // The click is dropped if the area's position differs from the one recorded at the press.
        if (Mathf.Approximately( elementPositionOnMouseDown.x, rect.position.x) && Mathf.Approximately( elementPositionOnMouseDown.y, rect.position.y)) {
          ProcessClick(current);
        }
        break;
      case EventType.MouseDown:
        // The press takes hot control, then either clicks right away or raises onHot and leaves
        // the click to MouseUp.
        Singleton<FocusManager>.Instance.HotControl = Id;
        if( ProccessCkickOnMouseDown) {
          ProcessClick(current);
        } else if( onHot != null) {
          onHot();
        }
        break;
      }
    }

    protected virtual bool ProcessKeyDown(EventWrapper currentEvent)
    {
      // Stamping the time here makes a mouse click within 0.3 s after a hotkey count as a double
      // click.
      lastClickTime = Time.realtimeSinceStartup;
      // Only one event fires: clickCallbackWithDetails is used only when clickCallback has no
      // subscriber.
      if (clickCallback != null) {
        clickCallback();
      } else if (clickCallbackWithDetails != null) {
        clickCallbackWithDetails(currentEvent);
      }
      return true;
    }
    bool AreModifiersPresent(EventModifiers activeModifiers)
    {
      // Only Control, Alt, Command and Shift count; flags such as CapsLock or Numeric are ignored.
      return ( activeModifiers.Has( EventModifiers.Control) || 
               activeModifiers.Has( EventModifiers.Alt) || 
               activeModifiers.Has( EventModifiers.Command) ||  
               activeModifiers.Has( EventModifiers.Shift)
               );
    }

    protected virtual bool ProcessClick(EventWrapper currentEvent)
    {
      if( currentEvent.Type == EventType.MouseDown) {
        // Marks the press as handled so the coming MouseUp queues no second click.
        WasLastMouseDownEventProcessed = true;
      }
      if (TouchInput.touchCount < 1 || Win7TouchInput.IsExist) {
        // Example: clicks at 10.0 s and 10.2 s differ by 0.2, which is below 0.3, so this is a
        // double click; the time then resets to 0 so a third quick click counts as single again.
        if (Time.realtimeSinceStartup - lastClickTime < clickBetweenTime) {
          lastClickTime = 0;
          if (doubleClickCallback != null) {
            doubleClickCallback();
          }
        } else {
          lastClickTime = Time.realtimeSinceStartup;
          // With a modifier held, only the detailed event is raised; clickCallback is not used as
          // a fallback.
          if (AreModifiersPresent(currentEvent.Modifiers)) {
            if (clickCallbackWithDetails != null) {
              clickCallbackWithDetails(currentEvent);
            }
          } else if (clickCallback != null) {
            clickCallback();
          }
        }
      } else {
        TouchInput.Touch touch;
        if (!iGUIHelper.Touch(out touch)) {
          return false;
        }
        // A touch that ends more than 30 units from where it began is not treated as a tap.
        if( Vector2.Distance( downEventMousePosition, currentEvent.Position) > 30) {
          return false;
        }
        if (touch.tapCount == 2) {
          if (doubleClickCallback != null) {
            doubleClickCallback();
          }
        } else {
          if (AreModifiersPresent(currentEvent.Modifiers)) {
            if (clickCallbackWithDetails != null) {
              clickCallbackWithDetails(currentEvent);
            }
          } else if (clickCallback != null) {
            clickCallback();
          }
        }
      }
      return true;
    }
  }
}
