using UnityEngine;

/// <summary>
/// The bubble placed in 3D while an issue or a stamp is being positioned: shown or hidden, moved,
/// turned to the camera, pulsing, hit-tested by a ray.
/// </summary>
public interface I3DIssueBubble
{
    bool IsVisible { get; }
    void SetVisible(bool active);
    Vector3 Position { get; }
    void SetPosition(Vector3 pos);
    void RotateOnCamera();
    void StartScaleAnimation();
    void StopScaleAnimation();
    void SetColliderMultiplier(float v);
    bool Raycast(Ray ray, out RaycastHit hit, float farClipPlane);
    void DestorySelf();
}
