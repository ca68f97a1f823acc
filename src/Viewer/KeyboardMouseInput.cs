/*
 * Forwards keyboard, mouse and gamepad events from the event bus to the base class's
 * advancedCamera through its Inject calls. Nine handlers are registered in InputSubscribe and
 * removed in InputUnsubscribe in matching pairs. The mouse wheel handler is registered once in
 * Start, outside that pair, and uses its own gate instead of IsActive. Every other handler drops
 * its event when the input is not active. All of them except mouse movement also drop it while a
 * UI input field has focus, so typing does not move the camera.
 */
using aux;
using UnityEngine;
using vim;

public class KeyboardMouseInput : InteractiveCamera.StandalongPlatfornInput
{
  protected override void InputSubscribe()
  {
    Events.Subscribe<MouseMove>(OnMouseMove);
    Events.Subscribe<KeyboardButtonsHolded>(OnKeyboardButtonsHolded);
    Events.Subscribe<KeyboardButtonsUp>(OnKeyboardButtonsUp);
    Events.Subscribe<GamepadButtonsHolded>(OnGamepadButtonsHolded);
    Events.Subscribe<GamepadButtonsUp>(OnGamepadButtonsUp);
    Events.Subscribe<MovementAxis>(OnMovementAxisHolded);
    Events.Subscribe<LookAxis>(OnLookAxisHolded);
    // The gamepad movement and look events go to overloads with the same handler names, and the
    // event type picks the overload.
    Events.Subscribe<MovementAxisGamepad>(OnMovementAxisHolded);
    Events.Subscribe<LookAxisGamepad>(OnLookAxisHolded);
  }

  protected override void InputUnsubscribe()
  {
    Events.Unsubscribe<MouseMove>(OnMouseMove);
    Events.Unsubscribe<KeyboardButtonsHolded>(OnKeyboardButtonsHolded);
    Events.Unsubscribe<KeyboardButtonsUp>(OnKeyboardButtonsUp);
    Events.Unsubscribe<GamepadButtonsHolded>(OnGamepadButtonsHolded);
    Events.Unsubscribe<GamepadButtonsUp>(OnGamepadButtonsUp);
    Events.Unsubscribe<MovementAxis>(OnMovementAxisHolded);
    Events.Unsubscribe<LookAxis>(OnLookAxisHolded);
    Events.Unsubscribe<MovementAxisGamepad>(OnMovementAxisHolded);
    Events.Unsubscribe<LookAxisGamepad>(OnLookAxisHolded);
  }

  protected override void Awake()
  {
    base.Awake();
  }

  protected override void Start()
  {
    base.Start();

    Events.Subscribe<MouseWheel>(OnMouseWheel);
  }

  /// <summary>
  /// The wheel is ignored only when this is not the navigation mode and, in addition, there is no
  /// scene root, a UI element is focused or hovered, or the state is not compatible. In this
  /// navigation mode the wheel always reaches the camera, even over UI.
  /// </summary>
  private void OnMouseWheel(MouseWheel ev)
  {
    if (!NavigationManager.IsThisNavigationMode &&
      (Scene.vimRoot == null || UIHelper.IsAnyElementFocusedOrHovered || !NavigationManager.IsThisNavigationCompatibleState))
      return;

    advancedCamera.InjectMouseWheel(ev.delta);
  }

  /// <summary>
  /// There is no input field check here, so pointer movement still reaches the camera while a field
  /// is focused.
  /// </summary>
  private void OnMouseMove(MouseMove ev)
  {
    if (!IsActive)
      return;

    advancedCamera.InjectMouseMove(ev);
  }

  private void OnGamepadButtonsUp(GamepadButtonsUp ev)
  {
    if (!IsActive)
      return;

    if (UIHelper.IsSomeInputFieldFocused)
      return;

    advancedCamera.InjectGamepadButtonsUp(ev.buttons);
  }

  private void OnGamepadButtonsHolded(GamepadButtonsHolded ev)
  {
    if (!IsActive)
      return;

    if (UIHelper.IsSomeInputFieldFocused)
      return;

    advancedCamera.InjectGamepadButtonsHolded(ev.buttons);
  }

  private void OnKeyboardButtonsHolded(KeyboardButtonsHolded ev)
  {
    if (!IsActive)
      return;

    if (UIHelper.IsSomeInputFieldFocused)
      return;

    advancedCamera.InjectKeyboardButtonsHolded(ev);
  }

  private void OnKeyboardButtonsUp(KeyboardButtonsUp ev)
  {
    if (!IsActive)
      return;

    if (UIHelper.IsSomeInputFieldFocused)
      return;

    advancedCamera.InjectKeyboardButtonsUp(ev);
  }

  private void OnMovementAxisHolded(MovementAxis e)
  {
    if (!IsActive)
      return;

    if (UIHelper.IsSomeInputFieldFocused)
      return;

    advancedCamera.InjectMovementAxis(e.axis);
  }

  private void OnLookAxisHolded(LookAxis e)
  {
    if (!IsActive)
      return;

    if (UIHelper.IsSomeInputFieldFocused)
      return;

    // Only the keyboard and mouse look axis is blocked while VR is forced; the gamepad look
    // handler below has no such check.
    if (VRManager.VRForced)
      return;

    advancedCamera.InjectLookAxis(e.axis);
  }

  private void OnMovementAxisHolded(MovementAxisGamepad e)
  {
    if (!IsActive)
      return;

    if (UIHelper.IsSomeInputFieldFocused)
      return;

    advancedCamera.InjectMovementAxis(e.axis);
  }

  private void OnLookAxisHolded(LookAxisGamepad e)
  {
    if (!IsActive)
      return;

    if (UIHelper.IsSomeInputFieldFocused)
      return;

    // Gamepad look goes through its own Inject call rather than InjectLookAxis.
    advancedCamera.InjectLookAxisGamepad(e.axis);
  }
}
