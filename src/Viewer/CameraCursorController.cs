using UnityEngine;

/// <summary>
/// The root of the VR camera rig with its pointer cursor: moving this object moves the head and the
/// cursor together (aux.UnityHelpers places it so the eye lands on a requested position).
/// </summary>
public class CameraCursorController : MonoBehaviour
{
}
