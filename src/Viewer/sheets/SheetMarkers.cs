using System;
using UnityEngine;

/// <summary>
/// The issue pins of a sheet as the older sheet screen names them: a click on the pin of one issue
/// raises OnMarkerClicked with it (the pins themselves are the sheet issue pins).
/// </summary>
public class SheetMarkers : MonoBehaviour
{
    [SerializeField] public SheetIssuePins pins;

    public event Action<MarkerComponent, Vector2> OnMarkerClicked;

    bool hooked;

    void Hook()
    {
        if (hooked || pins == null)
            return;
        hooked = true;
        pins.OnClusterClicked += (cluster, pos) =>
        {
            var issues = cluster.issueClusterInfo.issuesInfo;
            if (issues.Count == 1 && OnMarkerClicked != null)
                OnMarkerClicked(issues[0].marker, pos);
        };
    }

    public bool Visible
    {
        get { return pins != null && pins.Visible; }
        set { if (pins != null) pins.Visible = value; }
    }

    public void Init(ralveto.Project.Sheet sheetDoc, object unused)
    {
        Hook();
        if (pins != null)
            pins.Refresh(sheetDoc, true, false);
    }

    public void Clear()
    {
        if (pins != null)
            pins.Clear();
    }

    public void SetImageRect(Rect rect)
    {
        if (pins != null)
            pins.SetImageRect(rect);
    }
}
