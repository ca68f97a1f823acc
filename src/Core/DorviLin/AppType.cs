/*
 * Lists the host applications and tools as named integer values. Most members have their own
 * number from 0 to 48. The rest are aliases that reuse another member's value, so comparing or
 * parsing an alias gives the same value as the member it points to.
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
        Bentley = 20,
        // 005's names: the same apps under other names, and hosts that only 005 names (never connected here)
        AutoCAD = Autocad, MicroStation = Bentley, Navis = Navisworks, NavisAgedTimestamp = Navisworks, NavisworksPlugIn = Navisworks, NavisworksViewer = Navisworks, NavisworksWebExport = Navisworks,
        /// <summary>
        /// Distinct hosts continue after Bentley = 20. Each number from 0 through 48 is held by
        /// exactly one non-alias member, so a new distinct member needs 49 or above.
        /// </summary>
        CADPlugIn = 21, CLI = 22, CMD = 23, Calc = 24, Expert = 25, OpenProject = 26, PlantPersonal = 27, Positioning = 28, Processing = 29, ProjectWise = 30, Python = 31, Schedule = 32,
        /// <summary>
        /// Editor3D jumps to 46 because 43 to 45 are assigned on the next line.
        /// </summary>
        Shotgrid = 33, SoftPM = 34, Subworks = 35, SyncHost = 36, Task = 37, Tremble = 38, Unreal = 39, appClassicEditor = 40, appClassicEditorLocalServer = 41, appSnapshotModelCompare = 42, Editor3D = 46, Editor360 = 47, Editorphoto360 = 48,
        dRofus = 43, BIM360 = 44, Civil3D = 45,
        // 025's name: the editor companion (Belbevik's EditorMaster)
        WEB = Editor
    }
}
