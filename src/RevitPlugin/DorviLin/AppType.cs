/*
 * Lists application kinds as plain enum members without explicit values, so each member's integer
 * value follows its position in the list.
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
