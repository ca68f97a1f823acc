/*
 * UI for creating a stamp on a sheet: a visibility toggle, a markups drawer, cancel and zoom
 * buttons, and an Update event.
 */
using markup;
using System;
using UnityEngine;
using UnityEngine.UI;

public interface ISheetStampCreateUI
{
    void ToggleVisible(bool visible);

    StampsMarkupShapeDrawer5 markupsManager { get; }
    Button cancel { get; }
    event Action Update;

    Button zoomIn { get; }
    Button zoomOut { get; }
    Button zoomFit { get; }
}
