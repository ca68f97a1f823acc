using UnityEngine;

/// <summary>
/// Where the camera goes to look at an issue made on a sheet: back from the issue's scene point along
/// the direction its viewport looks from (viewDir points from the model towards the viewer), as far as
/// the usual viewing distance, but in front of the first object behind it on that line so that the view
/// is not blocked.
/// </summary>
public class BestLookAt2DIssue
{
    /// <summary>The usual distance from an issue (scene units).</summary>
    const float viewDistance = 10f;
    const float minDistance = 0.5f;

    /// <summary>A class: callers use null for "no best position".</summary>
    public class LookTransform
    {
        public Vector3 bestPos;
        public Vector3 forward;
        public Vector3 up;
    }

    public readonly Vector3 pos;
    public readonly Vector3 up;

    public BestLookAt2DIssue(Vector3 issuePos, Vector3 viewDir, Vector3 portUp)
    {
        var dir = viewDir.sqrMagnitude > 0 ? viewDir.normalized : Vector3.up;
        float distance = viewDistance;
        RaycastHit hit;
        if (Physics.Raycast(issuePos + dir * 0.01f, dir, out hit, viewDistance))
            distance = Mathf.Max(minDistance, hit.distance * 0.9f);
        pos = issuePos + dir * distance;
        up = portUp;
    }
}
