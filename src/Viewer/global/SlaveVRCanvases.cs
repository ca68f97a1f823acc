using UnityEngine;

/// <summary>
/// The canvas a camera-share follower sees in VR over the master's view (aux.UnityHelpers keeps the
/// scene's instance): it floats where the master looks, facing along the master's view.
/// </summary>
public sealed class CameraShareSlaveVRCanvas : MonoBehaviour
{
    /// <summary>How far ahead of the master the canvas floats, in metres.</summary>
    [SerializeField] private float distance = 2f;

    /// <summary>Moves the canvas before the master at position looking along forward; answers where it now is.</summary>
    public Vector3 UpdatePos(Vector3 position, Vector3 forward)
    {
        Vector3 direction = forward.sqrMagnitude > 1e-6f ? forward.normalized : Vector3.forward;
        Vector3 target = position + direction * distance;
        transform.position = target;
        transform.rotation = Quaternion.LookRotation(direction, Vector3.up);
        return target;
    }
}

/// <summary>
/// The arrows a camera-share follower sees in VR pointing to where the master looks (aux.UnityHelpers
/// keeps the scene's instance): the arrow of each screen side the master's point is beyond is shown.
/// </summary>
public sealed class ArrowsSlaveVRCanves : MonoBehaviour
{
    [SerializeField] private GameObject left;
    [SerializeField] private GameObject right;
    [SerializeField] private GameObject up;
    [SerializeField] private GameObject down;

    /// <summary>
    /// screenPoint: the master's point on the follower's screen (z below 0 when it is behind the
    /// follower, which mirrors it); forward is the master's view direction.
    /// </summary>
    public void UpdatePosition(Vector3 screenPoint, Vector3 forward)
    {
        float x = screenPoint.x;
        float y = screenPoint.y;
        if (screenPoint.z < 0f)
        {
            x = Screen.width - x;
            y = Screen.height - y;
        }
        bool toLeft = x < 0f, toRight = x > Screen.width, below = y < 0f, above = y > Screen.height;
        Show(left, toLeft);
        Show(right, toRight);
        Show(down, below);
        Show(up, above);
    }

    private static void Show(GameObject arrow, bool visible)
    {
        if (arrow != null && arrow.activeSelf != visible)
            arrow.SetActive(visible);
    }
}
