using System.Collections.Generic;
using System.Linq;

/// <summary>Data the tests pick from the loaded project.</summary>
public static class TestHelper
{
    /// <summary>The issues made on the sheet (2D issues), not those only seen on it.</summary>
    public static List<IssueSheetCache.MarkerCreateData> Get2dIssues(ralveto.Project.Sheet sheet)
    {
        if (sheet == null)
            return new List<IssueSheetCache.MarkerCreateData>();
        return Markers2.Instance.GetSheetMarkers(sheet)
            .Where(i => i.marker != null && MarkersHelper.IsMarkerCreatedOnSheet(i.marker.data, sheet.UUID))
            .ToList();
    }
}
