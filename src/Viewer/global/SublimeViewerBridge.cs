using UnityEngine;

/// <summary>
/// The viewer's side of a Sublime immersive display, which renders the whole scene for its own cameras.
/// It is active only where such a display runs the viewer; none does here.
/// </summary>
public sealed class SublimeViewerBridge : MonoBehaviour
{
    public bool IsActive { get; private set; }
}
