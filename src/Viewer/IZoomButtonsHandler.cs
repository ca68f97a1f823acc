/*
 * Handles the zoom in, zoom out and fit buttons.
 */
using UnityEngine;

public interface IZoomButtonsHandler
{
    void ZoomIn();
    void ZoomOut();
    void Fit();
}
