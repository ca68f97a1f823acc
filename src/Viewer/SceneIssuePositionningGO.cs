/*
 * Implements I3DIssueBubble by delegating to a serialized bubble transform, box collider and pulse
 * animation. Showing or hiding activates or deactivates the whole GameObject. Ray hits are tested
 * against this object's collider only.
 */
using UnityEngine;

public class SceneIssuePositionningGO : MonoBehaviour, I3DIssueBubble
{
    [SerializeField]
    Transform bubbleTransform;

    [SerializeField]
    BoxCollider mcollider;

    [SerializeField]
    MarkerPulseAnimation scaleAnimation;
    Vector3 originalColliderSize = Vector3.one;

    void Awake() {
        // The size is captured once, so multipliers always scale from the original size rather
        // than compounding.
        originalColliderSize = mcollider.size;
    }

    public bool IsVisible
    {
        get { return gameObject.activeSelf; }
    }

    public void SetVisible(bool active)
    {
        gameObject.SetActive(active);
    }

    public Vector3 Position
    {
        get
        {
            return bubbleTransform.position;
        }
    }

    public BoxCollider Colldier
    {
        get
        {
            return mcollider;
        }
    }

    public void SetPosition(Vector3 pos)
    {
        bubbleTransform.position = pos;
    }

    public void RotateOnCamera()
    {
        MarkersHelper.RotateIssueOnCamera(bubbleTransform, Markers2.IglooOrVr.Value);
    }

    public void StartScaleAnimation() {
        scaleAnimation.StartScaleAnimation();
    }
    public void StopScaleAnimation() {
        scaleAnimation.StopScaleAnimation();
    }

    public void SetColliderMultiplier(float v) {
        // For example, an original size of (1,1,1) with multiplier 2 and then 3 gives (3,3,3), not
        // (6,6,6).
        mcollider.size = originalColliderSize * v;
    }

    public bool Raycast(Ray ray, out RaycastHit hit, float farClipPlane) {
        return mcollider.Raycast(ray, out hit, farClipPlane);
    }

    public void DestorySelf()
    {
        GameObject.Destroy(gameObject);
    }
}
