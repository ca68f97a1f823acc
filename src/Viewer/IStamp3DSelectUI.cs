/*
 * UI for picking stamps in 3D: a visibility toggle, a right panel, and manage, create and close
 * buttons.
 */
using UnityEngine.UI;

public interface IStamp3DSelectUI
{
    void ToggleVisible(bool visible);
    StampModeRightPanel rightPanel { get; }

    Button manageStamps { get; }
    Button createStamp { get; }
    Button close { get; }
}
