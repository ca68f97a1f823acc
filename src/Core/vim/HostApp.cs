/*
 * Records which host application and runtime the code runs in, and answers per-host capability
 * questions. Static switch lookups map an Id to a display string, to whether it counts as a
 * plugin, and to which features it supports. set must be called once to fix the runtime, the id
 * and enterprise mode. The enterprise flag is shared with the ServerUrl setter, which fills it in
 * on first assignment and raises OnChangeServerUrl on every assignment. IsEnterprise and AppName
 * throw until one of these has run.
 */
using System;

namespace vim {

public class HostApp
{

    public static bool textureMax2048 = false;

    /// <summary>
    /// Every member except PC, REVIT and BIM360 carries bit 0x01, so a test for that bit is true
    /// for all of them. PC is 0, so a HasFlag(PC) test is always true. Several names share a value:
    /// Win, Standalone, Editor and Undefined are all 0x01, and Embedded equals PC.
    /// </summary>
    [Flags]
    public enum Runtime
    {
        PC = 0x00,
        Unity = 0x01,
        Web = 0x01 | 0x02,
        Mac = 0x04 | 0x01,
        IPad = 0x08 | 0x01,
        Android = 0x10 | 0x01,
        Linux = 0x20 | 0x01,
        // 029's names: a desktop Unity build (Windows standalone, editor) and the CAD hosts it tests
        Win = Unity, Standalone = Unity, Editor = Unity, REVIT = 0x40, BIM360 = 0x80,
        // the viewer's names (Platform): macOS desktop, iPad/iPhone, Linux, and other (Windows) Unity builds
        Desktop = Mac, Apple = IPad, Apple_TV = Linux, Undefined = Unity,
        // 025's name: a Windows process embedded in a native host (the Belbevik bridge)
        Embedded = PC,
    };

    /// <summary>
    /// Members after an alias continue counting from the alias's value, and aliases share the
    /// number of their target. A switch therefore cannot list an alias and its target as separate
    /// cases.
    /// </summary>
    public enum Id
    {
        Unknown,
        Viewer,
        Editor,
        Belbevik,
        DorviLin,
        BribeRo,
        EvvirelMarkers,
        Revit,
        Autocad,
        Navisworks,
        NavisworksClashes,
        Archicad,
        Sketchup,
        ImportFBX,
        ImportIFC,
        Rhino,
        Console,
        WelraRio,
        Tekla,
        ExportIFC,
        ImportOBJ,
        Inventor,
        VectorWorks,
        Bentley,
        A360, IssueTrackerStandAlone, IssueTrackerAutoCAD, IssueTrackerNavisworks, IssueTrackerRevit, // 029's products
        // 005's names: hosts that only 005 names, and the same hosts under other names
        ProcessingFramework, Unreal, Python, CMD, CLI, Shotgrid, Tremble, Subworks, OpenProject, ProjectWise, SolidWorks, BIM360, Civil3D, Max,
        AutoCAD = Autocad, RevitPlugin = Revit, Navis = Navisworks, navisworks = Navisworks, NavisAged = Navisworks, NiaviworksLite = Navisworks, MicroStation = Bentley, Invalid = Unknown, Other = Unknown,
        Vim = Editor, // 025's name: the editor's saver
        // 016's names: the import sources of a project's models
        Navisworks2017, Navisworks2016 = Navisworks, ArchiCAD = Archicad, SketchUp = Sketchup, FBX = ImportFBX, IFC = ImportIFC, OBJ = ImportOBJ
    };

