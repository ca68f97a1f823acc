/*
 * Defines a plain enumeration of application kinds, numbered from zero in declaration order.
 */
namespace DorviLin
{
    public enum AppType
    {
        /// <summary>
        /// Inserting or reordering members shifts every later integer value.
        /// </summary>
        Share,
        ShareGUI,
        Console,
        Editor,
        Viewer,
        Revit,
        Autocad,
        Navisworks,
        NavisworksClashes,
        Archicad,
        Sketchup,
        ImportFBX,
        ImportIFC,
        Rhino,
        WelraRio,
        Tekla,
        ExportIFC,
        ImportOBJ,
        Inventor,
        VectorWorks,
        Bentley
    }
}
