/*
 * UI for placing a stamp in 3D: the stamp prefab, a visibility toggle, a cancel button and an
 * Update event.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public interface IStamp3DCreateUI
{
    SceneStampPositionningGO stampPrefab { get; }
    void ToggleVisible(bool visible);

    Button cancel { get; }
    event Action Update;
}
