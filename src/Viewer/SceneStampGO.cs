/*
 * Draws a stamp marker with UI images and an abbreviation text. Its colors are recomputed from the
 * stamp's data through StampsHelper and from the last status color set by SetColor. Selection
 * switches to a blue background with white elements and pulses only the inner container. Hiding
 * disables that inner container rather than the whole object.
 */
using UnityEngine;
using UnityEngine.UI;

public class SceneStampGO : SceneIssueBase
{
    [SerializeField]
    GameObject elementsOnlyContainer;

    [SerializeField]
    Image selectBg;

    [SerializeField]
    Image strokeBg;

    [SerializeField]
    Image statusBg;

    [SerializeField]
    Text abbreviation;

    MarkerPulseAnimation pulseAnimation;

    protected override void Awake()
    {
        base.Awake();
        // ToggleRenderer deactivates elementsOnlyContainer, so this check catches it being set to
        // the root object.
        if(gameObject == elementsOnlyContainer)
            Debug.LogError("do not put topmost container as elementsOnlyContainer, as it will be disabled on in some cases, but we need update running");
    }

    Color lastSetColor = Color.black;

    public override void SetColor(Color color)
    {
        this.lastSetColor = color;
        // Every color change also re-reads the stamp color and abbreviation from mcomp.data.
        Refresh();
    }

    void Refresh()
    {
        var sColor = StampsHelper.GetStampColor(mcomp.data);
        Refresh(lastSetColor, isSelected, sColor);
        SetText(StampsHelper.GetABR(mcomp.data));
    }

    void Refresh(Color statusColor, bool isSelected, Color stampColor)
    {
        // When selected, the status and stamp colors are ignored; they come back on the next
        // Refresh after unselection.
        selectBg.color = isSelected ? ColorsDef.base_blue : ColorsDef.stampWhiteBG;
        statusBg.color = isSelected ? Color.white : statusColor;
        strokeBg.color = isSelected ? Color.white : stampColor;
        abbreviation.color = isSelected ? Color.white : stampColor;
    }

    void SetText(string abr)
    {
        abbreviation.text = abr;
    }

    public override bool IsClash()
    {
        return false;
    }

    bool isSelected;

    protected override void HandleSelected()
    {
        base.HandleSelected();
        isSelected = true;
        Refresh();
        if (pulseAnimation == null)
        {
            // The pulse is attached to the inner container, so it scales the visuals while the
            // root transform is left alone.
            pulseAnimation = elementsOnlyContainer.AddComponent<MarkerPulseAnimation>();
        }
        pulseAnimation.StartScaleAnimation();
    }

    protected override void HandleUnselected()
    {
        base.HandleUnselected();
        isSelected = false;
        // isSelected is cleared before Refresh so the status and stamp colors come back.
        Refresh();
        if (pulseAnimation != null)
        {
            pulseAnimation.StopScaleAnimation();
        }
    }

    public override void CheckRangeVisibility(bool IglooOrVR)
    {
        if (IglooOrVR)
        {
            bool hideMarker = (cameraTransform.position - cachedTransform.position).sqrMagnitude < 1;
            // The marker is hidden when the camera is within one unit.
            isVisibleFlags.Set(1, !hideMarker, false);
        }
    }

    protected override void ToggleRenderer(bool render)
    {
        elementsOnlyContainer.SetActive(render);
    }

    public override Color GetColor()
    {
        // This returns the last requested status color, even while selection shows white instead.
        return lastSetColor;
    }
}
