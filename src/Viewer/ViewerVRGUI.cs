using UnityEngine;

/// <summary>
/// The viewer's VR GUI panel: the flat GUI mapped onto the floating panel, so the mouse cursor has a
/// place in the world (the VR pointer ray goes through it).
/// </summary>
public class ViewerVRGUI : ui.VRGUI
{
    /// <summary>The mouse cursor on the panel, in world space (the screen maps onto the panel's width and height).</summary>
    public Vector3 GetCursorPosition()
    {
        Vector3 mouse = Input.mousePosition;
        float u = Screen.width > 0 ? mouse.x / Screen.width - 0.5f : 0f;
        float v = Screen.height > 0 ? mouse.y / Screen.height - 0.5f : 0f;
        return transform.position + transform.right * (u * width) + transform.up * (v * height);
    }
}
