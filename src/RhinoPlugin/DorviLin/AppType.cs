/*
 * Declares an enumeration of twenty-one named application kinds, Share through Bentley, with
 * default zero-based values.
 */
using System;
using amazon.lib;
using amazon.lib.serialisation;
using vim;
using static vim.VimedNotableObj;

namespace DorviLin {
    public enum AppType { Share, ShareGUI, Console, 
        Editor, Viewer, Revit, Autocad, Navisworks, 
        NavisworksClashes, Archicad, Sketchup, ImportFBX, 
        ImportIFC, Rhino, WelraRio, Tekla, ExportIFC, 
        ImportOBJ, Inventor, VectorWorks, Bentley }
}
