using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A bubble drawn over a sheet (an issue pin, a stamp or a cluster of issues): it stands at a sheet
/// position in the bubbles' container, scales with the sheet's zoom, is hit within its rectangle, and
/// goes back to the object pool when the sheet no longer shows it.
/// </summary>
public abstract class Issue2DBase : MonoBehaviour
{
    public Transform containerTransform { get { return transform; } }

    RectTransform rectTransform { get { return transform as RectTransform; } }

    public abstract bool IsForSingleView();

    public void SetPosition2D(Vector2 pos)
    {
        if (rectTransform != null)
            rectTransform.anchoredPosition = pos;
        else
            transform.localPosition = pos;
    }

    public void SetScale(float scale)
    {
        transform.localScale = new Vector3(scale, scale, 1);
    }

    /// <summary>Whether pos (the container's coordinates) falls on the bubble.</summary>
    public bool IsClicked(Vector2 pos)
    {
        var rt = rectTransform;
        Vector2 size = rt != null ? rt.rect.size : Vector2.one;
        Vector2 center = rt != null ? rt.anchoredPosition : (Vector2)transform.localPosition;
        Vector2 half = Vector2.Scale(size, transform.localScale) * 0.5f;
        return Mathf.Abs(pos.x - center.x) <= half.x && Mathf.Abs(pos.y - center.y) <= half.y;
    }

    public void CallRecycle(bool changeParent)
    {
        ObjectPool.Recycle(gameObject, changeParent);
    }

    public void EnsureParentIs(Transform targetParent)
    {
        if (transform.parent != targetParent)
            transform.SetParent(targetParent, false);
    }
}

/// <summary>The pin of one issue on a sheet, coloured by its status, with the mark of the kind of issue it is.</summary>
public class Marker2D : Issue2DBase, ISheetBubble
{
    public enum ViewMode { ISSUE, ISSUE_2D, ISSUE_3D, CLASH_SINGLE, CLASH_MULTI }

    [SerializeField] Image selectBg;
    [SerializeField] Image statusBg;
    [SerializeField] GameObject issue2dMark;
    [SerializeField] GameObject issue3dMark;
    [SerializeField] GameObject clashMark;
    [SerializeField] GameObject clashMultiMark;

    public ViewMode mode { get; private set; }

    public override bool IsForSingleView() { return true; }

    public void RefreshViewMode(ViewMode viewMode)
    {
        mode = viewMode;
        if (issue2dMark != null) issue2dMark.SetActive(viewMode == ViewMode.ISSUE_2D);
        if (issue3dMark != null) issue3dMark.SetActive(viewMode == ViewMode.ISSUE_3D);
        if (clashMark != null) clashMark.SetActive(viewMode == ViewMode.CLASH_SINGLE);
        if (clashMultiMark != null) clashMultiMark.SetActive(viewMode == ViewMode.CLASH_MULTI);
    }

    public void Refresh(Color statusColor, bool isSelected)
    {
        if (selectBg != null) selectBg.enabled = isSelected;
        if (statusBg != null) statusBg.color = isSelected ? Color.white : statusColor;
    }
}

/// <summary>Several issues close together on a sheet: one bubble with the count of issues of each status.</summary>
public class Cluster2D : Issue2DBase, ISheetBubble
{
    [SerializeField] Image selectBg;
    [SerializeField] Text openCount;
    [SerializeField] Text inReviewCount;
    [SerializeField] Text closedCount;
    [SerializeField] Text solvedCount;

    public override bool IsForSingleView() { return false; }

    static void Show(Text text, int count)
    {
        if (text == null)
            return;
        text.text = count.ToString();
        text.gameObject.SetActive(count > 0);
    }

    public void RefreshView(bool isSelected, int open, int inReview, int closed, int solved)
    {
        if (selectBg != null) selectBg.enabled = isSelected;
        Show(openCount, open);
        Show(inReviewCount, inReview);
        Show(closedCount, closed);
        Show(solvedCount, solved);
    }
}