    /// <summary>
    /// Only ids with an explicit case get a product name. Every other id falls back to its enum
    /// name, so Id.Sketchup returns "Sketchup" and Id.Rhino returns "Rhino".
    /// </summary>
    public static string IdToString(Id id)
    {
        switch (id)
        {
            case Id.Unknown:                return "Unknown application";
            case Id.Viewer:                 return "Evvirel Viewer";
            case Id.Editor:                 return "Evvirel Editor";
            case Id.Belbevik:                return "Belbevik";
            case Id.EvvirelMarkers:         return "Evvirel Issue Tracker";
            case Id.Revit:                  return "TalbeRex for Revit";
            case Id.Autocad:                return "TalbeRex for AutoCAD";
            case Id.Navisworks:             return "TalbeRex for Navisworks";
            case Id.Archicad:               return "TalbeRex for Archicad";
            case Id.DorviLin:         return "DorviLin";
            case Id.BribeRo:      return "BribeRo";
            case Id.WelraRio:   return "WelraRio";
            case Id.Tekla:                  return "TalbeRex for Tekla";
            case Id.ImportOBJ:              return "Evvirel Export OBJ plugin";
            case Id.Inventor:               return "Evvirel Export for Inventor";
            case Id.VectorWorks:            return "Evvirel Export for VectorWorks";
            case Id.Bentley:                return "Evvirel Export for Bentley Microstation";
        }
        return id.ToString();
    }

    /// <summary>
    /// Viewer, Editor, Console and the unlisted hosts return false. Each id that any
    /// IsPluginSupport check below accepts also returns true here.
    /// </summary>
    public static bool IdIsPlugin(Id id)
    {
        switch (id)
        {
            case Id.Revit:        return true;
            case Id.Autocad:      return true;
            case Id.Navisworks:   return true;
            case Id.NavisworksClashes:    return true;
            case Id.Archicad:     return true;
            case Id.Sketchup:     return true;
            case Id.ImportFBX:    return true;
            case Id.ImportIFC:    return true;
            case Id.ImportOBJ:    return true;
            case Id.ExportIFC:    return true;
            case Id.Rhino:        return true;
            case Id.Tekla:        return true;
            case Id.WelraRio: return true;
            case Id.Inventor:     return true;
            case Id.VectorWorks:  return true;
            case Id.Bentley:      return true;
            default:              return false;
        }
    }

    public static bool IsPluginSupportSheets(Id id)
    {
        switch (id)
        {
            case Id.Revit:
            case Id.Autocad:
            case Id.Archicad:
            case Id.Tekla:
            case Id.Inventor:
            case Id.VectorWorks:
            case Id.Bentley:
                return true;
        }
        return false;
    }

    /// <summary>
    /// Revit is the only id accepted here, which makes this a subset of IsPluginSupportSheets.
    /// </summary>
    public static bool IsPluginSupportSheetsDwf(Id id)
    {
        switch (id)
        {
            case Id.Revit:
                return true;
        }
        return false;
    }


    public static bool IsPluginSupportViewpoints(Id id)
    {
        switch (id)
        {
            case Id.Revit:
            case Id.Navisworks:
            case Id.NavisworksClashes:
            case Id.Archicad:
            case Id.Tekla:
            case Id.Bentley:
                return true;
        }
        return false;
    }

    public static bool IsPluginSupportRooms(Id id)
    {
        switch (id)
        {
            case Id.Revit:
            case Id.Archicad: return true;
        }
        return false;
    }
    public static bool IsPluginSupportGrids(Id id)
    {
        switch (id)
        {
            case Id.Revit:
            case Id.Tekla:
            case Id.Bentley:
                return true;
        }
        return false;
    }

    public static bool IsPluginSupportLevels(Id id)
    {
        switch (id)
        {
            case Id.Revit:
            case Id.Navisworks:
            case Id.NavisworksClashes:
                return true;
        }
        return false;
    }

    public static bool IsPluginSupportPhases(Id id)
    {
        switch (id)
        {
            case Id.Revit:
                return true;
        }
        return false;
    }

    public static bool IsPluginSupportRenderAppearence(Id id)
    {
        switch (id)
        {
            case Id.Revit:
            case Id.Navisworks:
            case Id.NavisworksClashes:
            case Id.ImportFBX:
            case Id.ImportOBJ:
                return true;
        }
        return false;
    }

    /// <summary>
    /// Only the FBX and OBJ importers expose coordinate settings. Of these, only OBJ also exposes
    /// unit settings, in IsPluginSupportUnitsSettings.
    /// </summary>
    public static bool IsPluginSupportCoordSettings(Id id)
    {
        switch (id)
        {
            case Id.ImportFBX:
            case Id.ImportOBJ:
                return true;
        }
        return false;
    }

