/*
 * A positioning bubble for stamps that implements I3DIssueBubble. Unlike the issue bubble, showing
 * or hiding toggles the canvas and collider while the GameObject stays active. Its colors and
 * abbreviation come from StampBubbleData through the explicit IRefreshableBy implementation.
 * Position is read from and written to the canvas transform, while RotateOnCamera turns
 * bubbleTransform.
 */
using UnityEngine;
using UnityEngine.UI;
using info;

public class SceneStampPositionningGO : MonoBehaviour, I3DIssueBubble, IRefreshableBy<StampsHelper.StampBubbleData>
{
    [SerializeField]
    Canvas canvas;

    [SerializeField]
    Transform bubbleTransform;

    [SerializeField]
    Image selectBg;

    [SerializeField]
    Image strokeBg;

    [SerializeField]
    Text abbreviation;

    [SerializeField]
    BoxCollider mcollider;

    [SerializeField]
    MarkerPulseAnimation scaleAnimation;
    Vector3 originalColliderSize = Vector3.one;

    void Awake() {
        // The original size is captured so SetColliderMultiplier scales from it without
        // compounding.
        originalColliderSize = mcollider.size;
    }

    public bool IsVisible
    {
        get { return canvas.enabled; }
    }

    public void SetVisible(bool active)
    {
        canvas.enabled = active;
        // Disabling the collider as well stops hidden bubbles from being hit by Raycast.
        mcollider.enabled = active;
    }

    public Vector3 Position
    {
        get
        {
            return canvas.transform.position;
        }
    }

    public void SetPosition(Vector3 pos)
    {
        canvas.transform.position = pos;
    }
    
    public void Refresh(string ABR, Color stampColor)
    {
        // The background is always the unselected white; this bubble has no selected state.
        selectBg.color = ColorsDef.stampWhiteBG;
        strokeBg.color = stampColor;
        
        abbreviation.color = stampColor;
        
        abbreviation.text = ABR;
    }

    public void RotateOnCamera()
    {
        MarkersHelper.RotateIssueOnCamera(bubbleTransform, Markers2.IglooOrVr.Value);
    }

    public void StartScaleAnimation()
    {
        scaleAnimation.StartScaleAnimation();
    }
    
    public void StopScaleAnimation()
    {
        scaleAnimation.StopScaleAnimation();
    }

    public void DestorySelf()
    {
        GameObject.Destroy(gameObject);
    }

    public void SetColliderMultiplier(float v)
    {
        // For example, an original size of (2,1,1) with multiplier 0.5 gives (1,0.5,0.5).
        mcollider.size = originalColliderSize * v;
    }

    public bool Raycast(Ray ray, out RaycastHit hit, float farClipPlane)
    {
        return mcollider.Raycast(ray, out hit, farClipPlane);
    }

    void IRefreshableBy<StampsHelper.StampBubbleData>.Refresh(StampsHelper.StampBubbleData data)
    {
        // This unpacks the data into the public overload, so both paths apply the same colors.
        Refresh(data.ABR, data.color);
    }
}
