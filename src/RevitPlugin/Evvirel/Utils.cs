/*
 * Static helpers for a Revit add-in that turns Revit documents, views, parameters and markers into
 * scene and camera data for the vim viewer types. Many methods read the static UIApp and UIDoc, so
 * the caller must set them before use. Several static caches are shared across calls: units per
 * document, document names, hash-collision checkers and the link-path map. Those caches live until
 * their clear or reinit methods run. Coordinates go to viewer axes as (X,Y,Z) → (-X,Z,-Y), and
 * FromVector3d maps them back. Document traversals run a callback on a host before its loaded
 * links and stop as soon as the callback returns false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using Microsoft.Win32;

using vim;
using vim.Vimexp2;

using ralveto;
using vimexp;
using Units = Autodesk.Revit.DB.Units;
using Level = Autodesk.Revit.DB.Level;
using BoundingBoxXYZ = Autodesk.Revit.DB.BoundingBoxXYZ;
using SViewPoints = vim.SViewPoints;
using Guid = System.Guid;

namespace Evvirel
{
    /// <summary>
    /// Every member is static, so all state here is process-wide and shared by every caller.
    /// </summary>
    public class Utils
    {
	/// <summary>
	/// Carries what ReloadActivDocumentWithOtherWorksets needs to reopen a project: the worksets to
	/// open, the model path, whether to reload latest, and the view to activate afterwards.
	/// </summary>
	public class Reload_Options
	{
	    /// <summary>
	    /// Ids of the worksets to open on reopen; if this list is empty,
	    /// ReloadActivDocumentWithOtherWorksets does nothing.
	    /// </summary>
	    public List<WorksetId> m_real_view_worksets;
	    public ModelPath m_night_projectPath;
	    public bool m_isReloadLatest = false;
	    /// <summary>
	    /// UniqueId of a 3D view, looked up with Document.GetElement after reopening; null or empty
	    /// leaves the active view as Revit chose it.
	    /// </summary>
	    public string m_view_uuid;
	}

	/// <summary>
	/// Pending reload options; OpenAndSyncRevitProject sets this back to null after every open.
	/// </summary>
	public static Utils.Reload_Options reload_otions = null;

	/// <summary>
	/// Read by UnloadLinkedFile and OrtoToPerspective; it must point at the document to work on
	/// before they are called.
	/// </summary>
	public static UIDocument UIDoc { get; set; }
	/// <summary>
	/// Used by most document and reload methods; A360SearchingLocalCopyForProject and
	/// RelinqishAllWorkSharedDocuments return early when it is null.
	/// </summary>
	public static UIApplication UIApp { get; set; }

	public static HookManager Hook_Wnd { get; set; }

	/// <summary>
	/// Maps a category to an export object type by its built-in category id; a null category or id,
	/// or any id matched by no case, gives Invalid.
	/// </summary>
	public static ObjectDesc.ObjectType ParseType(Category cat)
	{
	    if (cat == null ||
		cat.Id == null)
	    {
		return ObjectDesc.ObjectType.Invalid;
	    }
	    ObjectDesc.ObjectType type = ObjectDesc.ObjectType.Invalid;

	    // The category's integer id is reinterpreted as the enum, so the numeric case labels below
	    // match by raw value whether or not the enum names them.
	    BuiltInCategory bbc = (BuiltInCategory)cat.Id.IntegerValue;
	    switch (bbc)
	    {
	    case BuiltInCategory.OST_Topography:
	    case (BuiltInCategory)(-2001341):
	    case (BuiltInCategory)(-2001220):
		type = ObjectDesc.ObjectType.Topography;
		break;
	    case BuiltInCategory.OST_Walls:
	    case (BuiltInCategory)(-2000580):
	    case (BuiltInCategory)(-2000581):
	    case (BuiltInCategory)(-2000582):
	    case (BuiltInCategory)(-2000583):
	    case (BuiltInCategory)(-2000584):
	    case (BuiltInCategory)(-2000585):
	    case (BuiltInCategory)(-2000586):
		type = ObjectDesc.ObjectType.Walls;
		break;
	    case BuiltInCategory.OST_Floors:
	    // Structural framing is grouped with floors and gets the Floors type.
	    case BuiltInCategory.OST_StructuralFraming:
	    case (BuiltInCategory)(-2000600):
	    case (BuiltInCategory)(-2000601):
	    case (BuiltInCategory)(-2000602):
	    case (BuiltInCategory)(-2000603):
	    case (BuiltInCategory)(-2000604):
	    case (BuiltInCategory)(-2000605):
	    case (BuiltInCategory)(-2000606):
		type = ObjectDesc.ObjectType.Floors;
		break;
	    case BuiltInCategory.OST_Ceilings:
	    case (BuiltInCategory)(-2000610):
	    case (BuiltInCategory)(-2000611):
	    case (BuiltInCategory)(-2000612):
	    case (BuiltInCategory)(-2000613):
	    case (BuiltInCategory)(-2000614):
	    case (BuiltInCategory)(-2000615):
	    case (BuiltInCategory)(-2000616):
		type = ObjectDesc.ObjectType.Ceilings;
		break;
	    case BuiltInCategory.OST_Roofs:
	    case (BuiltInCategory)(-2000590):
	    case (BuiltInCategory)(-2000591):
	    case (BuiltInCategory)(-2000592):
	    case (BuiltInCategory)(-2000593):
	    case (BuiltInCategory)(-2000594):
	    case (BuiltInCategory)(-2000595):
	    case (BuiltInCategory)(-2000596):
		type = ObjectDesc.ObjectType.Roofs;
		break;
	    case (BuiltInCategory)(-2001263):
		type = ObjectDesc.ObjectType.Pads;
		break;
	    case BuiltInCategory.OST_Stairs:
	    // Ramps share the Stairs type.
	    case BuiltInCategory.OST_Ramps:
		type = ObjectDesc.ObjectType.Stairs;
		break;
	    case BuiltInCategory.OST_Columns:
	    case BuiltInCategory.OST_StructuralColumns:
		type = ObjectDesc.ObjectType.Columns;
		break;
	    case BuiltInCategory.OST_StairsRailing:
	    case BuiltInCategory.OST_StairsRailingBaluster:
	    case (BuiltInCategory)(-2000128):
	    case (BuiltInCategory)(-2000175):
	    case (BuiltInCategory)(-2000946):
	    case (BuiltInCategory)(-2000947):
	    case (BuiltInCategory)(-2000948):
		type = ObjectDesc.ObjectType.Railings;
		break;
	    case BuiltInCategory.OST_Doors:
		type = ObjectDesc.ObjectType.Doors;
		break;
	    case BuiltInCategory.OST_Windows:
	    // Curtain wall panels and mullions are reported as Windows.
	    case BuiltInCategory.OST_CurtainWallPanels:
	    case BuiltInCategory.OST_CurtainWallMullions:
		type = ObjectDesc.ObjectType.Windows;
		break;
	    case BuiltInCategory.OST_Furniture:
		type = ObjectDesc.ObjectType.Furniture;
		break;
	    case BuiltInCategory.OST_Planting:
		type = ObjectDesc.ObjectType.Planting;
		break;
	    case BuiltInCategory.OST_Entourage:
		type = ObjectDesc.ObjectType.Entourage;
		break;
	    case BuiltInCategory.OST_DuctAccessory:
	    case BuiltInCategory.OST_PipeAccessory:
		type = ObjectDesc.ObjectType.Accessories;
		break;
	    default:
		break;
	    }
	    return type;
	}

	/// <summary>
	/// Seeds the running minimum with points[0], so the list must hold at least one point; an empty
	/// list fails on that read before the loop. Example: X values 3, -2, 5 give -2.
	/// </summary>
	public static double GetMinX(IList<XYZ> points)
	{
	    double val = points[0].X;
	    foreach (XYZ point in points)
	    {
		val = val < point.X ? val : point.X;
	    }
	    return val;
	}

	/// <summary>
	/// Same seed-and-scan as GetMinX but keeps the larger X; X values 3, -2, 5 give 5.
	/// </summary>
	public static double GetMaxX(IList<XYZ> points)
	{
	    double val = points[0].X;
	    foreach (XYZ point in points)
	    {
		val = val > point.X ? val : point.X;
	    }
	    return val;
	}

	/// <summary>
	/// Minimum of Z, seeded from points[0]; needs a non-empty list.
	/// </summary>
	public static double GetMinZ(IList<XYZ> points)
	{
	    double val = points[0].Z;
	    foreach (XYZ point in points)
	    {
		val = val < point.Z ? val : point.Z;
	    }
	    return val;
	}

	/// <summary>
	/// Maximum of Z, seeded from points[0]; needs a non-empty list.
	/// </summary>
	public static double GetMaxZ(IList<XYZ> points)
	{
	    double val = points[0].Z;
	    foreach (XYZ point in points)
	    {
		val = val > point.Z ? val : point.Z;
	    }
	    return val;
	}

	/// <summary>
	/// Units per Document instance, filled lazily by GetUnits; entries stay until ReinitUnits
	/// replaces the dictionary.
	/// </summary>
	private static Dictionary<Document, Units> m_units = new Dictionary<Document, Units>();
	/// <summary>
	/// Drops every cached Units object, so the next GetUnits call reads the document's units again.
	/// </summary>
	public static void ReinitUnits()
	{
	    m_units = new Dictionary<Document, Units>();
	}

	/// <summary>
	/// Returns the cached Units for the document, reading doc.GetUnits only on the first request
	/// for that document.
	/// </summary>
	public static Units GetUnits(Document doc)
	{
	    Units units = null;
	    if (m_units.TryGetValue(doc, out units))
	    {
		return units;
	    }
	    units = doc.GetUnits();
	    m_units.Add(doc, units);
	    return units;
	}

	/// <summary>
	/// Set by both folder methods below to the Textures folder under the user's temp path.
	/// </summary>
	public static string TempTextureFolder { get; set; }

	/// <summary>
	/// Creates the folder only if it is missing; repeated calls are harmless.
	/// </summary>
	public static void CreateTemTextureFolder()
	{
	    TempTextureFolder = Path.Combine(Path.GetTempPath(), "Textures");
	    if (!Directory.Exists(TempTextureFolder))
	    {
		Directory.CreateDirectory(TempTextureFolder);
	    }
	}

	/// <summary>
	/// Deletes the folder recursively with all its files, so it must run only when no texture in it
	/// is still needed.
	/// </summary>
	public static void RemoveTemTextureFolder()
	{
	    TempTextureFolder = Path.Combine(Path.GetTempPath(), "Textures");
	    if (Directory.Exists(TempTextureFolder))
	    {
		Directory.Delete(TempTextureFolder, true);
	    }
	}

	/// <summary>
	/// The label goes into groupParamName and the return value is null on every path. The group
	/// enum name loses its first three characters and underscores become spaces: PG_IDENTITY_DATA
	/// gives "IDENTITY DATA". A null parameter leaves the builder empty.
	/// </summary>
	public static string GetParamerterGroup(Parameter paramerter, StringBuilder groupParamName)
	{
	    groupParamName.Clear();
	    if (paramerter == null) return null;
	    groupParamName.Append(paramerter.Definition.ParameterGroup.ToString().Substring(3).Replace('_', ' '));
	    return null;
	}

	/// <summary>
	/// Unloads every Revit link type in UIDoc's document whose external file status is Loaded; link
	/// types already unloaded or without an external reference are skipped.
	/// </summary>
	public static void UnloadLinkedFile()
	{
	    Document doc = UIDoc.Document;
	    List<RevitLinkType> lst = new List<RevitLinkType>();
	    FilteredElementCollector collector = new FilteredElementCollector(doc);
	    foreach (Element elem in collector.OfClass(typeof(RevitLinkType)))
	    {
		ExternalFileReference ExternalFileReference = elem.GetExternalFileReference();
		if (ExternalFileReference != null)
		{
		    LinkedFileStatus status = ExternalFileReference.GetLinkedFileStatus();
		    if (status == LinkedFileStatus.Loaded)
		    {
			RevitLinkType revitlinktype = elem as RevitLinkType;
			lst.Add(revitlinktype);
			revitlinktype.Unload(null);
		    }
		}
	    }
	}

	public static void ReloadLinkedFile()
	{
	}

	/// <summary>
	/// Renders a parameter's value as text by its storage type; doc defaults to the current
	/// document on DocStack.
	/// </summary>
	public static string GetParamerterValue(Parameter paramerter, Document doc = null)
	{
	    if (doc == null)
		doc = DocStack.GetCurrent();
	    StorageType st = paramerter.StorageType;
	    switch (st)
	    {
	    case StorageType.Double:
		try
		{
		    // Doubles are formatted with the document's cached units and the definition's unit
		    // type. If formatting throws for any reason, the raw AsDouble value in Revit internal
		    // units is returned instead.
		    return UnitFormatUtils.Format(GetUnits(doc), paramerter.Definition.UnitType, paramerter.AsDouble(), false, false);
		}
		catch (Exception)
		{
		    return paramerter.AsDouble().ToString();
		}
	    case StorageType.ElementId:
		{
		    // ElementId parameters show the referenced element's name; a missing element gives
		    // null, not an empty string.
		    Element element = doc.GetElement(paramerter.AsElementId());
		    if (element == null)
		    {
			return null;
		    }
		    return element.Name;
		}

	    case StorageType.Integer:
		return paramerter.AsInteger().ToString();
	    case StorageType.String:
		return paramerter.AsString();
	    default: break;
	    }
	    return null;
	}

	/// <summary>
	/// Reads the parameter as an integer workset id and returns that workset's name. An invalid id,
	/// a missing workset or any exception gives an empty string.
	/// </summary>
	public static string GetWorksetByParameter(Parameter paramerter, Autodesk.Revit.DB.Document doc)
	{
	    string val = string.Empty;
	    try
	    {
		int workset_id_int = paramerter.AsInteger();
		var worksetTable = doc.GetWorksetTable();
		WorksetId workset_id = new WorksetId(workset_id_int);
		// The invalid id is screened out first, so GetWorkset is never asked for it.
		Workset workset = WorksetId.InvalidWorksetId == workset_id ? null : worksetTable.GetWorkset(workset_id);
		if (workset != null)
		{
		    val = workset.Name;
		}
	    }
	    catch (Exception ex) // occur inexplicably in revit 2018
	    {
		amazon.lib.Log.Write("GetWorksetByParameter exception: {0}", ex.ToString());
	    }
	    return val;
	}

	/// <summary>
	/// Same rules as the overload above, but the caller supplies the units and the document, so
	/// neither the units cache nor DocStack is used.
	/// </summary>
	public static string GetParamerterValue(Parameter paramerter, Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.Units units)
	{
	    StorageType st = paramerter.StorageType;
	    switch (st)
	    {
	    case StorageType.Double:
		try
		{
		    return UnitFormatUtils.Format(units, paramerter.Definition.UnitType, paramerter.AsDouble(), false, false);
		}
		catch (Exception)
		{
		    return paramerter.AsDouble().ToString();
		}
	    case StorageType.ElementId:
		{
		    Element element = doc.GetElement(paramerter.AsElementId());
		    if (element == null)
		    {
			return null;
		    }
		    return element.Name;
		}

	    case StorageType.Integer:
		return paramerter.AsInteger().ToString();
	    case StorageType.String:
		return paramerter.AsString();
	    default: break;
	    }
	    return null;
	}

	/// <summary>
	/// Builder form of the same conversion. The builder is cleared first, so a missing referenced
	/// element or an unhandled storage type leaves it empty rather than producing null.
	/// </summary>
	public static void GetParamerterValue(Parameter paramerter, Document doc, StringBuilder val)
	{
	    val.Clear();
	    if (doc == null)
		doc = DocStack.GetCurrent();
	    StorageType st = paramerter.StorageType;
	    switch (st)
	    {
	    case StorageType.Double:
		try
		{
		    Units units = GetUnits(doc);
		    val.Append(UnitFormatUtils.Format(units, paramerter.Definition.UnitType, paramerter.AsDouble(), false, false));
		}
		catch (Exception)
		{
		    val.Append(paramerter.AsDouble().ToString());
		}
		break;
	    case StorageType.ElementId:
		{
		    Element element = doc.GetElement(paramerter.AsElementId());
		    if (element != null)
		    {
			val.Append(element.Name);
		    }
		    break;
		}

	    case StorageType.Integer:
		val.Append(paramerter.AsInteger().ToString());
		break;
	    case StorageType.String:
		val.Append(paramerter.AsString());
		break;
	    default: break;
	    }
	}

	/// <summary>
	/// Looks for the add-in's install folder in the registry. It returns the first "Location" value
	/// that names an existing directory, else an empty string.
	/// </summary>
	public static string GetLighterLocation()  // evvirel lighter path
	{
	    string result = string.Empty;
	    const string keyName = @"Software\Daltalia LLC\Evvirel4";
	    // First try: the machine hive through the process's default registry view; a 32-bit
	    // process sees the redirected view here.
	    RegistryKey key = Registry.LocalMachine.OpenSubKey(keyName, false);
	    if (key != null)
	    {
		result = key.GetValue("Location") as string;
		if (result != null &&
		    Directory.Exists(result))
		{
		    return result;
		}
	    }
	    // Second try: the same key under the current user's hive.
	    key = Registry.CurrentUser.OpenSubKey(keyName, false);
	    if (key != null)
	    {
		result = key.GetValue("Location") as string;
		if (result != null &&
		    Directory.Exists(result))
		{
		    return result;
		}
	    }
	    //----------- Try to get in long way ---------------
	    using (RegistryKey LocalMachine64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
	    {
		// Last try: the machine hive's explicit 64-bit view, which reaches the key even when the
		// default view was redirected.
		if (LocalMachine64 != null)
		{
		    key = LocalMachine64.OpenSubKey(keyName, false);
		    if (key != null)
		    {
			result = key.GetValue("Location") as string;
			if (result != null &&
			    Directory.Exists(result))
			{
			    return result;
			}
		    }
		}
	    }
	    return string.Empty;
	}


	/// <summary>
	/// Fills the current scene's extra texture search paths from Revit.ini, resolving ".."-relative
	/// entries against Revit's install folder read from the Uninstall registry key.
	/// </summary>
	public static void SearchingAddititonalTexturePaths()
	{
	    RegistryKey HKLocalMachineKey = null;
	    string prog_path = null;
	    // Two candidate key names are built, one from VersionName and one from "Revit " plus
	    // VersionNumber, because the install key may use either form.
	    string reg_Path = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + DocStack.GetCurrent().Application.VersionName;
	    string reg_Path_alt = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Revit " + DocStack.GetCurrent().Application.VersionNumber;
	    // The list is cleared before any early return, so a failed lookup leaves it empty rather
	    // than holding stale paths.
	    DocStack.CurrentScene.m_AdditionalTexturePathes.Clear();
	    try
	    {
		// Picks the registry view matching the OS bitness so the Uninstall keys of the installed
		// Revit are visible.
		if (Environment.Is64BitOperatingSystem)
		    HKLocalMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
		else
		    HKLocalMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32); // Registry 32 - for 32-bit system

		try
		{
		    if (HKLocalMachineKey == null || (HKLocalMachineKey.OpenSubKey(reg_Path) == null && HKLocalMachineKey.OpenSubKey(reg_Path_alt) == null))
			return;

		    // Prefers InstallLocation from the VersionName key and falls back to the alternate key
		    // when the first is absent.
		    prog_path = HKLocalMachineKey.OpenSubKey(reg_Path) == null ? (string)HKLocalMachineKey.OpenSubKey(reg_Path_alt).GetValue("InstallLocation") : (string)HKLocalMachineKey.OpenSubKey(reg_Path).GetValue("InstallLocation");

		    if (string.IsNullOrEmpty(prog_path))
			return;

		}
		catch (Exception e)
		{
		    amazon.lib.Log.Write(e.ToString());
		    return;
		}

		// Revit.ini is read from the roaming AppData folder for this Revit version; a missing file
		// adds no paths.
		string iniFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\AutoDesk\\Revit\\" + DocStack.GetCurrent().Application.VersionName + "\\Revit.ini";
		string str = string.Empty;

		if (File.Exists(iniFilePath))
		{
		    using (StreamReader sr = File.OpenText(iniFilePath))
		    {
			while ((str = sr.ReadLine()) != null)
			{
			    // Only the first line containing the setting is used; the loop breaks after it.
			    if (str.Contains("AdditionalRenderAppearancePaths"))
			    {
				// Keeps the text after the first '='. With no '=' IndexOf gives -1, so
				// Substring(0) keeps the whole line.
				str = str.Substring(str.IndexOf('=') + 1);
				string[] pathes = { };
				pathes = str.Split('|');
				foreach (string path in pathes)
				{
				    // Entries containing ".." are joined to the install folder; "..\tex|maps"
				    // gives Path.Combine(install, "..\tex") and "maps".
				    if (path.Contains(".."))
				    {
					DocStack.CurrentScene.m_AdditionalTexturePathes.Add(Path.Combine(prog_path, path));
				    }
				    else
					DocStack.CurrentScene.m_AdditionalTexturePathes.Add(path);
				}
				break;
			    }
			}
		    }
		}
	    }
	    catch (Exception e)
	    {
		amazon.lib.Log.WriteError("SearchingAddititonalTexturePaths", e);
	    }
	}

	/// <summary>
	/// Opens the project with only the user's worksets open, activates it, and then optionally
	/// reloads latest from central.
	/// </summary>
	public static string OpenAndSyncRevitProject(Autodesk.Revit.UI.UIApplication uiapp, string view_uuid, ModelPath projectPath, bool isReloadLatest, IList<Autodesk.Revit.DB.WorksetPreview> allworksetIdsInProject, HashSet<string> user_worksets)
	{
	    string result = null;

	    using (OpenOptions openOptions = new OpenOptions())
	    {
		// to enable other worksets active/inactive
		var worksetConfig1 = new Autodesk.Revit.DB.WorksetConfiguration(Autodesk.Revit.DB.WorksetConfigurationOption.CloseAllWorksets);
		// The using disposes the workset configuration once the document is open.
		using (worksetConfig1)
		{
		    IList<WorksetId> ids = new List<WorksetId>();
		    using (new ralveto.Utils.LogStopwatch(" searching worksets to open ..."))
		    {
			// A workset is opened when its UniqueId string appears in user_worksets; worksets the
			// user has but the project lacks are ignored.
			foreach (var w in allworksetIdsInProject)
			{
			    string user_wname = w.UniqueId.ToString();
			    if (user_worksets.Contains(user_wname))
			    {
				ids.Add(w.Id);
			    }
			}
		    }
		    // With no match Open is never called, so the CloseAllWorksets start leaves every
		    // workset closed.
		    if (ids.Count > 0)
		    {
			worksetConfig1.Open(ids);
		    }
		    openOptions.SetOpenWorksetsConfiguration(worksetConfig1);
		    // Lets a local file owned by another user open, and skips the audit to shorten the
		    // open.
		    openOptions.AllowOpeningLocalByWrongUser = true;
		    openOptions.Audit = false;
		    using (new ralveto.Utils.LogStopwatch("OpenAndActivateDocument"))
		    {
			uiapp.OpenAndActivateDocument(projectPath, openOptions, false);
		    }

		    // Any pending reload request is cleared once this open has happened.
		    Utils.reload_otions = null;

		    // result stays null unless a reload runs, and TryReloadLatest also returns null on
		    // every path, so the outcome shows only in the log.
		    if (isReloadLatest && uiapp.ActiveUIDocument != null && uiapp.ActiveUIDocument.Document != null)
		    {
			result = TryReloadLatest();
		    }
		}
	    }
	    return result;
	}

	/// <summary>
	/// Calls ReloadLatest on UIApp's active document up to three times and stops at the first
	/// success.
	/// </summary>
	public static string TryReloadLatest()
	{
	    // Needs UIApp.ActiveUIDocument to be non-null, since the document is read before the first
	    // attempt.
	    Autodesk.Revit.DB.Document doc = UIApp.ActiveUIDocument.Document;

	    string result = null;
	    const int attempts = 3;
	    for (int i = 0; i < attempts; i++)
	    {
		using (new ralveto.Utils.LogStopwatch(string.Format("try {0} reload latest", i)))
		{
		    try
		    {
			ReloadLatestOptions opts = new ReloadLatestOptions();
			doc.ReloadLatest(opts);
			result = null;
			break;
		    }
		    catch (Exception ex)
		    {
			amazon.lib.Log.Write(ex.ToString());
			result = null;
			// Waits 20 seconds after each failure except the last, so three failures cost 40
			// seconds of sleeping.
			if (i < attempts - 1)
			{
			    System.Threading.Thread.Sleep(20000);
			}

			continue;
		    }
		}
	    }
	    amazon.lib.Log.Write("Synchronize End");
	    return result;
	}

	/// <summary>
	/// Clears this add-in's earlier filters from the view, then applies the marker's filters to it.
	/// </summary>
	public static void SetFilters(View3D view, Document doc, vim.SMarker marker, vim.SMarkerViewFlags markerflags)
	{
	    RV_Filter filter = new RV_Filter(marker, doc);
	    filter.RemoveEvvirelFilters(view);

	    bool enable_isolate = false;
	    // enable_isolate is false here, so the test reduces to: the Mask_Hide bits are set in
	    // markerflags, or the marker is BCF.
	    if ((markerflags & SMarkerViewFlags.Mask_Hide) != 0 && enable_isolate == false || IsBCFMarker(marker))
	    {
		filter.ApplyTransparencyFilter(view);
		filter.ApplyFiltersForEachElement(view);
	    }
	    if (enable_isolate)
		filter.ApplyIsolate(view);
	}

	public static bool IsBCFMarker(vim.SMarker marker)
	{
	    return marker.IsBCF;
	}

	/// <summary>
	/// Frames a 3D view around a marker's selected elements: the camera goes to a corner beyond
	/// their joint bounding box, looks at its centre, and the box becomes the section box.
	/// </summary>
	public static void SetCameraForBCF(Document doc, View3D view, vim.SMarker marker, Func<vim.SMarker, Document, XYZ, XYZ, BoundingBoxXYZ> method_isom_view)
	{
	    try
	    {
		List<Element> selectedElements = RV_Filter.SelemtedMarkerToElements(marker, doc);

		BoundingBoxXYZ bBox = new BoundingBoxXYZ();
		// The box starts inverted (Max at MinValue, Min at MaxValue), so the first real element
		// box replaces it on every axis.
		bBox.Max = new XYZ(double.MinValue, double.MinValue, double.MinValue);
		bBox.Min = new XYZ(double.MaxValue, double.MaxValue, double.MaxValue);
		bool isEmpty = true;
		foreach (Element elem in selectedElements)
		{
		    if (elem == null)
		    {
			continue;
		    }
		    BoundingBoxXYZ tmp = elem.get_BoundingBox(view);
		    if (tmp == null)
		    {
			continue;
		    }
		    // Element boxes are in their own frame; the box transform moves both corners into
		    // model coordinates before they are merged.
		    XYZ max = tmp.Transform.OfPoint(tmp.Max);
		    XYZ min = tmp.Transform.OfPoint(tmp.Min);
		    bBox.Min = new XYZ(bBox.Min.X < min.X ? bBox.Min.X : min.X, bBox.Min.Y < min.Y ? bBox.Min.Y : min.Y, bBox.Min.Z < min.Z ? bBox.Min.Z : min.Z);
		    bBox.Max = new XYZ(bBox.Max.X > max.X ? bBox.Max.X : max.X, bBox.Max.Y > max.Y ? bBox.Max.Y : max.Y, bBox.Max.Z > max.Z ? bBox.Max.Z : max.Z);
		    isEmpty = false;
		}
		// If no selected element has a box in this view, the view is left unchanged.
		if (!isEmpty)
		{
		    XYZ center = bBox.Max.Add(bBox.Min) / 2;
		    // The eye sits one internal unit past Max on each axis and looks toward the centre.
		    XYZ A = bBox.Max + new XYZ(1, 1, 1);
		    XYZ C = A;
		    XYZ vdir5 = (center - A).Normalize();
		    // Up is chosen perpendicular to forward with a raised Z; forward (-1,-1,-1) gives
		    // (-1,-1,2) before normalizing, and (-1,-1,-1)·(-1,-1,2) = 0. A level forward gives
		    // straight up.
		    XYZ vdir3 = (vdir5.Z == 0 ? new XYZ(0, 0, 1) : new XYZ(vdir5.X, vdir5.Y, -(vdir5.X * vdir5.X + vdir5.Y * vdir5.Y) / vdir5.Z)).Normalize(); // vec2 * (0,0,1) = 0

		    ViewOrientation3D orient = new ViewOrientation3D(C, vdir3, vdir5);
		    view.SetOrientation(orient);
		    // The section box is the merged element box, so only the selection stays uncut.
		    view.SetSectionBox(bBox);
		}
	    }
	    catch (Exception ex)
	    {
		amazon.lib.Log.Write("Exception occurred during calculation of camera position by selected elements {0}", ex.ToString());
	    }
	}

	/// <summary>
	/// Reopens the active project with a different set of open worksets, then optionally reloads
	/// latest and activates a stored view.
	/// </summary>
	public static void ReloadActivDocumentWithOtherWorksets(Reload_Options opt)
	{
	    amazon.lib.Log.Write("Schedule export,  reloading  project using current worksets. ");
	    try
	    {
		if (opt != null && opt.m_real_view_worksets.Count > 0 && UIApp.ActiveUIDocument.Document != null)
		{
		    // The active document cannot be closed, so a template is opened and activated first,
		    // which lets the project close.
		    string template_path = PlansExporter.getRevitTemplateFilePath(); //  open any file, because 'ActivDocument.Close' is forbiden now,  we can't close active document
		    Document revit_project_before_reload = UIApp.ActiveUIDocument.Document;
		    UIApp.OpenAndActivateDocument(template_path);
		    // The old project closes without saving, so unsaved changes in it are lost.
		    revit_project_before_reload.Close(false);
		    Document revit_project_active = UIApp.ActiveUIDocument.Document;
		    using (Autodesk.Revit.DB.OpenOptions openOptions = new Autodesk.Revit.DB.OpenOptions())
		    {
			Autodesk.Revit.DB.WorksetConfiguration worksetConfig1 = new Autodesk.Revit.DB.WorksetConfiguration(Autodesk.Revit.DB.WorksetConfigurationOption.CloseAllWorksets);
			// Only the listed worksets open; every other workset stays closed.
			worksetConfig1.Open(opt.m_real_view_worksets);
			openOptions.SetOpenWorksetsConfiguration(worksetConfig1);
			openOptions.AllowOpeningLocalByWrongUser = true;
			openOptions.Audit = false;
			using (new ralveto.Utils.LogStopwatch("Reload document due worksets don't match with reference ones"))
			{
			    UIApp.OpenAndActivateDocument(opt.m_night_projectPath, openOptions, false);
			}
			// After the project is active again, the template document is closed.
			revit_project_active.Close(false);

			if (opt.m_isReloadLatest)
			{
			    TryReloadLatest();
			}
			if (!string.IsNullOrEmpty(opt.m_view_uuid) &&
			    UIApp.ActiveUIDocument != null &&
			    UIApp.ActiveUIDocument.Document != null)
			{
			    UIDocument curUiDoc = UIApp.ActiveUIDocument;
			    // The view is found by UniqueId and accepted only if it is a 3D view; otherwise
			    // the log records it as not found.
			    View3D cur_view_element = curUiDoc.Document.GetElement(opt.m_view_uuid) as View3D;
			    if (cur_view_element != null)
			    {
				curUiDoc.ActiveView = cur_view_element;
				curUiDoc.RefreshActiveView();
			    }
			    else
			    {
				amazon.lib.Log.Write("Set Active View: not found");
			    }
			}
		    }
		}
	    }
	    catch (Exception ex)
	    {
		amazon.lib.Log.Write("Reload revit project failed due exception: {0}", ex.ToString());
	    }
	}


	/// <summary>
	/// Compares the worksets visible in a view with the user's workset set. It returns null when
	/// the counts agree, or else the ids of the visible worksets.
	/// </summary>
	private static List<WorksetId> IsWorksetsTheSameInView(string view_uuid, Document doc, IList<Autodesk.Revit.DB.WorksetPreview> allworksetIdsInProject, HashSet<string> user_worksets)
	{
	    View3D view = doc.GetElement(view_uuid) as View3D;
	    Parameter hidden_params = view.get_Parameter(BuiltInParameter.VIEW_WORKSETS_STATUS);

	    HashSet<string> cur_view_worksets = new HashSet<string>();
	    List<WorksetId> ids = new List<WorksetId>();
	    if (view != null)
	    {
		foreach (var w in allworksetIdsInProject)
		{

		    // Visibility is asked for every workset in the project preview list, in that list's
		    // order.
		    if (view.IsWorksetVisible(w.Id))
		    {
			cur_view_worksets.Add(w.UniqueId.ToString());
			ids.Add(w.Id);
		    }
		}
	    }
	    // Null when the visible count equals the user's count or the project's total. Example: 5
	    // in the project, 3 for the user, 4 visible returns the 4 visible ids.
	    if (cur_view_worksets.Count == user_worksets.Count ||
		cur_view_worksets.Count == allworksetIdsInProject.Count)
	    {
		return null;
	    }
	    amazon.lib.Log.Write("Count of users worksets ({0}) different from cureent count ({1}) for this view : ", user_worksets.Count.ToString(), cur_view_worksets.Count().ToString());
	    return ids;
	}

	/// <summary>
	/// Relinquishes ownership in every loaded linked document of the active document and then in
	/// the host; any exception stops the rest and is only logged.
	/// </summary>
	public static void RelinqishAllWorkSharedDocuments()
	{
	    try
	    {
		if (UIApp != null && UIApp.ActiveUIDocument != null)
		{
		    FilteredElementCollector revitLinkCollector = new FilteredElementCollector(UIApp.ActiveUIDocument.Document).OfCategory(BuiltInCategory.OST_RvtLinks);
		    {
			foreach (Element e in revitLinkCollector)
			{
			    RevitLinkInstance revitLinkInstance = e as RevitLinkInstance;
			    if (revitLinkInstance != null &&
				revitLinkInstance.GetLinkDocument() != null)
			    {
				RelinquishDocument(revitLinkInstance.GetLinkDocument());
			    }
			}
		    }
		    // The host is handled last, after all its links.
		    RelinquishDocument(UIApp.ActiveUIDocument.Document);
		}
	    }
	    catch (Exception ex)
	    {
		amazon.lib.Log.Write("Relinquish RelinqishAllWorkSharedDocuments fail: {0}", ex.Message);
	    }
	}

	/// <summary>
	/// Gives up every element and workset the session holds in a workshared document;
	/// non-workshared documents are only logged and null is ignored.
	/// </summary>
	public static void RelinquishDocument(Document doc)
	{
	    try
	    {
		if (doc != null && doc.IsWorkshared)
		{
		    // RelinquishOptions(true) asks for everything to be relinquished, and the call talks
		    // to the central model.
		    WorksharingUtils.RelinquishOwnership(doc, new RelinquishOptions(true), new TransactWithCentralOptions());
		    amazon.lib.Log.Write("Document Relinquish: {0}", doc.PathName);
		}
		else if (doc != null)
		{
		    amazon.lib.Log.Write("Document is not workshared, relinquish aborted: {0}", doc.PathName);
		}
	    }
	    catch (Exception ex)
	    {
		amazon.lib.Log.Write("Relinquish Ownership fail: " + ex.Message);
	    }

	}

	/// <summary>
	/// Read by OnFailuresProcessing: only while it is true are failing elements deleted on errors.
	/// </summary>
	public static bool IsNightExport { get; set; }

	/// <summary>
	/// Estimates an eye position for a view by zooming its open UI view to fit and sampling a grid
	/// of rays from the screen centre outward. It moves the eye along the view direction relative
	/// to the first surface hit.
	/// </summary>
	private static XYZ RetraceOrto(View3D view3d, UIDocument uiDoc, XYZ position)
	{
	    try
	    {
		XYZ corner1 = null;
		XYZ corner2 = null;
		var uiviews = uiDoc.GetOpenUIViews();

		foreach (UIView uiview in uiDoc.GetOpenUIViews())
		{
		    if (uiview.ViewId.Equals(view3d.Id))
		    {
			// The zoom corners are read after zoom-to-fit, so the sampled rectangle covers what
			// the view shows.
			uiview.ZoomToFit();
			uiview.ZoomToFit();
			corner1 = uiview.GetZoomCorners()[0];
			corner2 = uiview.GetZoomCorners()[1];
			break;
		    }
		}

		// If the view has no open UI view, the input position is returned unchanged;
		// OrtoToPerspective passes null here.
		if (corner1 == null || corner2 == null)
		    return position;

		position = 0.5 * (corner1 + corner2);

		XYZ viewDirection = view3d.ViewDirection;
		XYZ rightDirection = view3d.RightDirection;
		XYZ diagonal = corner2 - corner1;
		// Small zoom, depth algorithm can't give a normal result.
		if (diagonal.GetLength() < 1)
		    return position;

		XYZ upDirection = view3d.UpDirection;
		// Up and right are scaled by the diagonal's share along each, so step*(k)*direction walks
		// across the rectangle. With a 26 by 13 diagonal along right and up, right becomes length
		// 26 and up length 13.
		upDirection *= diagonal.DotProduct(upDirection);
		rightDirection *= diagonal.DotProduct(rightDirection);

		// Half the rectangle's height, later used to back the eye off the hit surface.
		float halfHeight = (float)(0.5 * (upDirection.GetLength()));

		// ищем нашу плоскость перебирая точки выбранной области, расчет ведём строя пирамиды
		int pixelCalc = 25;
		// With 25 samples per side the step is 1/26, so samples sit at 1/26 through 25/26 of the
		// rectangle and never on its edge.
		double step = 1.0 / (pixelCalc + 1);
		bool[,] Checked = new bool[pixelCalc, pixelCalc];
		for (int i = 0; i < pixelCalc; i++)
		{
		    for (int j = 0; j < pixelCalc; j++)
		    {
			Checked[i, j] = false;
		    }
		}
		// Search starts at the centre cell (12,12) and grows one ring per pass.
		int minpos = pixelCalc / 2 + 1;
		int maxpos = pixelCalc / 2 + 1;
		// Pass y=13 checks only (12,12), the middle at 13/26 = 0.5. Each later pass widens the
		// square by one cell per side (3×3, 5×5, …) up to 25×25 at y=1. Checked skips cells
		// already tried.
		for (int y = pixelCalc / 2 + 1; y > 0; y--, minpos--, maxpos++)
		    for (int j = minpos - 1; j < maxpos; j++)
			for (int i = minpos - 1; i < maxpos; i++)
			    if (!Checked[j, i])
			    {
				// The ray starts 10000 units out along viewDirection from the sample point.
				XYZ origin = corner1 + step * ((j + 1) * rightDirection + (i + 1) * upDirection) + 10000 * (viewDirection);
				ReferenceIntersector ri = new ReferenceIntersector(view3d);
				ReferenceWithContext rwc = ri.FindNearest(origin, -viewDirection);
				// With no hit looking back along -viewDirection, the ray is cast the other way.
				if (rwc == null)
				    rwc = ri.FindNearest(origin, viewDirection);

				Checked[j, i] = true;
				if (rwc != null)
				{
				    origin = rwc.GetReference().GlobalPoint;
				    XYZ dir = origin - position;
				    // Depth is the hit's offset from the current position along viewDirection. The
				    // position moves by that depth plus 3*halfHeight, landing one and a half view
				    // heights beyond the hit plane along viewDirection.
				    double currentdepth = viewDirection.DotProduct(dir);
				    double add = 3 * halfHeight;
				    XYZ translation = (currentdepth + add) * viewDirection;
				    position += translation;
				    // Setting i, j and y ends all three loops after the first hit.
				    i = maxpos;
				    j = maxpos;
				    y = 0;
				}
			    }
	    }
	    catch (Exception e)
	    {
		amazon.lib.Log.Write("ERROR at RetraceOrto : " + e.Message);
	    }
	    return position;
	}

	/// <summary>
	/// Works out an eye position for a 3D view of UIDoc's document by making it active, running
	/// RetraceOrto, restoring the earlier active view and closing the view's UI window. It returns
	/// null when the view is not in UIDoc's document or no position was found.
	/// </summary>
	public static XYZ OrtoToPerspective(View3D view3d)
	{
	    XYZ position = null;
	    try
	    {
		if (UIDoc != null && view3d != null)
		{
		    Document doc = UIDoc.Document;

		    // The previously active view is kept so it can be restored after the temporary switch.
		    var check = UIDoc.ActiveView;

		    if (view3d.Document.Equals(doc))
		    {
			try
			{
			    UIDoc.ActiveView = view3d;

			    position = RetraceOrto(view3d, UIDoc, position);

			    UIDoc.ActiveView = check;

			    try
			    {
				if (UIDoc.GetOpenUIViews().Count > 0)
				{
				    // Activating the view opened a UI window for it; that window is closed again
				    // so no extra tab is left open.
				    foreach (UIView uiv in UIDoc.GetOpenUIViews())
				    {
					if (uiv.ViewId == view3d.Id)
					{
					    uiv.Close();
					    break;
					}
				    }
				}
			    }
			    catch (Exception e)
			    {
				amazon.lib.Log.Write("Exception occurred in OrtoToPerspective by clising view : {0}", e);
			    }
			}
			catch (Exception e)
			{
			    amazon.lib.Log.Write("Exception occurred in OrtoToPerspective : {0}", e);
			}
		    }
		}
	    }
	    catch (Exception e)
	    {
		amazon.lib.Log.WriteError("OrtoToPerspective", e);
	    }

	    return position;
	}

	public static string GetApplicationPath()
	{
	    // Revit.exe in the folder the current AppDomain was loaded from.
	    return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Revit.exe");
	}

	/// <summary>
	/// Cuts the link instance name just after its first ".rvt", ignoring case: "Structure.RVT : 2 :
	/// Shared" gives "Structure.RVT". With no ".rvt" the index is -1+4 = 3, so the first three
	/// characters are returned.
	/// </summary>
	public static string GetLinkInstanceFileName(RevitLinkInstance li)
	{
	    const StringComparison comp = StringComparison.InvariantCultureIgnoreCase;
	    string s = li.Name;
	    int index = s.IndexOf(".rvt", comp) + ".rvt".Length;
	    return s.Substring(0, index);
	}

	/// <summary>
	/// Value of the instance's "Name" parameter; a missing parameter or any exception gives an
	/// empty string.
	/// </summary>
	internal static string GetLinkInstanceNum(RevitLinkInstance linkInst)
	{
	    if (linkInst != null)
	    {
		try
		{
		    return linkInst.ParametersMap["Name"].AsString();
		}
		catch
		{
		}
	    }
	    return string.Empty;
	}

	/// <summary>
	/// File name part of GetDocName: "folder\A.rvt" gives "A.rvt"; a title-based name passes
	/// through unchanged.
	/// </summary>
	public static string GetDocId(Document document)
	{
	    return Path.GetFileName(GetDocName(document));
	}

	/// <summary>
	/// Scene id for a document: the 64-bit hash of its GetDocId file name, as decimal text.
	/// </summary>
	public static string GetDocSceneId(Document document)
	{
	    return GetDocSceneId(GetDocId(document));
	}

	/// <summary>
	/// First file name seen for each 64-bit hash, kept for the life of the process to detect
	/// collisions.
	/// </summary>
	static Dictionary<ulong, string> _docSceneIdChecker = new Dictionary<ulong, string>();
	/// <summary>
	/// Returns the hash of docId as decimal text. If another name already produced the same hash,
	/// an error is logged but the shared id is still returned.
	/// </summary>
	internal static string GetDocSceneId(string docId)
	{
	    ulong v = vim.Hash.Long(docId);
	    string oldDocId;
	    if (_docSceneIdChecker.TryGetValue(v, out oldDocId))
	    {
		if (!string.Equals(oldDocId, docId))
		{
		    amazon.lib.Log.WriteError(string.Format("GetDocSceneId : scene '{0}' and '{1}' has same hash {2}", oldDocId, docId, v), null);
		}
	    }
	    else
	    {
		_docSceneIdChecker.Add(v, docId);
	    }
	    return v.ToString();
	}

	/// <summary>
	/// Name cache keyed by Document instance, filled by GetDocName.
	/// </summary>
	static Dictionary<Document, string> docNames = new Dictionary<Document, string>();
	public static void ClearDocNameCache()
	{
	    docNames.Clear();
	}
	/// <summary>
	/// Removes one document's cached name; a document not in the cache is ignored.
	/// </summary>
	public static void RemoveDocFromNameCache(Document document)
	{
	    if (docNames.ContainsKey(document))
		docNames.Remove(document);
	}
	/// <summary>
	/// Returns a stable name for a document: its path, or else its title with ".rvt" appended, or
	/// "noname.rvt". Fixed names are returned for null or invalid documents. Results are cached.
	/// </summary>
	public static string GetDocName(Document document)
	{
	    if (document == null) {
		return "nulldocument.rvt";
	    }
	    if (!document.IsValidObject) {
		amazon.lib.Log.WarningOnce(3, "GetDocName : document.IsValidObject");
		return "invaliddocument.rvt";
	    }
	    string res;
	    try
	    {
		if (docNames.TryGetValue(document, out res))
		{
		    return res;
		}
	    }
	    catch(Exception e)
	    {
		amazon.lib.Log.Write("error getting docName from cache : [{0}]", e.Message);
		// A failing cache lookup clears the whole cache and the name is computed afresh.
		docNames.Clear();
	    }
	    // Path first; unsaved documents fall back to Title, so "Project1" becomes "Project1.rvt",
	    // while a title already ending in ".RVT" is kept as is.
	    res = document.PathName;
	    if (string.IsNullOrEmpty(res))
	    {
		res = document.Title;
		if(string.IsNullOrEmpty(res))
		{
		    res = "noname.rvt";
		}
		else if (!res.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase))
		{
		    res += ".rvt";
		}
	    }
	    
	    try
	    {
		docNames.Add(document, res);
	    }
	    catch (Exception e)
	    {
		amazon.lib.Log.Write("error adding docName to cache : [{0}]", e.Message);
		// If the cache add throws, the whole cache is cleared, but the computed name is still
		// returned.
		docNames.Clear();
	    }
	    

	    return res;
	}

	/// <summary>
	/// Depth-first walk over a document and its loaded links, nested links included, calling action
	/// on each document before its links. A false from action ends the whole walk and returns
	/// false.
	/// </summary>
	public static bool traverseDocs(Document doc, Func<Document, bool> action)
	{
	    FilteredElementCollector collector = new FilteredElementCollector(doc);
	    collector.OfCategory(BuiltInCategory.OST_RvtLinks);
	    if (!action.Invoke(doc))
		return false;
	    foreach (Element e in collector)
	    {
		RevitLinkInstance linkInst = e as RevitLinkInstance;
		if (linkInst != null && linkInst.GetLinkDocument() != null)
		{
		    RevitLinkType linkType = doc.GetElement(linkInst.GetTypeId()) as RevitLinkType;
		    if (linkType != null)
		    {
			try
			{
			    ExternalFileReference extFileRef = linkType.GetExternalFileReference();
			    if (extFileRef != null)
			    {
				String linkToviewer = ModelPathUtils.ConvertModelPathToUserVisiblePath(
					extFileRef.GetAbsolutePath());

				String docFilename = linkInst.GetLinkDocument().PathName;
				// When a loaded link's own PathName differs from its link type's absolute
				// user-visible path, the pair is recorded in m_linkPathToAbsolutePath.
				if (linkToviewer != docFilename)
				{
				    m_linkPathToAbsolutePath.Add(docFilename, linkToviewer);
				}
			    }
			}
			catch (Exception)
			{
			    // catch in casual case if the list is not yet initialized 
			}
		    }

		    // Recursion into the link document; a false anywhere below is returned straight up.
		    if (!traverseDocs(linkInst.GetLinkDocument(), action))
			return false;
		}
	    }
	    return true;
	}

	/// <summary>
	/// Depth-first search below path for the first folder whose full path contains projGuid. It
	/// returns path itself when it already contains projGuid, and null when nothing matches or the
	/// folder is missing.
	/// </summary>
	public static string HierarchicalearchProjectDir(string projGuid, string path)
	{
	    if (path.Contains(projGuid))
		return path;

	    if (Directory.Exists(path))
	    {

		// Subfolders are sorted by creation time and then reversed, so the newest is searched
		// first.
		string[] arr_directories = Enumerable.ToArray(Directory.GetDirectories(path).OrderBy(d => new DirectoryInfo(d).CreationTime));
		Array.Reverse(arr_directories);
		foreach (var d in arr_directories)
		{
		    var res = HierarchicalearchProjectDir(projGuid, d);
		    if (!string.IsNullOrEmpty(res))
			return res;
		}
	    }
	    return null;
	}

	/// <summary>
	/// Depth-first search below projLocalation for a file whose name without extension equals guid.
	/// Files in a folder are checked before its subfolders; null means not found.
	/// </summary>
	public static string FindA360FilePathLocal(string guid, string projLocalation)
	{
	    var all_projFiles = Directory.GetFiles(projLocalation);
	    foreach (var fileName in all_projFiles)
	    {
		var name = Path.GetFileNameWithoutExtension(fileName);
		if (name == guid)
		{
		    return fileName;
		}
	    }
	    string[] arr_EmbracingDirs = Directory.GetDirectories(projLocalation);
	    foreach (var p in arr_EmbracingDirs)
	    {
		var res = FindA360FilePathLocal(guid, p);
		if (!string.IsNullOrEmpty(res))
		    return res;
	    }
	    return null;
	}

	/// <summary>
	/// True only for server paths whose central server path contains "https:"; local and
	/// file-server paths give false.
	/// </summary>
	public static bool A360IsPath(string doc_path)
	{
	    ModelPath mPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(doc_path);
	    if (mPath.ServerPath && mPath.CentralServerPath.Contains("https:"))
	    {
		return true;
	    }
	    return false;
	}

	/// <summary>
	/// For a cloud-hosted active document, finds the local copies of the host and its cloud links
	/// in Revit's CollaborationCache folder and records them in m_linkPathToAbsolutePath.
	/// m_linkPathToAbsolutePath must already exist, or the lookup throws and the exception is only
	/// logged.
	/// </summary>
	public static void A360SearchingLocalCopyForProject()
	{
	    if (UIApp == null)
	    {
		return;
	    }
	    Dictionary<string, string> pathes = new Dictionary<string, string>();
	    string revitVersionName = UIApp.Application.VersionName;
	    // The cache folder is LocalApplicationData\Autodesk\Revit\<version
	    // name>\CollaborationCache.
	    string collaborationCacheDir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), @"Autodesk\Revit", revitVersionName, @"CollaborationCache");
	    try
	    {
		if (A360IsPath(UIApp.ActiveUIDocument.Document.PathName))
		{
		    ModelPath projLocalPath = UIApp.ActiveUIDocument.Document.GetWorksharingCentralModelPath();
		    Document doc = UIApp.ActiveUIDocument.Document;
		    if (projLocalPath != null && projLocalPath.ServerPath)
		    {
			Guid projGuid = projLocalPath.GetProjectGUID();
			// Without a project GUID there is nothing to search for.
			if (projGuid == Guid.Empty) return;
			// The project folder is found by GUID and then searched for the file named after the
			// model GUID.
			string tmp = Evvirel.Utils.HierarchicalearchProjectDir(projGuid.ToString(), collaborationCacheDir);
			Guid projFileGuid = projLocalPath.GetModelGUID();
			string path = Evvirel.Utils.FindA360FilePathLocal(projFileGuid.ToString(), tmp);
			// The host is mapped from its PathName to the cached file only if the two differ and
			// no entry exists yet.
			if (path != doc.PathName && !m_linkPathToAbsolutePath.ContainsKey(doc.PathName))
			{
			    m_linkPathToAbsolutePath.Add(doc.PathName, path);
			}
			FilteredElementCollector revitLinkCollector = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_RvtLinks);
			{
			    foreach (Element e in revitLinkCollector)
			    {
				RevitLinkInstance revitLinkInstance = e as RevitLinkInstance;
				if (revitLinkInstance != null &&
				    revitLinkInstance.GetLinkDocument() != null)
				{
				    Document docLink = revitLinkInstance.GetLinkDocument();
				    if (Evvirel.Utils.A360IsPath(docLink.PathName))
				    {
					ModelPath projLocalLinkPath = docLink.GetWorksharingCentralModelPath();
					// Links are handled only when their central path is itself a cloud path; local
					// links are skipped.
					if (projLocalLinkPath != null && projLocalLinkPath.ServerPath && projLocalLinkPath.CentralServerPath.Contains("https:"))
					{
					    projFileGuid = projLocalLinkPath.GetModelGUID();
					    path = Evvirel.Utils.FindA360FilePathLocal(projFileGuid.ToString(), tmp);
					    // Links are searched in the host project's folder and need a found path, a
					    // path other than the host's, and no existing entry.
					    if (path != null && path != doc.PathName && !m_linkPathToAbsolutePath.ContainsKey(docLink.PathName))
					    {
						m_linkPathToAbsolutePath.Add(docLink.PathName, path);
					    }
					}
				    }
				}
			    }
			}
		    }
		}
	    }
	    catch (Exception e)
	    {
		DorviLin.SLog.Write("Exception occured in A360SearchingLocalCopyForProject {0}", e.ToString());
	    }
	}

	/// <summary>
	/// Maps a document's PathName to the resolved path of its file on disk. It starts null and is
	/// filled by traverseDocs and A360SearchingLocalCopyForProject.
	/// </summary>
	public static Dictionary<string, string> m_linkPathToAbsolutePath = null;
	/// <summary>
	/// Same walk as traverseDocs, but it hands the callback each document with a transform and does
	/// not touch the link-path map.
	/// </summary>
	public static bool traverseLinkDocs(Document doc, Transform tr, Func<Document, Transform, bool> action)
	{
	    FilteredElementCollector collector = new FilteredElementCollector(doc);
	    collector.OfCategory(BuiltInCategory.OST_RvtLinks);
	    if (!action.Invoke(doc, tr))
		return false;
	    foreach (Element e in collector)
	    {
		RevitLinkInstance linkInst = e as RevitLinkInstance;
		if (linkInst != null && linkInst.GetLinkDocument() != null)
		{
		    // Each link gets its own instance's total transform from GetTotalTransform; it is not
		    // combined with the tr passed for the host.
		    if (!traverseLinkDocs(linkInst.GetLinkDocument(), linkInst.GetTotalTransform(), action))
			return false;
		}
	    }
	    return true;
	}

	/// <summary>
	/// Adds the document's active 3D view as a viewpoint and makes it the home viewpoint; if the
	/// active view is not 3D, nothing is added.
	/// </summary>
	public static void AddCurrentViewPoint(Document doc, SViewPoints viewpoints, Dictionary<string, ulong> doc2bind)
	{
	    try
	    {
		View3D view = doc.ActiveView as View3D;
		if (view != null)
		{
		    if (viewpoints.viewpoints == null)
			viewpoints.viewpoints = new List<SViewPoint>();

		    string activePhaseName = "";
		    if (view != null && view.Document.IsValidObject)
		    {
			// Phase name comes from the view's phase parameter; it stays empty when no phase is
			// set.
			ElementId elemId = view.get_Parameter(BuiltInParameter.VIEW_PHASE).AsElementId();
			if (elemId != ElementId.InvalidElementId)
			    activePhaseName = view.Document.GetElement(elemId).Name;
		    }

		    string owningSourceId = GetDocId(doc);
		    ulong sceneBind = 0;
		    // A document missing from doc2bind gets sceneBind 0, the default TryGetValue leaves.
		    doc2bind.TryGetValue(owningSourceId, out sceneBind);

		    vim.CameraTransform camera = PlansExporter.toSCamera(view);
		    SViewPoint vp = new SViewPoint
		    {
			guid = view.UniqueId,
			name = view.Name,
			camera = camera,
			viewType = SViewPoint.ViewType.CAD,
			discipline = SViewPoint.ViewDiscipline.All,
			itemPosition = 0, // -> SetPositions 
			owningSourceId = owningSourceId,
			phaseFilter = (int)Phases.GetPhaseFilterView(view),
			activePhaseName = activePhaseName,
			existBind = true,
			sceneBind = sceneBind,
		    };
		    viewpoints.viewpoints.Add(vp);
		    // The last viewpoint added becomes the home one.
		    viewpoints.homeGuid = vp.guid;

		}
	    }
	    catch (Exception e)
	    {
		amazon.lib.Log.Write("ERROR at AddCurrentViewPoint : " + e.Message);
	    }
	}

	/// <summary>
	/// Loaded link documents directly under doc only; nested links are not gathered, and an error
	/// returns the ones found so far.
	/// </summary>
	public static List<Document> GetLinkedDocuments(Document doc)
	{
	    List<Document> documents = new List<Document>();
	    try
	    {
		FilteredElementCollector collector = new FilteredElementCollector(doc);
		collector.OfCategory(BuiltInCategory.OST_RvtLinks);
		foreach (Element e in collector)
		{
		    RevitLinkInstance linkInst = e as RevitLinkInstance;
		    if (linkInst != null && linkInst.GetLinkDocument() != null)
		    {
			documents.Add(linkInst.GetLinkDocument());
		    }
		}
	    }
	    catch (Exception e)
	    {
		amazon.lib.Log.Write("ERROR at GetLinkedDocuments : " + e.Message);
	    }
	    return documents;
	}

	/// <summary>
	/// Builds a tree over a document's links. action returns the node under which the document's
	/// own links are placed. Attached nested link names are recorded on that node.
	/// </summary>
	public static bool traverseLinkDocsWithParent(RevitLinkInstance _linkInst, Document doc, Transform totalTransform, VimedTreeNode parent, Func<RevitLinkInstance, Document, Transform, VimedTreeNode, VimedTreeNode> action)
	{
	    bool rootLink = _linkInst == null;
	    // action runs for every visited node, even when doc is null (an unloaded top-level link);
	    // its result becomes the parent for the children.
	    parent = action.Invoke(_linkInst, doc, totalTransform, parent);
	    // A null document has no links to walk, so the walk stops here for that branch.
	    if (doc == null) return true;
	    FilteredElementCollector collector = new FilteredElementCollector(doc);
	    collector.OfCategory(BuiltInCategory.OST_RvtLinks);

	    RevitLinkType linkType = null;
	    foreach (Element e in collector)
	    {
		RevitLinkInstance linkInst = e as RevitLinkInstance;
		if (linkInst != null)
		{
		    Document linkDoc = linkInst.GetLinkDocument();
		    // Top-level links (parent call had no instance) are visited even when unloaded; deeper
		    // unloaded links are skipped.
		    if (!(!rootLink && linkDoc == null) && !traverseLinkDocsWithParent(linkInst, linkDoc, linkInst.GetTotalTransform(), parent, action))
			return false;
		}
		else
		{
		    RevitLinkType tmp = e as RevitLinkType;
		    if (tmp != null)
		    {
			// The collector returns link types as well as instances. The last type seen is kept
			// and applies to the following non-instance elements.
			linkType = tmp;
		    }
		    // When the last seen type is an Attachment, the element's name joins the parent's
		    // nestedLinks, created on first use.
		    if (parent != null && linkType != null && linkType.AttachmentType == AttachmentType.Attachment)
		    {
			if (parent.nestedLinks == null)
			    parent.nestedLinks = new HashSet<string>();
			parent.nestedLinks.Add(e.Name);
		    }
		}
	    }
	    return true;
	}

	/// <summary>
	/// Adds a placeholder object to the current scene under the current transform position. It is
	/// built from a one-material linker, a room mesh, a fake property record and a mesh model.
	/// </summary>
	internal static void CreateFakeObject()
	{
	    Scene scene = DocStack.CurrentScene;
	    PositionComponent mother_pos = TransformStack.GetCurrentPosition();

	    MaterialLinker mat_id = new MaterialLinker();
	    vMesh mesh_id = vMesh.CreateRoomMesh(new MeshComponent());

	    MaterialDesc mat = new MaterialDesc(1f);
	    mat_id.data.materials.Add(mat.Id);
	    // The linker's guid is computed only after its material is added, so the guid reflects the
	    // material list.
	    mat_id.CalculateGuid();
	    scene.Add(mat_id);

	    PropComponent prop = PropComponent.CreateFake(null);
	    scene.Add(prop);
	    PositionComponent pos = new PositionComponent(Transform.Identity, mother_pos, "fake_obj");

	    MeshObjectDesc model = new MeshObjectDesc(mesh_id.Id, mat_id, prop.Id);
	    scene.Add(model);
	    // The position is linked to the property and model ids before being added, so the scene
	    // receives it complete.
	    pos.data_prop_id = prop.Id;
	    pos.data_model_id = model.Id;
	    scene.Add(pos, "");
	}

	internal static IList<Element> getSheetSets(Document doc)
	{
	    FilteredElementCollector collector = new FilteredElementCollector(doc);
	    // All view sheet sets in the document.
	    return collector.OfClass(typeof(ViewSheetSet)).ToElements();
	}

	/// <summary>
	/// Collects printable drawing sheets from doc and its loaded links into vsheets, visiting each
	/// document name at most once.
	/// </summary>
	internal static void getDocsSheets(Document doc, List<ViewSheet> vsheets, bool onlyCurrentDoc = false, Func<ViewSheet, string, int, bool> filter = null, SheetStats stats= null)
	{
	    HashSet<string> docs = new HashSet<string>();
	    traverseDocs(doc, (Document d) => {
		string docName = GetDocName(d);
		if(!string.IsNullOrEmpty(docName))
		{
		    // A document met again under the same name adds no sheets, but the walk still
		    // continues into its links.
		    if (docs.Contains(docName))
			return true;
		    docs.Add(docName);
		}
		FilteredElementCollector collector = new FilteredElementCollector(d);
		collector.OfClass(typeof(ViewSheet));

		List<ViewSheet> vsheetsL = new List<ViewSheet>(collector.Cast<ViewSheet>());
		int i = 0;
		int count = 0;
		foreach (ViewSheet sht in vsheetsL)
		{
		    i++;
		    if (sht.ViewType == ViewType.DrawingSheet && sht.CanBePrinted)
		    {
			// filter gets the sheet, document name and progress percent (the 3rd of 12 sheets
			// gives 25). A sheet is kept when there is no filter or the filter returns false.
			if (filter == null || !filter(sht, docName, 100* i/vsheetsL.Count))
			{
			    ++count;
			    vsheets.Add(sht);
			}
		    }
		}
		amazon.lib.Log.Write("{0}/{1} sheets from doc '{2}'", count, vsheetsL.Count, Path.GetFileName(docName));
		// Returning false makes traverseDocs stop, so only doc itself is scanned.
		if (onlyCurrentDoc)
		    return false;
		return true;
	    });
	    if (stats != null)
	    {
		// Only num_docs is set here: the count of distinct document names visited.
		stats.num_docs = docs.Count;
	    }
	}

	/// <summary>
	/// Counters for sheet collection; the skip counters are not written in this code.
	/// </summary>
	internal class SheetStats
	{
	    public int skippedSameUniqueId;
	    public int skippedSameUuidEx;
	    public int skippedFiltered;
	    public int num_docs;
	}

	/// <summary>
	/// Finds the level whose elevation is within one internal unit of current_level_elevation, with
	/// its neighbours in collector order as bottomLevel and topLevel. If none matches, the last
	/// level checked is returned with its neighbours.
	/// </summary>
	public static Level GetLevelTopAndBottom(double current_level_elevation, Document document, out Level topLevel, out Level bottomLevel)
	{
	    Level level = null;
	    topLevel = null;
	    bottomLevel = null;
	    try
	    {
		FilteredElementCollector collector = new FilteredElementCollector(document);
		ICollection<Element> levels = collector.OfClass(typeof(Level)).ToElements();
		for (int i = 0; i < levels.Count; i++)
		{
		    level = levels.ElementAt(i) as Level;
		    if (level != null)
		    {
			if (i > 0)
			    bottomLevel = levels.ElementAt(i - 1) as Level;
			// The neighbours come from position in the collector list, not from sorting by
			// elevation.
			topLevel = i < levels.Count - 1 ? levels.ElementAt(i + 1) as Level : null;
			if (Math.Abs(level.Elevation - current_level_elevation) < 1)
			    break;
		    }
		}
	    }
	    catch (Exception ex)
	    {
		amazon.lib.Log.Write("GetLevelTopAndBottom Exception : '{0}'", ex.ToString());
	    }
	    return level;
	}

	/// <summary>
	/// Like GetDocSceneId but with a 32-bit hash of the file name; collisions are logged and the
	/// shared id is still returned.
	/// </summary>
	internal static string GetSheetDocId(Document doc)
	{
	    string locDocId = GetDocId(doc);
	    uint v = vim.Hash.Int(locDocId);
	    string oldDocId;
	    if (_int_docSceneIdChecker.TryGetValue(v, out oldDocId))
	    {
		if (!string.Equals(oldDocId, locDocId))
		{
		    amazon.lib.Log.WriteError(string.Format("GetSheetDocId : scene '{0}' and '{1}' has same int hash {2}", oldDocId, locDocId, v), null);
		}
	    }
	    else
	    {
		_int_docSceneIdChecker.Add(v, locDocId);
	    }
	    return v.ToString();
	}

	/// <summary>
	/// First file name seen for each 32-bit hash; the keys are widened to ulong.
	/// </summary>
	static Dictionary<ulong, string> _int_docSceneIdChecker = new Dictionary<ulong, string>();
	internal static string GetSheetUuidEx(ViewSheet vsheet)
	{
	    // A sheet's id combines its UniqueId with its document's 32-bit hash id, so equal
	    // UniqueIds in different documents stay distinct.
	    string docId = GetSheetDocId(vsheet.Document);
	    return ralveto.Project.makeSheetUUID(vsheet.UniqueId, docId);
	}

	/// <summary>
	/// Returns the project base point's position taken as the minimum of its model bounding box, or
	/// zero with a warning when the document has none.
	/// </summary>
	public static Autodesk.Revit.DB.XYZ GetProjectBasePoint(Document doc)
	{
	    ElementCategoryFilter ecf = new ElementCategoryFilter(BuiltInCategory.OST_ProjectBasePoint);
	    Element pbase = new FilteredElementCollector(doc).WherePasses(ecf).FirstOrDefault();
	    if (pbase == null)
	    { 
		amazon.lib.Log.Write("Warning! Project Base Point not found.");
		return Autodesk.Revit.DB.XYZ.Zero;
	    }
	    return pbase.get_BoundingBox(null).Min; // in feet
	}

	public static Autodesk.Revit.DB.ProjectPosition GetProjectPosition(Document doc)
	{
	    if(doc.ActiveProjectLocation == null)
		return null;
	    // Position of the active project location at the internal origin; null when there is no
	    // active location.
	    return doc.ActiveProjectLocation.GetProjectPosition(new Autodesk.Revit.DB.XYZ(0,0,0));
	}

	/// <summary>
	/// Survey point data is filled only for a non-linked document with a project position;
	/// otherwise it stays at default values. The base point is converted to viewer axes.
	/// </summary>
	public static vim.ModelBasePoints GetModelBasePoints(Document doc)
	{
	    vim.SProjectLocation projLocation = new SProjectLocation();
	    Autodesk.Revit.DB.ProjectPosition projPos = GetProjectPosition(doc);
	    if(doc.IsLinked == false && projPos != null)
	    {
		projLocation.EastWest   = projPos.EastWest;
		projLocation.NorthSouth = projPos.NorthSouth;
		projLocation.Angle      = projPos.Angle;
		projLocation.Elevation  = projPos.Elevation ;
	    }
	    return new ModelBasePoints
	    {
		survey_point            = projLocation,
		project_base_point      = toSVector3d(GetProjectBasePoint(doc), true),
	    };
	}

	/// <summary>
	/// Single-precision version of the viewer axis swap: (X,Y,Z) becomes (-X,Z,-Y).
	/// </summary>
	static vim.Vector3 toSVector3(Autodesk.Revit.DB.XYZ xyz)
	{
	    return new vim.Vector3 { x = -(float)xyz.X, y = (float)xyz.Z, z = -(float)xyz.Y };
	}

	/// <summary>
	/// Sets a marker's camera and section planes from a point on a sheet. It finds the viewport
	/// under the point and maps the point into that view's crop box. 3D views are handed to
	/// CalculateCameraAs3dView and image views are skipped; any exception is silently ignored.
	/// </summary>
	public static void CalculateCameraBySheet(Autodesk.Revit.UI.UIApplication uApp, vim.SMarker m, Autodesk.Revit.DB.ViewSheet vsheet, Autodesk.Revit.DB.XYZ center)
	{
	    try
	    {

		ICollection<ElementId> vps = vsheet.GetAllViewports();
		Autodesk.Revit.DB.Viewport viewport = null;
		Autodesk.Revit.DB.XYZ relCenter = new Autodesk.Revit.DB.XYZ();
		foreach (var vpId in vps)
		{
		    viewport = vsheet.Document.GetElement(vpId) as Autodesk.Revit.DB.Viewport;
		    // A viewport is used when its outline contains center within 0.001. If none does,
		    // viewport holds the last one looked up and relCenter stays (0,0,0), the crop box's
		    // minimum corner.
		    if (viewport != null && viewport.GetBoxOutline().Contains(center, 0.001))
		    {
			Outline outline = viewport.GetBoxOutline();
			// Relative position inside the outline: an outline from 0 to 2 in X with center.X 0.5
			// gives 0.25.
			double relCenterX = (center.X - outline.MinimumPoint.X) / (outline.MaximumPoint.X - outline.MinimumPoint.X);
			double relCenterY = (center.Y - outline.MinimumPoint.Y) / (outline.MaximumPoint.Y - outline.MinimumPoint.Y);
			relCenter = new Autodesk.Revit.DB.XYZ(relCenterX, relCenterY, 0);
			break;
		    }
		}
		if (viewport != null)
		{
		    Autodesk.Revit.DB.View view = viewport.Document.GetElement(viewport.ViewId) as Autodesk.Revit.DB.View;
		    if (view is ImageView)
		    {
			return;
		    }
		    // The relative X and Y are applied to the crop box, and Z is set to the box's
		    // mid-depth.
		    Autodesk.Revit.DB.XYZ centerInsideBox = new Autodesk.Revit.DB.XYZ(view.CropBox.Min.X + (view.CropBox.Max.X - view.CropBox.Min.X) * relCenter.X, view.CropBox.Min.Y + (view.CropBox.Max.Y - view.CropBox.Min.Y) * relCenter.Y,
										(view.CropBox.Max.Z + view.CropBox.Min.Z) / 2);
		    double? z_level = null;
		    if (view.GenLevel != null)
			z_level = view.GenLevel.ProjectElevation;
		    Autodesk.Revit.DB.ViewPlan viewPlan = view as Autodesk.Revit.DB.ViewPlan;
		    if (viewPlan != null)
		    {
			Autodesk.Revit.DB.PlanViewRange range = viewPlan.GetViewRange();
			if (range != null)
			{
			    if (z_level == null)
				z_level = range.GetOffset(Autodesk.Revit.DB.PlanViewPlane.CutPlane);
			    else
			    {
				z_level = z_level + range.GetOffset(Autodesk.Revit.DB.PlanViewPlane.CutPlane);
			    }
			}
		    }

		    Autodesk.Revit.DB.View3D view3d = view as Autodesk.Revit.DB.View3D;

		    if (view3d != null)
		    {
			CalculateCameraAs3dView(uApp, m, view3d);
			return;
		    }

		    Autodesk.Revit.DB.Transform transform = view.CropBox.Transform;
		    Autodesk.Revit.DB.XYZ global_position = transform.OfPoint(centerInsideBox);

		    // With a known height the point is moved to it; otherwise it is snapped to the crop
		    // box face the view looks along.
		    if (z_level != null)
			global_position = new Autodesk.Revit.DB.XYZ(global_position.X, global_position.Y, (double)z_level);
		    else
			global_position = GetIntersecBoxWithViewVector(centerInsideBox, view.CropBox, view.ViewDirection);

		    // The camera is moved 5 internal units along the view direction.
		    Autodesk.Revit.DB.XYZ normalized = view.ViewDirection * 5;
		    global_position += normalized;

		    // Position and up use the viewer swap (-X,Z,-Y), while forward uses its negation
		    // (X,-Z,Y), so the camera faces opposite ViewDirection.
		    m.camera = new vim.SMarker.CameraTransform
		    {
			type = vim.SMarker.CameraTransform.CameraType.Perspective,
			position_bind = new vim.Vector3d
			{
			    x = -global_position.X,
			    y = global_position.Z,
			    z = -global_position.Y
			},
			forward_bind = new vim.Vector3
			{
			    x = (float)view.ViewDirection.X,
			    y = -(float)view.ViewDirection.Z,
			    z = (float)view.ViewDirection.Y
			},
			up_bind = new vim.Vector3
			{
			    x = -(float)view.UpDirection.X,
			    y = (float)view.UpDirection.Z,
			    z = -(float)view.UpDirection.Y
			},
			fov = 50,
			viewToWorldScale = 1.0f
		    };
		    m.camera.exist_bind = true;
		    // The unbound fields are copies of the bound ones; the double position is reduced to
		    // single precision.
		    m.camera.position = m.camera.position_bind.ToVector3();
		    m.camera.forward = m.camera.forward_bind;
		    m.camera.up = m.camera.up_bind;

		    Autodesk.Revit.DB.BoundingBoxXYZ box = new Autodesk.Revit.DB.BoundingBoxXYZ();
		    box.Max = view.CropBox.Max;
		    box.Min = view.CropBox.Min;
		    box.Transform = transform;
		    if (z_level != null)
		    {
			// With a known height, the box top is cut at that height, given relative to the
			// transform origin's Z.
			box.Max = new Autodesk.Revit.DB.XYZ(box.Max.X, box.Max.Y, (double)z_level - box.Transform.Origin.Z);
		    }
		    m.sectioncuts = new List<vim.SMarker.Plane>();
		    // Adds one cut plane: the normal is the negated basis in viewer axes, and the distance
		    // is the basis's dot product with the box origin plus the face offset.
		    ProcessSectionBoxPlaneDelegate lambdafactory = (Autodesk.Revit.DB.XYZ _basis, double magnitude) => {
			vim.SMarker.Plane plane = new vim.SMarker.Plane
			{
			    normal_bind = toSVector3(-_basis),
			    dist_bind = _basis.DotProduct(box.Transform.Origin) + magnitude,
			    exist_bind = true
			};
			plane.normal = plane.normal_bind;
			plane.dist = (float)plane.dist_bind;
			m.sectioncuts.Add(plane);
		    };

		    // Each box axis gives two planes, one for the Min face with negated basis and offset,
		    // and one for the Max face, six in all.
		    var basis = box.Transform.BasisX.Normalize();
		    lambdafactory(-basis, -box.Min.X);
		    lambdafactory(basis, box.Max.X);

		    basis = box.Transform.BasisY.Normalize();
		    lambdafactory(-basis, -box.Min.Y);
		    lambdafactory(basis, box.Max.Y);

		    basis = box.Transform.BasisZ.Normalize();
		    lambdafactory(-basis, -box.Min.Z);
		    lambdafactory(basis, box.Max.Z);
		}
	    }
	    catch (Exception)
	    {
	    }
	}


	/// <summary>
	/// Fills the marker camera straight from a 3D view: origin, reversed view direction, up and,
	/// for orthographic views only, the view scale. It also adds six cut planes when the section
	/// box is active.
	/// </summary>
	internal static void CalculateCameraAs3dView(Autodesk.Revit.UI.UIApplication app, vim.SMarker m, Autodesk.Revit.DB.View3D view3d)
	{
	    Document doc = app.ActiveUIDocument.Document;
	    Phases.SetUpPhaseSelectInMarker(view3d, doc, m);

	    Autodesk.Revit.DB.XYZ position = null;
	    float scale = 0f;
	    position = view3d.Origin;
	    // Perspective views keep scale 0.
	    if (!view3d.IsPerspective)
		scale = view3d.Scale;

	    // ViewDirection is reversed first, so after the axis swap forward points where the view
	    // looks.
	    Autodesk.Revit.DB.XYZ dir = (view3d.ViewDirection * (-1)).Normalize();
	    Autodesk.Revit.DB.XYZ up = (view3d.UpDirection).Normalize(); 

	    m.camera = new vim.SMarker.CameraTransform
	    {
		type = (view3d.IsPerspective ? vim.SMarker.CameraTransform.CameraType.Perspective : vim.SMarker.CameraTransform.CameraType.Orthogonal),
		position_bind = new vim.Vector3d
		{
		    x = -position.X,
		    y = position.Z,
		    z = -position.Y
		},
		forward_bind = new vim.Vector3
		{
		    x = -(float)dir.X,
		    y = (float)dir.Z,
		    z = -(float)dir.Y
		},
		up_bind = new vim.Vector3
		{
		    x = -(float)up.X,
		    y = (float)up.Z,
		    z = -(float)up.Y
		},
		fov = 50,
		viewToWorldScale = scale
	    };
	    m.camera.exist_bind = true;
	    m.camera.position = m.camera.position_bind.ToVector3();
	    m.camera.forward = m.camera.forward_bind;
	    m.camera.up = m.camera.up_bind;

	    Autodesk.Revit.DB.BoundingBoxXYZ sectionBox = view3d.GetSectionBox();
	    // Cut planes are built only when the section box exists, is enabled and is active;
	    // otherwise sectioncuts is left as it was.
	    if (sectionBox != null && sectionBox.Enabled && view3d.IsSectionBoxActive)
	    {

		m.sectioncuts = new List<vim.SMarker.Plane>();

		ProcessSectionBoxPlaneDelegate lambdafactory = (Autodesk.Revit.DB.XYZ _basis, double magnitude) => {
		    vim.SMarker.Plane plane = new vim.SMarker.Plane
		    {
			normal_bind = toSVector3(-_basis),
			dist_bind = _basis.DotProduct(sectionBox.Transform.Origin) + magnitude,
			exist_bind = true
		    };
		    plane.normal = plane.normal_bind;
		    plane.dist = (float)plane.dist_bind;
		    m.sectioncuts.Add(plane);
		};

		var basis = sectionBox.Transform.BasisX.Normalize();
		lambdafactory(-basis, -sectionBox.Min.X);
		lambdafactory(basis, sectionBox.Max.X);
		
		basis = sectionBox.Transform.BasisY.Normalize();
		lambdafactory(-basis, -sectionBox.Min.Y);
		lambdafactory(basis, sectionBox.Max.Y);
		
		basis = sectionBox.Transform.BasisZ.Normalize();
		lambdafactory(-basis, -sectionBox.Min.Z);
		lambdafactory(basis, sectionBox.Max.Z);
	    }
	}

	internal delegate void ProcessSectionBoxPlaneDelegate(Autodesk.Revit.DB.XYZ basis, double magnitude);

	/// <summary>
	/// Snaps p, given in the box's local frame, onto a box face when dir is close to that box axis,
	/// then moves the result to model coordinates.
	/// </summary>
	private static Autodesk.Revit.DB.XYZ GetIntersecBoxWithViewVector(Autodesk.Revit.DB.XYZ p, Autodesk.Revit.DB.BoundingBoxXYZ box, Autodesk.Revit.DB.XYZ dir)
	{
	    Autodesk.Revit.DB.XYZ intersecPoint = p;
	    double dotProd;
	    // A dot product above 0.8 in magnitude (within about 37 degrees of an axis) counts as
	    // aligned.
	    double eps = 0.8;
	    dotProd = box.Transform.BasisX.Normalize().DotProduct(dir);
	    if (dotProd > eps)
	    {
		intersecPoint = new Autodesk.Revit.DB.XYZ(box.Max.X, p.Y, p.Z);
	    }
	    else if (dotProd < -eps)
	    {
		intersecPoint = new Autodesk.Revit.DB.XYZ(box.Min.X, p.Y, p.Z);
	    }

	    // Each axis test starts again from p, so when several axes match, only the last matching
	    // axis takes effect.
	    dotProd = box.Transform.BasisY.Normalize().DotProduct(dir);
	    if (dotProd > eps)
	    {
		intersecPoint = new Autodesk.Revit.DB.XYZ(p.X, box.Min.Y, p.Z);
	    }
	    else if (dotProd < -eps)
	    {
		intersecPoint = new Autodesk.Revit.DB.XYZ(p.X, box.Max.Y, p.Z);
	    }

	    dotProd = box.Transform.BasisZ.Normalize().DotProduct(dir);
	    if (dotProd > eps)
	    {
		intersecPoint = new Autodesk.Revit.DB.XYZ(p.X, p.Y, box.Max.Z);
	    }
	    else if (dotProd < -eps)
	    {
		intersecPoint = new Autodesk.Revit.DB.XYZ(p.X, p.Y, box.Min.Z);
	    }

	    intersecPoint = box.Transform.OfPoint(intersecPoint);
	    return intersecPoint;
	}

	/// <summary>
	/// Viewer-to-Revit conversion that undoes toSVector3d: (x,y,z) becomes (-x,-z,y) when viewer is
	/// set. Revit (1,2,3) goes to (-1,3,-2) and back to (1,2,3). With convert off the components
	/// are copied.
	/// </summary>
	internal static XYZ FromVector3d(vim.Vector3d v, bool convert = true, bool viewer = true)
	{
	    return (convert ?
		    new XYZ(viewer ? -v.x : v.x, -v.z, v.y) :
		new XYZ(v.x, v.y, v.z));
	}

	/// <summary>
	/// Revit-to-viewer conversion: (X,Y,Z) becomes (-X,Z,-Y), or (X,Z,-Y) when viewer is false;
	/// with convert off the components are copied.
	/// </summary>
	internal static vim.Vector3d toSVector3d(Autodesk.Revit.DB.XYZ xyz, bool convert = true, bool viewer = true)
	{
	    if (convert)
		return new vim.Vector3d(viewer ? -xyz.X : xyz.X, xyz.Z, -xyz.Y);
	    return new vim.Vector3d(xyz.X, xyz.Y, xyz.Z);
	}

	/// <summary>
	/// Same conversion, written into the caller's struct through ref and also returned.
	/// </summary>
	internal static vimexp.Vector3d toSVector3d(Autodesk.Revit.DB.XYZ xyz, ref vimexp.Vector3d v, bool convert = true, bool viewer = true)
	{
	    if (convert)
	    {
		v.x = viewer ? -xyz.X : xyz.X;
		v.y = xyz.Z;
		v.z = -xyz.Y;
	    } else
	    {
		v.x = xyz.X;
		v.y = xyz.Y;
		v.z = xyz.Z;
	    }
	    return v;
	}

	public static bool IsViewSuitableFor3DOverlay(View view)
	{
	    // Drafting, legend, schedule, 3D and rendering views are excluded; every other view type
	    // qualifies.
	    if (view.ViewType != ViewType.DraftingView &&
		view.ViewType != ViewType.Legend &&
		view.ViewType != ViewType.Schedule &&
		view.ViewType != ViewType.ThreeD &&
		view.ViewType != ViewType.Rendering)
	    {
		return true;
	    }
	    return false;
	}

	public static bool IsViewSuitableForIssueBinding(View view)
	{
	    // Like IsViewSuitableFor3DOverlay but 3D and rendering views are allowed.
	    if (view.ViewType != ViewType.DraftingView &&
		view.ViewType != ViewType.Legend &&
		view.ViewType != ViewType.Schedule)
	    {
		return true;
	    }
	    return false;
	}

	public static vim.Transform_d ToViewerCS(Transform t)
	{
	    return ToEvvirelCS(t, true);
	}
	/// <summary>
	/// Re-expresses a Revit transform in the viewer frame, with the X axis mirrored when viewer is
	/// true.
	/// </summary>
	static vim.Transform_d ToEvvirelCS(Transform t, bool viewer)
	{
	    Transform viewToWorld = Transform.Identity;
	    viewToWorld.BasisX = new XYZ(viewer ? -1 : 1, 0, 0);
	    viewToWorld.BasisY = new XYZ(0, 0, 1);
	    viewToWorld.BasisZ = new XYZ(0, -1, 0);
	    // The change of basis is applied on both sides (inverse · t · basis). Its parts are then
	    // copied as-is, since R is already in the target frame.
	    Transform R = (viewToWorld.Inverse) * (t) * (viewToWorld);
	    return new vim.Transform_d
	    {
		Orig = toSVector3d(R.Origin, false),
		BasisX = toSVector3d(R.BasisX, false),
		BasisY = toSVector3d(R.BasisY, false),
		BasisZ = toSVector3d(R.BasisZ, false)
	    };
	}
	public static vim.Transform_d fromTransform(Autodesk.Revit.DB.Transform m, bool viewer = false)
	{
	    // Null when m is null or compares equal to the identity transform; otherwise converted
	    // without the X mirror unless asked.
	    if (m == null || m == Autodesk.Revit.DB.Transform.Identity)
		return null;
	    return ToEvvirelCS(m, viewer);
	}

	/// <summary>
	/// Exports the current document's active view as a JPEG in the temp folder, 694 pixels wide,
	/// and passes it to InitialProject.WritePreview. The file is deleted afterwards; failures are
	/// only logged.
	/// </summary>
	public static void CreatePreview()
	{
	    try
	    {
		string path = Path.GetTempPath() + "thumb.jpg";
		ImageExportOptions imgExportOptions = new ImageExportOptions
		{
		    FilePath = path,
		    FitDirection = FitDirectionType.Horizontal,
		    HLRandWFViewsFileType = ImageFileType.JPEGMedium,
		    ImageResolution = ImageResolution.DPI_300,
		    ShouldCreateWebSite = false,
		    PixelSize = 694
		};
		// Export the active view
		DocStack.GetCurrent().ExportImage(imgExportOptions);

		using (FileStream fs = new FileStream(path, FileMode.Open))
		{
		    InitialProject.WritePreview(fs);
		}
		// Deletion runs only after the stream is disposed, so the file is no longer open.
		if (File.Exists(path))
		{
		    File.Delete(path);
		}
	    }
	    catch (Exception ex)
	    {
		amazon.lib.Log.Write("FAILED CreatePreview : '{0}'", ex.ToString());
	    }

	}

	/// <summary>
	/// Plane through the first three points as a unit normal and a distance with normal·p = dist.
	/// Collinear points leave the normal at (0,0,0) and dist at 0.
	/// </summary>
	public static void GetPlaneByPoints(List<XYZ> points, out double dist, out XYZ normal)
	{
	    normal = new XYZ();
	    dist = 0;
	    double norm_len = 0;
	    XYZ v = points[2] - points[0];
	    // The i = 2 pass crosses v with itself and gives zero, so the normal always comes from
	    // (p1-p0)×(p2-p0).
	    for (int i = 1; i < 3; ++i)
	    {
		XYZ norm = (points[i] - points[0]).CrossProduct(v);

		if (norm.GetLength() > norm_len)
		{
		    norm_len = norm.GetLength();
		    normal = norm.Normalize();
		    dist = normal.X * points[0].X + normal.Y * points[0].Y + normal.Z * points[0].Z;
		}
	    }
	}

	/// <summary>
	/// v2 is v with two components swapped, chosen where they differ by more than 0.1. v3 = v×v2 is
	/// perpendicular to both. Example: v=(1,0,0) gives v2=(0,1,0) and v3=(0,0,1).
	/// </summary>
	public static void CreateNormalsToVector(XYZ v, out XYZ v2, out XYZ v3)
	{
	    v2 = null;
	    v3 = null;
	    if (Math.Abs(v.X - v.Y) > 0.1)
	    {
		v2 = new XYZ(v.Y, v.X, v.Z);
	    }
	    else if (Math.Abs(v.Y - v.Z) > 0.1)
	    {
		v2 = new XYZ(v.X, v.Z, v.Y);
	    }
	    else
	    {
		v2 = new XYZ(v.Z, v.Y, v.X);
	    }
	    v3 = v.CrossProduct(v2);
	}

	/// <summary>
	/// Inclusive axis-aligned test against Min and Max as stored; the box transform is not applied.
	/// </summary>
	public static bool IsInsideBounding(BoundingBoxXYZ bb, XYZ p)
	{
	    if (p == null)
		return false;
	    if (p.X >= bb.Min.X && p.X <= bb.Max.X &&
		p.Y >= bb.Min.Y && p.Y <= bb.Max.Y &&
		p.Z >= bb.Min.Z && p.Z <= bb.Max.Z)
	    {
		return true;
	    }
	    return false;
	}

	/// <summary>
	/// Intersects a ray with the plane normal·x = dist, using normal*dist as a point on it; null
	/// when the ray is within 0.001 of parallel. Normal (0,0,1), dist 5, origin (0,0,0), direction
	/// (0,0,1) give (0,0,5).
	/// </summary>
	public static XYZ RayAndPlaneIntersection(vim.SMarker.Plane plane, XYZ ray_orig, XYZ ray_dir)
	{
	    XYZ point = null;
	    double dist = 0;
	    XYZ normal = new XYZ(plane.normal.x, plane.normal.y, plane.normal.z);
	    XYZ n_plane = normal * plane.dist;
	    double denom = normal.DotProduct(ray_dir);
	    if (Math.Abs(denom) > 0.001) // your favorite epsilon
	    {
		dist = (normal.DotProduct(n_plane - (ray_orig))) / denom;
		point = ray_orig + (ray_dir) * dist;
	    }
	    return point;
	}

	/// <summary>
	/// Six axis planes in the order +X, -X, +Y, -Y, +Z, -Z. dist holds the raw face coordinate with
	/// the same sign whichever way the normal points.
	/// </summary>
	public static List<vim.SMarker.Plane> CreatePlanesByBoundingBox(BoundingBoxXYZ bb)  // used while erasing
	{
	    List<vim.SMarker.Plane> sections = new List<vim.SMarker.Plane>();

	    vim.SMarker.Plane section = new vim.SMarker.Plane
	    {
		dist = (float)bb.Max.X,
		normal = new vim.Vector3 { x = 1, y = 0, z = 0 }
	    };
	    sections.Add(section);
	    section = new vim.SMarker.Plane
	    {
		dist = (float)bb.Min.X,
		normal = new vim.Vector3 { x = -1, y = 0, z = 0 }
	    };
	    sections.Add(section);
	    section = new vim.SMarker.Plane
	    {
		dist = (float)bb.Max.Y,
		normal = new vim.Vector3 { x = 0, y = 1, z = 0 }
	    };
	    sections.Add(section);
	    section = new vim.SMarker.Plane
	    {
		dist = (float)bb.Min.Y,
		normal = new vim.Vector3 { x = 0, y = -1, z = 0 }
	    };
	    sections.Add(section);
	    section = new vim.SMarker.Plane
	    {
		dist = (float)bb.Max.Z,
		normal = new vim.Vector3 { x = 0, y = 0, z = 1 }
	    };
	    sections.Add(section);
	    section = new vim.SMarker.Plane
	    {
		dist = (float)bb.Min.Z,
		normal = new vim.Vector3 { x = 0, y = 0, z = -1 }
	    };
	    sections.Add(section);
	    return sections;
	}

	/// <summary>
	/// Six planes through three corners of each box face, in the order +Y, -Y, -X, +X, -Z, +Z. Each
	/// corner order makes the normal point out of a non-empty box, and dist is normal·corner, so
	/// the maxY face gets dist Max.Y and the minY face gets -Min.Y.
	/// </summary>
	public static List<vim.SMarker.Plane> CreatePlanesByBoundingBox2(BoundingBoxXYZ bb) // used for camera orientation
	{
	    List<vim.SMarker.Plane> sections = new List<vim.SMarker.Plane>();
	    List<XYZ> pointsForPlaneCreation = new List<XYZ>();
	    double dist = 0;
	    XYZ normal = new XYZ();

	    pointsForPlaneCreation.Add(bb.Max);
	    pointsForPlaneCreation.Add(new XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z));
	    pointsForPlaneCreation.Add(new XYZ(bb.Min.X, bb.Max.Y, bb.Max.Z));
	    GetPlaneByPoints(pointsForPlaneCreation, out dist, out normal);
	    vim.SMarker.Plane section = new vim.SMarker.Plane
	    {
		dist = (float)dist,
		normal = new vim.Vector3 { x = (float)normal.X, y = (float)normal.Y, z = (float)normal.Z }
	    };
	    sections.Add(section);

	    pointsForPlaneCreation.Clear();
	    pointsForPlaneCreation.Add(new XYZ(bb.Min.X, bb.Min.Y, bb.Min.Z));
	    pointsForPlaneCreation.Add(new XYZ(bb.Max.X, bb.Min.Y, bb.Max.Z));
	    pointsForPlaneCreation.Add(new XYZ(bb.Min.X, bb.Min.Y, bb.Max.Z));
	    GetPlaneByPoints(pointsForPlaneCreation, out dist, out normal);
	    section = new vim.SMarker.Plane
	    {
		dist = (float)dist,
		normal = new vim.Vector3 { x = (float)normal.X, y = (float)normal.Y, z = (float)normal.Z }
	    };
	    sections.Add(section);

	    pointsForPlaneCreation.Clear();
	    pointsForPlaneCreation.Add(new XYZ(bb.Min.X, bb.Max.Y, bb.Max.Z));
	    pointsForPlaneCreation.Add(new XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z));
	    pointsForPlaneCreation.Add(new XYZ(bb.Min.X, bb.Min.Y, bb.Max.Z));
	    GetPlaneByPoints(pointsForPlaneCreation, out dist, out normal);
	    section = new vim.SMarker.Plane
	    {
		dist = (float)dist,
		normal = new vim.Vector3 { x = (float)normal.X, y = (float)normal.Y, z = (float)normal.Z }
	    };
	    sections.Add(section);

	    pointsForPlaneCreation.Clear();
	    pointsForPlaneCreation.Add(new XYZ(bb.Max.X, bb.Min.Y, bb.Max.Z));
	    pointsForPlaneCreation.Add(new XYZ(bb.Max.X, bb.Max.Y, bb.Min.Z));
	    pointsForPlaneCreation.Add(new XYZ(bb.Max.X, bb.Max.Y, bb.Max.Z));
	    GetPlaneByPoints(pointsForPlaneCreation, out dist, out normal);
	    section = new vim.SMarker.Plane
	    {
		dist = (float)dist,
		normal = new vim.Vector3 { x = (float)normal.X, y = (float)normal.Y, z = (float)normal.Z }
	    };
	    sections.Add(section);

	    pointsForPlaneCreation.Clear();
	    pointsForPlaneCreation.Add(new XYZ(bb.Max.X, bb.Min.Y, bb.Min.Z));
	    pointsForPlaneCreation.Add(new XYZ(bb.Min.X, bb.Min.Y, bb.Min.Z));
	    pointsForPlaneCreation.Add(new XYZ(bb.Max.X, bb.Max.Y, bb.Min.Z));
	    GetPlaneByPoints(pointsForPlaneCreation, out dist, out normal);
	    section = new vim.SMarker.Plane
	    {
		dist = (float)dist,
		normal = new vim.Vector3 { x = (float)normal.X, y = (float)normal.Y, z = (float)normal.Z }
	    };
	    sections.Add(section);

	    pointsForPlaneCreation.Clear();
	    pointsForPlaneCreation.Add(new XYZ(bb.Max.X, bb.Min.Y, bb.Max.Z));
	    pointsForPlaneCreation.Add(new XYZ(bb.Max.X, bb.Max.Y, bb.Max.Z));
	    pointsForPlaneCreation.Add(new XYZ(bb.Min.X, bb.Min.Y, bb.Max.Z));
	    GetPlaneByPoints(pointsForPlaneCreation, out dist, out normal);
	    section = new vim.SMarker.Plane
	    {
		dist = (float)dist,
		normal = new vim.Vector3 { x = (float)normal.X, y = (float)normal.Y, z = (float)normal.Z }
	    };
	    sections.Add(section);

	    return sections;
	}

	public static View3D Get3DView(Document doc)
	{
	    // Logs the active view name when it is 3D; otherwise returns null.
	    View3D v3d = doc.ActiveView as View3D;
	    if (v3d != null)
	    {
		amazon.lib.Log.Write("ActiveView = '{0}'", v3d.Name);
	    }
	    return (doc.ActiveView as View3D);
	}
	public static double FromRad(double rad)
	{
	    // Radians to degrees: π/4 gives 45.
	    return 180 * rad / Math.PI;
	}
	/// <summary>
	/// Site location with latitude and longitude converted to degrees; elevation is copied
	/// unchanged, and a missing site location gives null.
	/// </summary>
	public static vim.SiteLocation getSiteLocation(Document doc)
	{
	    var rloc = doc.SiteLocation;
	    if (rloc == null)
		return null;
	    return new vim.SiteLocation
	    {
		Elevation = rloc.Elevation,
		Latitude = FromRad(rloc.Latitude),
		Longitude = FromRad(rloc.Longitude),
		PlaceName = rloc.PlaceName
	    };
	}
	/// <summary>
	/// Names of printable, non-template 3D views, in collector order.
	/// </summary>
	public static List<string> GetListOf3DViews(Document doc)
	{
	    List<string> viewName = new List<string>();
	    foreach (View3D view in new List<View3D>(new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>().Where(v => { return v.CanBePrinted && (v.IsTemplate == false); })))
	    {
		viewName.Add(view.Name);
	    }
	    return viewName;
	}

	/// <summary>
	/// Failure handler: during a night export, error failures have their failing elements deleted
	/// and the transaction is committed; warnings are removed in every run. Other errors are left
	/// as they are.
	/// </summary>
	private static void OnFailuresProcessing(object sender, Autodesk.Revit.DB.Events.FailuresProcessingEventArgs e)
	{
	    FailuresAccessor failuresAccessor = e.GetFailuresAccessor();
	    IList<FailureMessageAccessor> failureMessages = failuresAccessor.GetFailureMessages();

	    if (failureMessages.Count == 0)
	    {
		e.SetProcessingResult(FailureProcessingResult.Continue);
		return;
	    }
	    bool needCommit = false;
	    if (failureMessages.Count > 0)
	    {
		foreach (FailureMessageAccessor failure in failureMessages)
		{
		    try
		    {
			if (failure.GetSeverity() == FailureSeverity.Error &&
			    IsNightExport)
			{
			    // The failure is counted for commit only if it names failing elements to delete.
			    List<ElementId> toDelete = failure.GetFailingElementIds().ToList<ElementId>();
			    if (toDelete != null && toDelete.Count > 0)
			    {
				needCommit = true;
				failuresAccessor.DeleteElements(toDelete);
				amazon.lib.Log.Write("On OnFailuresProcessing remove elements: {0}", failure.GetDescriptionText());
			    }
			}
			else if (failure.GetSeverity() == FailureSeverity.Warning ||
			    failure.GetSeverity() == FailureSeverity.None)
			{
			    failuresAccessor.DeleteWarning(failure);
			}
		    }
		    catch (Exception ex)
		    {
			amazon.lib.Log.Write("On OnFailuresProcessing exception occurred: {0}", ex);
		    }
		}
	    }
	    // ProceedWithCommit is returned only when something was deleted; otherwise Continue.
	    if (needCommit)
	    {
		e.SetProcessingResult(FailureProcessingResult.ProceedWithCommit);
		return;
	    }
	    e.SetProcessingResult(FailureProcessingResult.Continue);
	    return;

	}

	/// <summary>
	/// With isReload false it subscribes OnFailuresProcessing; with true it unsubscribes unless the
	/// opening-worksets dialog flag is set. Each false call adds another subscription, so calls
	/// must be paired.
	/// </summary>
	public static void LinksOperation(bool isReload)
	{
	    if (!isReload)
	    {
		UIApp.Application.FailuresProcessing += OnFailuresProcessing;
		return;
	    }
	    if (!RevitToEvvirel.Instance.doQuitOpeningWorksetsDialog)
	    {
		UIApp.Application.FailuresProcessing -= OnFailuresProcessing;
	    }
	}

	/// <summary>
	/// On duplicate type names during copy, the destination document's types are kept.
	/// </summary>
	public class CustomCopyHandler : IDuplicateTypeNamesHandler
	{
	    public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args)
	    {
		return DuplicateTypeAction.UseDestinationTypes;
	    }
	}

	/// <summary>
	/// Sets a value on construction and restores another on Dispose, meant for a using block. For
	/// example, with initial true and restore false, the action receives true on entry and false on
	/// leaving the block.
	/// </summary>
	public class ScopedLifetime<T> : IDisposable where T : struct
	{
	    private T dispVal;
	    private Action<T> act;
	    public ScopedLifetime(Action<T> _act, T _initVal, T _dispVal)
	    {
		dispVal = _dispVal;
		act = _act;
		_act.Invoke(_initVal);
	    }
	    public void Dispose()
	    {
		act.Invoke(dispVal);
	    }
	};

	/// <summary>
	/// Localized labels read once, when the class is first initialized, so the Revit API must
	/// already be loaded at that point.
	/// </summary>
	public static string RevitLabel_SheetFilePath = LabelUtils.GetLabelFor(BuiltInParameter.SHEET_CURRENT_REVISION_DESCRIPTION);
	public static string RevitLabel_SheetNumber = LabelUtils.GetLabelFor(BuiltInParameter.SHEET_NUMBER);

	/// <summary>
	/// Active project location's position at the internal origin, or an all-zero location when the
	/// document has none.
	/// </summary>
	public static SProjectLocation GetProjectLocation(Document doc)
	{
	    if (doc.ActiveProjectLocation != null)
	    {
		ProjectPosition pos = doc.ActiveProjectLocation.GetProjectPosition(XYZ.Zero);
		return new SProjectLocation { EastWest = pos.EastWest,
						NorthSouth = pos.NorthSouth,
						Angle = pos.Angle,
						Elevation = pos.Elevation };
	    }
	    return new SProjectLocation { Angle = 0,
					    EastWest = 0,
					    Elevation = 0,
					    NorthSouth = 0 };
	}

	public static vim.Transform_d CalcSceneTransform(vim.SProjectLocation projLoc, Document doc)
	{
	    // Scene transform relative to the document's own project location, worked out by
	    // ralveto.Utils.ConvertLocationToRelative.
	    return ralveto.Utils.ConvertLocationToRelative(projLoc, Utils.GetProjectLocation(doc), true);
	}
    }
}
