/*
 * Lists the application kinds a peer reports; ServiceClient.NewAppMirror picks a mirror client
 * class from each.
 */
using System;
using DorviLin;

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
};
}
