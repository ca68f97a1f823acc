using UnityEngine;

/// <summary>
/// The scene's choice of input mode: with debugMouse set, the touch navigation runs on a desktop
/// player too, driven by the mouse, to try touch input without a touch screen.
/// </summary>
public class InputmodeSelector : MonoBehaviour
{
    public static InputmodeSelector Instance { get { return aux.Singleton<InputmodeSelector>.Instance; } }

    [SerializeField] public bool debugMouse;
}
