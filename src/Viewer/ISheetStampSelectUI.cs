/*
 * UI for choosing stamps on a sheet: a visibility toggle, a right panel and a markups drawer, plus
 * buttons for the gallery, stamp management and creation, close, next and previous, history back
 * and forward, and zoom, and a document name text.
 */
using markup;
using UnityEngine;
using UnityEngine.UI;

public interface ISheetStampSelectUI
{
    void ToggleVisible(bool visible);
    StampModeRightPanel rightPanel { get; }
    StampsMarkupShapeDrawer5 markupsManager { get; }

    Button gallery { get; }
    Button manageStamps { get; }
    Button createStamp { get; }
    Button close { get; }
    Button next { get; }
    Button prev { get; }
    Button back { get; }
    Button forward { get; }
    Button zoomIn { get; }
    Button zoomOut { get; }
    Button zoomFit { get; }
    ZText documentName { get; }
}
