/*
 * Application kinds for the plugin; Share is pinned to 0 and each later member takes the next
 * integer.
 */
using System;

namespace DorviLin
{
    public enum AppType
    {
        Share = 0, ShareGUI, Console, Editor, Viewer, Revit, Autocad, Navisworks, NavisworksClashes, Archicad, Sketchup
            , ImportFBX
            , ImportIFC, Rhino, WelraRio, Tekla, ExportIFC, ImportOBJ, Inventor, VectorWorks, Bentley
    }
}
