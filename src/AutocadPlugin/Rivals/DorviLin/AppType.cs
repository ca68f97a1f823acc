/*
 * Lists the application kinds this code distinguishes, numbered from zero in declared order, so
 * inserting or reordering members shifts every later value.
 */
namespace DorviLin
{
    public enum AppType
    {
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
