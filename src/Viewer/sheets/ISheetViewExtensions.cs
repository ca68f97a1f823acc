using UnityEngine;

/// <summary>What a sheet view answers whatever its kind (vector or legacy picture).</summary>
public static class ISheetViewExtensions
{
    public static bool IsPDVF(this ISheetView view)
    {
        var pdvf = view as PDVFSheetViewBase;
        return pdvf != null && pdvf.IsPDVF();
    }

    /// <summary>The sheet's width in points (a picture: in pixels).</summary>
    public static float GetPointsWidth(this ISheetView view)
    {
        return view.WidthInPoints;
    }

    /// <summary>Keeps right pixels free on the right of the sheet.</summary>
    public static void SetRightMargin(this ISheetView view, int right)
    {
        var margins = new RectOffset(0, right, 0, 0);
        var pdvf = view as PDVFSheetViewBase;
        if (pdvf != null)
            pdvf.SetMargins(margins);
        var legacy = view as LegacySheetView;
        if (legacy != null)
            legacy.SetMargins(margins);
    }

    /// <summary>Fits the sheet into fitRect (screen pixels).</summary>
    public static void FitToScreen(this ISheetView view, Rect fitRect)
    {
        var margins = new RectOffset((int)fitRect.xMin, (int)(aux.UnityHelpers.ui3ScreenWidth - fitRect.xMax),
            (int)fitRect.yMin, (int)(aux.UnityHelpers.ui3ScreenHeight - fitRect.yMax));
        var pdvf = view as PDVFSheetViewBase;
        if (pdvf != null)
            pdvf.SetMargins(margins);
        var legacy = view as LegacySheetView;
        if (legacy != null)
            legacy.SetMargins(margins);
        view.FitToScreen();
    }
}