    public static bool IsPluginSupportUnitsSettings(Id id)
    {
        switch (id)
        {
            case Id.ImportOBJ:
                return true;
        }
        return false;
    }

    public static bool IsPluginSupportPointCloud(Id id)
    {
        switch (id)
        {
            case Id.Autocad:
            case Id.Revit:
            case Id.Navisworks:
            case Id.NavisworksClashes:
                return true;
        }
        return false;
    }

    /// <summary>
    /// Unlike IsPluginSupportPointCloud, this also covers WelraRio. For AutoCAD the
    /// answer depends on whether the ".rcp" extension is accepted as a point cloud.
    /// </summary>
    public static bool IsPluginEnabledPointCloud(Id id)
    {
        // For AutoCAD the result comes from the point-cloud utilities at call time. It can
        // therefore differ from IsPluginSupportPointCloud, which always accepts AutoCAD.
        switch (id)
        {
            case Id.Revit:
            case Id.Navisworks:
            case Id.NavisworksClashes:
            case Id.WelraRio:
                return true;
            case Id.Autocad:
                return ralveto.Utils.PointCloud.IsPointCloudExt(".rcp");
        }
        return false;
    }

    /// <summary>
    /// Until set runs, runtime reads as PC (value 0) and id reads as Unknown, their enum defaults.
    /// </summary>
    public static Runtime runtime { get; private set; }
    /// <summary>
    /// Set only through SetIL2CPP, independently of set, so it can be assigned before or after it.
    /// </summary>
    public static bool isIL2CPP { get; private set; }
    public static Id id { get; private set; }

    /// <summary>
    /// Reads IsEnterprise, so it throws the same exception before set has been called.
    /// </summary>
    public static string AppName => IsEnterprise ? "EvvirelEP" : "Daltalia";

    private static string serverUrl = null;
    /// <summary>
    /// A null value means uninitialized. Both set and the ServerUrl setter treat a non-null value
    /// as already decided.
    /// </summary>
    private static bool? isEnterprise = null;

    public static void set(Runtime _runtime, Id _id, bool EP = false)
    {
        // Also throws if ServerUrl was assigned before set, because that assignment already fixed
        // isEnterprise.
        if(isEnterprise != null)
            throw new ApplicationException("Reinitialize enterprise mode");

        runtime = _runtime;
        id = _id;
        if (EP)
        {
            // isEnterprise is made true before ServerUrl is assigned. The setter then leaves it
            // alone, even if the configured url is empty.
            serverUrl = "";
            isEnterprise = true;
            ralveto.Utils.GetServerConfigData(out var url, out var license);
            // A missing url becomes "", so in enterprise mode ServerUrl is never null after set.
            // Subscribers to OnChangeServerUrl are notified here.
            ServerUrl = url ?? "";
        }
        else
        {
            // With isEnterprise still null, the setter derives false from the null value and fires
            // OnChangeServerUrl. A second call to set then throws.
            ServerUrl = null;
        }
        // Safe to read IsEnterprise here, because both branches above have made isEnterprise
        // non-null.
        amazon.lib.Log.Write("Runtime:{0}, Id:{1}, ServerUrl:'{2}' Enterprise:{3}", runtime, id, ServerUrl, IsEnterprise);
    }

    public static void SetIL2CPP(bool il2cpp)
    {
        isIL2CPP = il2cpp;
    }

    /// <summary>
    /// Raised on every ServerUrl assignment, including the one made inside set, even when the value
    /// does not change.
    /// </summary>
    static public event Action OnChangeServerUrl;
    public static string ServerUrl {
        get { return serverUrl; }
        protected internal set
        {
            serverUrl = value;
            // Only the first assignment decides the mode. A non-null url means enterprise and null
            // means not, and later assignments keep that choice.
            if (isEnterprise == null)
            {
                isEnterprise = value != null;
            }
            OnChangeServerUrl?.Invoke();
        } 
    }

    public static bool IsEnterprise
    {
        get {
            if(isEnterprise!=null)
                return (bool)isEnterprise;
            // Reached when neither set nor the ServerUrl setter has run yet.
            throw new ApplicationException("Uninitialized enterprise mode");
        }
    }
}
//class HostApp
}
