/*
 * Lists application and import or export kinds as enum values numbered implicitly from zero in
 * declaration order.
 */
namespace DorviLin {
  public enum AppType {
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
    Bentley,
  }
}
