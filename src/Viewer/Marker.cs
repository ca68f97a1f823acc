/*
 * Tints a marker at half opacity and remembers the last requested color, so selection can override
 * it with blue and unselection can restore it. Selection also starts a pulse animation, which is
 * added the first time it is needed. In Igloo or VR mode, the marker is hidden when the camera is
 * close to it.
 */
using UnityEngine;
using UnityEngine.UI;

public class MarkerGO : SceneIssueGO {

    MarkerPulseAnimation pulseAnimation;
    bool isSelected;

    /// <summary>
    /// The last color asked for through SetColor, kept even while the marker is selected so
    /// HandleUnselected can put it back; it is black until the first call.
    /// </summary>
    Color lastSetColor = Color.black;

    public override void SetColor(Color color) {
        this.lastSetColor = color;
        // While selected, the request is only recorded, so the blue selection color stays on
        // screen.
        if(!isSelected)
            SetColorInternal(color);
    }

    void SetColorInternal(Color color) {
        // Alpha is forced to 0.5 whatever the caller passed in.
        color.a = .5f;
        this.mRenderer.material.color = color;
    }

    public override bool IsClash() {
        return false;
    }

    protected override void HandleSelected()
    {
        base.HandleSelected();
        isSelected = true;
        SetColorInternal(Color.blue);
        // The pulse component is created on first selection and reused on every later one.
        if (pulseAnimation == null)
        {
            pulseAnimation = gameObject.AddComponent<MarkerPulseAnimation>();
        }
        pulseAnimation.StartScaleAnimation();
    }

    protected override void HandleUnselected()
    {
        base.HandleUnselected();
        isSelected = false;
        // isSelected is cleared first so this SetColor call actually reaches SetColorInternal.
        SetColor(lastSetColor);
        if (pulseAnimation != null)
        {
            pulseAnimation.StopScaleAnimation();
        }
    }
    
    public override void CheckRangeVisibility(bool IglooOrVR) {
        if (IglooOrVR)
        {
            // Squared distance below 1 means the camera is less than one unit away.
            bool hideMarker = (cameraTransform.position - cachedTransform.position).sqrMagnitude < 1;
            isVisibleFlags.Set(1, !hideMarker, false);
        }
    }
}
