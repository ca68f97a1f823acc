using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Issue markups drawn over a sheet. Markup coordinates are sheet points; they follow the sheet's
/// rectangle on screen (SetImageRect). Keeps which issue each markup belongs to, so a click can be
/// traced back to its issue.
/// </summary>
public class MarkupManager : MonoBehaviour
{
    public class Shown
    {
        public MarkerComponent issue;
        public vim.Marker.Markup markup;
    }

    [SerializeField] public GameObject container;

    readonly List<Shown> shown = new List<Shown>();
    Rect imageRect;
    float pointsWidth = 1f;
    bool abovePorts;
    bool animate;
    bool visible;

    public bool Visible
    {
        get { return visible; }
        set
        {
            visible = value;
            if (container != null)
                container.SetActive(value);
        }
    }

    public IList<Shown> Markups { get { return shown; } }
    public bool AbovePorts { get { return abovePorts; } }
    public bool Animate { get { return animate; } }

    /// <summary>Shows the markups of one issue (or of none) over the sheet at docRect.</summary>
    public void ShowMarkups(List<vim.Marker.Markup> markups, bool markupAreAbovePorts, Rect docRect, float widthPoints,
        bool animateMarkups, bool focus, bool editable, bool transparent)
    {
        Clear();
        Add(null, markups);
        abovePorts = markupAreAbovePorts;
        animate = animateMarkups;
        SetSheet(docRect, widthPoints);
    }

    /// <summary>Shows the markups of each issue given.</summary>
    public void Show(List<SheetModeBase.IssueMarkups> issues, bool animateMarkups, Rect docRect, float widthPoints)
    {
        Clear();
        if (issues != null)
            foreach (var i in issues)
                Add(i.marker, i.markups);
        animate = animateMarkups;
        SetSheet(docRect, widthPoints);
        Visible = shown.Count > 0;
    }

    void Add(MarkerComponent issue, List<vim.Marker.Markup> markups)
    {
        if (markups == null)
            return;
        foreach (var m in markups)
            if (m != null)
                shown.Add(new Shown { issue = issue, markup = m });
    }

    void SetSheet(Rect docRect, float widthPoints)
    {
        imageRect = docRect;
        pointsWidth = widthPoints > 0 ? widthPoints : 1f;
    }

    public void SetImageRect(Rect docRect)
    {
        imageRect = docRect;
    }

    public void Clear()
    {
        shown.Clear();
    }

    /// <summary>A point of the sheet (points) on the screen.</summary>
    public Vector2 ToScreen(Vector2 points)
    {
        return imageRect.position + points * (imageRect.width / pointsWidth);
    }

    /// <summary>The screen rect a markup covers: its rect, else the bounds of its points.</summary>
    public Rect ScreenRect(vim.Marker.Markup markup)
    {
        var d = markup.data;
        if (d.rect != null)
        {
            var c = ToScreen(new Vector2(d.rect.center.x, d.rect.center.y));
            var s = new Vector2(d.rect.size.x, d.rect.size.y) * (imageRect.width / pointsWidth);
            return new Rect(c - s * 0.5f, s);
        }
        if (d.points != null && d.points.Count > 0)
        {
            var min = ToScreen(new Vector2(d.points[0].x, d.points[0].y));
            var max = min;
            foreach (var p in d.points)
            {
                var sp = ToScreen(new Vector2(p.x, p.y));
                min = Vector2.Min(min, sp);
                max = Vector2.Max(max, sp);
            }
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }
        return new Rect();
    }

    /// <summary>The markup under the mouse (the last drawn wins), or null.</summary>
    public Shown HitTest(Vector2 mouse, float tolerance = 6f)
    {
        if (!visible)
            return null;
        for (int i = shown.Count - 1; i >= 0; --i)
        {
            var r = ScreenRect(shown[i].markup);
            r.xMin -= tolerance; r.yMin -= tolerance; r.xMax += tolerance; r.yMax += tolerance;
            if (r.Contains(mouse))
                return shown[i];
        }
        return null;
    }
}
