/*
 * Enumerates application kinds, each with an explicit integer value, so a member's number stays
 * fixed even if members are reordered or new ones inserted.
 */
namespace DorviLin
{
    public enum AppType
    {
        Share = 0,
        ShareGUI = 1,
        Console = 2,
        Editor = 3,
        Viewer = 4,
        Revit = 5,
        Autocad = 6,
        Navisworks = 7,
        NavisworksClashes = 8,
        Archicad = 9,
        Sketchup = 10,
        ImportFBX = 11,
        ImportIFC = 12,
        Rhino = 13,
        WelraRio = 14,
        Tekla = 15,
        ExportIFC = 16,
        ImportOBJ = 17,
        Inventor = 18,
        VectorWorks = 19,
        Bentley = 20
    }
}
