/*
 * Creates and updates ".vimproj" zip project packages from an exported scene file, and reads
 * information back from existing packages. Static helpers scan a folder for non-empty packages,
 * match them to a Revit file name and a source id, and read which sheets are marked for the
 * viewer. An instance is built from the source file, and SaveFileToProject then either edits the
 * package at the derived target path or creates a new one. In both cases it writes params, sheets
 * and viewpoints, settings and a revision, then saves. An exception that escapes the save deletes
 * the target file and is rethrown, and the exporter's temporary folder is removed after every save
 * attempt.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using vim;

namespace ralveto
{
  public class VIMPROJ
  {
    /// <summary>
    /// Source scene file; its name without extension is the title and the scene name used in
    /// overwrite mode.
    /// </summary>
    private string m_fromFilePath;
    /// <summary>
    /// Target package path, set once in the constructor.
    /// </summary>
    private string m_toFilePath;
    private string m_title;
    /// <summary>
    /// Source id of the current document: the main scene id on create or overwrite, otherwise
    /// appended to the package's source id list.
    /// </summary>
    private string m_docId;
    private Guid m_name_guid;
    /// <summary>
    /// When null, saving skips sheets and viewpoints and DeleteTempFiles does nothing.
    /// </summary>
    private IPlansExporter planesExp;

    /// <summary>
    /// Returns the names, without extension, of the non-empty .vimproj files in dirPath.
    /// LastProjects is null when the folder does not exist and a list otherwise. Packages are
    /// opened and matched against revitName and sourceId only when revitName is non-empty, so
    /// source id matching also needs a Revit name.
    /// </summary>
    public static List<string> GetProjectList(string dirPath, string revitName, string sourceId,
      out List<string> LastProjects, out List<string> projectsWithSameSourceIdInList)
    {
      var projectList = new List<string>();
      LastProjects = null;
      projectsWithSameSourceIdInList = new List<string>();

      var d = new DirectoryInfo(dirPath);
      if (d.Exists)
      {
        LastProjects = new List<string>();
        var files = d.GetFiles("*.vimproj");
        // Starts at DateTime.MinValue, so the first matching project always goes to the front.
        DateTime lastTimeStamp = new DateTime();
        foreach (var f in files)
        {
          // Zero-length files are neither listed nor opened.
          if (f.Length > 0)
          {
            var projectName = Path.GetFileNameWithoutExtension(f.Name);
            projectList.Add(projectName);

            if (!string.IsNullOrEmpty(revitName))
            {
              string revitFilePath;
              List<string> sourceIdList;
              //
              // search projects with same revit file
              //
              if(GetRevitFilePathFromProject(f.FullName, out revitFilePath, out sourceIdList))
              {
                // add into Last working projects list
                // sort descending by date
                if(!string.IsNullOrEmpty(revitFilePath) &&
                  Path.GetFileNameWithoutExtension(revitFilePath) == Path.GetFileNameWithoutExtension(revitName))
                {
                  // Only a file newer than every earlier match goes to the front; others are
                  // appended. Write times 1, 3, 2 give [3, 1, 2]: the first entry is the newest,
                  // but the rest are not fully sorted.
                  if (f.LastWriteTime > lastTimeStamp)
                  {
                    LastProjects.Insert(0, projectName);
                    lastTimeStamp = f.LastWriteTime;
                  }
                  else
                  {
                    LastProjects.Add(projectName);
                  }
                }
                //
                // search projects with same source id
                //                
                if (!string.IsNullOrEmpty(sourceId) && sourceIdList != null)
                {
                  // Exact, case-sensitive match.
                  if (sourceIdList.Exists(x => x == sourceId))                    
                  {
                    projectsWithSameSourceIdInList.Add(projectName);
                  }
                }
              }
            }            
          }
        }
      }
      return projectList;
    }

    /// <summary>
    ///  read revit source file and source Id list
    /// </summary>
    internal static bool GetRevitFilePathFromProject(string projectPath, out string revitFilePath, out List<string> sourceIdList)
    {
      try
      {
        using (var p = Project.OpenZIP(projectPath))
        {
          revitFilePath = p.Params.revitFilePath;
          sourceIdList = p.Params.sourceIdList;
        }
        return true;
      }
      catch (Exception e)
      {
        revitFilePath = null;
        sourceIdList = null;
        amazon.lib.Log.Write("ERROR at GetRevitFilePathFromProject : " + e.Message);
      }
      return false;
    }

    /// <summary>
    /// Returns the ids of sheets flagged sendToViewer, or an empty list if none are flagged. It
    /// returns null when the project is null or fails to open, when the sheets description item is
    /// missing, or when it yields no sheet list.
    /// </summary>
    public static List<int> ReadSheetsFromProject(string projectPath)
    {
      List<int> selectedSheets = null;
      try
      {
        using (Project prj = Project.Open(projectPath, null, true))
        {
          if (prj != null)
          {
            DateTime modtm;
            SSheets sheets = null;
            // A return inside this using block still disposes the stream.
            using (var sheetDescS = prj.GetItemStream2(SSheet.SHEETS_DESC_FILE, out modtm, Project.FileType.Sheets))
            {
              if (sheetDescS == null)
                return null;

              sheets = SSheets.Deserialize(sheetDescS);
            }
            if (sheets == null || sheets.sheets == null)
              return null;
            selectedSheets = new List<int>(sheets.sheets.Count);
            foreach (var s in sheets.sheets)
            {
              if (s.sendToViewer)
              {
                selectedSheets.Add(s.id);
              }
            }
          }
        }
      }
      catch (Exception e)
      {
        amazon.lib.Log.Write("ERROR at ReadSheetsFromProject {0}", e.ToString());
      }
      return selectedSheets;
    }

    /// <summary>
    /// Same lookup as ReadSheetsFromProject, but it collects each flagged sheet's guid string
    /// instead of its id.
    /// </summary>
    public static List<string> ReadSelectedSheetsFromProject(string projectPath)
    {
      List<string> selectedSheetsGUIDs = null;
      try
      {
        using (Project prj = Project.Open(projectPath, null, true))
        {
          if (prj != null)
          {
            DateTime modtm;
            SSheets sheets = null;
            using (var sheetDescS = prj.GetItemStream2(SSheet.SHEETS_DESC_FILE, out modtm, Project.FileType.Sheets))
            {
              if (sheetDescS == null)
                return null;

              sheets = SSheets.Deserialize(sheetDescS);
            }
            if (sheets == null || sheets.sheets == null)
              return null;
            selectedSheetsGUIDs = new List<string>();
            foreach (var s in sheets.sheets)
            {
              if (s.sendToViewer)
              {
                selectedSheetsGUIDs.Add(s.guid);
              }
            }
          }
        }
      }
      catch (Exception e)
      {
        amazon.lib.Log.Write("ERROR at ReadSheetsFromProject {0}", e.ToString());
      }
      return selectedSheetsGUIDs;
    }

    public string ToFilePath { get { return m_toFilePath; } }

    /// <summary>
    /// Written under "settings" only when that object is missing and SiteLocation is set.
    /// </summary>
    public int MeasureUnitsSettings { get; set; }
    /// <summary>
    /// When null, writeProjectSettings writes nothing.
    /// </summary>
    public SiteLocation SiteLocation { get; set; }

    /// <summary>
    /// "C:\out\House.vim" targets "C:\out\House.vimproj". A bare "House.vim" has no folder, so the
    /// configured working folder is used instead.
    /// </summary>
    public VIMPROJ(string fromFile, Guid name_guid, IPlansExporter planesExp, string docId)
    {
      this.planesExp = planesExp;
      m_title = Path.GetFileNameWithoutExtension(fromFile);
      m_fromFilePath = fromFile;
      m_name_guid = name_guid;

      var workingFolder = Path.GetDirectoryName(fromFile);
      if (string.IsNullOrEmpty(workingFolder))
        workingFolder = ralveto.Utils.GlobalConfig.GetWorkingFolder();

      m_toFilePath = Path.Combine(workingFolder, m_title) + ".vimproj";
      m_docId = docId;
    }

    /// <summary>
    /// Thrown when sheet saving fails on an existing package and the callback declines to continue.
    /// </summary>
    public class SheetsException : Exception
    {
      public SheetsException(string message, Exception innerException)
      : base(message, innerException) { }
    }

    /// <summary>
    /// Returning true asks to retry the save after an IOException, or to continue without sheets.
    /// </summary>
    public delegate bool OnException(Exception e, bool canRetry, string addMessage);
    /// <summary>
    /// Returning true lets the read-only flag be cleared and the save retried.
    /// </summary>
    public delegate bool OnUnauthorizedAccessException(UnauthorizedAccessException e);
    /// <summary>
    /// Receives the open project before the revision is written; exceptions it throws are traced
    /// and ignored.
    /// </summary>
    public delegate void OnWriteToProject(Project proj);

    /// <summary>
    /// Edits the package at m_toFilePath if it exists, otherwise creates it. Callbacks decide on
    /// retries and continuing without sheets, and may be null, which counts as declining.
    /// </summary>
    public void SaveFileToProject(string revitPath, bool overwriteSceneInProject,
      OnWriteToProject onWriteToProject, OnException onException, OnUnauthorizedAccessException onUnauthorizedAccessException)
    {
      try
      {
        if (File.Exists(m_toFilePath))
        {
          // Repeats the whole open, edit and commit sequence. It leaves by break after success or
          // when a callback declines; continue happens only after the read-only flag is cleared.
          for (; ; )
          {
            try
            {
              using (var prj = Project.OpenZIP(m_toFilePath))
              {
                //--- rename
                var p = prj.Params;
                p.title = m_title;
                // Overwrite makes this document the main scene. It resets the Revit path, clears
                // extra source ids and removes the previous scene before recording the new one.
                if (overwriteSceneInProject)
                {
                  p.mainSceneSourceId = m_docId;
                  p.revitFilePath = revitPath;
                  if (p.sourceIdList != null)
                  {
                    p.sourceIdList.Clear();
                  }
                  if (!string.IsNullOrEmpty(p.lastScene))
                  {
                    deleteSceneFromProject(prj, p.lastScene);
                  }
                  var sceneName = Path.GetFileNameWithoutExtension(m_fromFilePath);

                  // If lastScene already equals sceneName, that scene was deleted just above.
                  // Example: lastScene "A" and source "B.vim" delete A.vim and B.vim and set
                  // lastScene to "B".
                  if (p.lastScene != sceneName)
                  {
                    p.lastScene = sceneName;
                    deleteSceneFromProject(prj, sceneName);
                  }
                  writeProjectSettings(prj);
                }
                else
                {
                  // The id is added only if it is not the main scene id and not already listed, so
                  // the list never holds duplicates.
                  if (!string.IsNullOrEmpty(m_docId))
                  {
                    if (p.mainSceneSourceId != m_docId)
                    {
                      if(p.sourceIdList == null)
                      {
                        p.sourceIdList = new List<string>();
                      }
                      if (!p.sourceIdList.Exists(s => s == m_docId))
                      {
                        p.sourceIdList.Add(m_docId);
                      }
                    }
                  }
                }
                if (planesExp != null)
                {
                  try
                  {
                    SaveSheetsAndViewpoints(prj, planesExp, m_docId, overwriteSceneInProject);
                  }
                  catch (Exception saveSheetsEx)
                  {
                    // SheetsException passes the inner catches, so the outer handler deletes the
                    // file at m_toFilePath and rethrows.
                    if (onException == null || !onException(saveSheetsEx, true, "Continue without sheets?"))
                    {
                      throw new SheetsException(saveSheetsEx.Message, saveSheetsEx);
                    }
                  }
                }

                p.needCommit = true;

                if (onWriteToProject != null)
                {
                  try
                  {
                    onWriteToProject(prj);
                  }
                  catch (Exception onWriteEx) // shouldn't break the flow
                  {
                    Trace.TraceError("ERROR at onWriteToProject : {0}", onWriteEx);
                  }
                }
                prj.writeRevisionParamsLocal(DateTime.Now, false, true);
                prj.CommitUpdates();
              }
              break;
            }
            catch (IOException ioEx)
            {
              // A true result retries the loop. Otherwise the loop breaks without rethrowing, so
              // the method returns normally and the file is kept.
              if (onException == null || !onException(ioEx, true, null))
              {
                break;
              }
            }
            catch (UnauthorizedAccessException authEx)
            {
              var vmproj = new FileInfo(m_toFilePath);

              // Retries only if the file really is read-only, a callback exists and it returns
              // true; otherwise the loop breaks without rethrowing.
              if ((vmproj.Attributes & FileAttributes.ReadOnly) != 0 && onUnauthorizedAccessException != null)
              {
                if (onUnauthorizedAccessException(authEx)) // user allowed to remove ReadOnly flag
                {
                  vmproj.Attributes &= ~FileAttributes.ReadOnly;
                  // Refresh reloads the cached attributes before the next attempt.
                  vmproj.Refresh();
                  continue; // one more attempt to save file
                }
              }
              break;
            }
          }
        }
        else
        {
          using (var prj = Project.CreateZIP(m_toFilePath))
          {
            var p = prj.Params;
            p.revitFilePath = revitPath;
            p.title = m_title;
            p.mainSceneSourceId = m_docId;
            var paramsStream = p.SaveToStream();

            // The params are written as the ".jalrinex/entries" item when the new archive file is
            // created, before sheets and settings are added.
            prj.CreateNewZIPWithFile(".jalrinex/entries", m_toFilePath, paramsStream, true, DateTime.Now, true);
            if (planesExp != null)
            {
              try
              {
                // A new package always overwrites sheet data.
                SaveSheetsAndViewpoints(prj, planesExp, m_docId, true);
              }
              catch (Exception saveSheetsEx)
              {
                Trace.TraceError("ERROR at SaveSheetsAndViewpoints : {0}", saveSheetsEx);
                if (onException == null || !onException(saveSheetsEx, true, "Continue without sheets?"))
                {
                  // Rethrows the original exception, not SheetsException, into the outer handler.
                  throw;
                }
              }
            }
            // New packages always get settings; existing ones only in overwrite mode.
            writeProjectSettings(prj);
            if (onWriteToProject != null)
            {
              try
              {
                onWriteToProject(prj);
              }
              catch (Exception onWriteEx) // shouldn't break the flow
              {
                Trace.TraceError("ERROR at onWriteToProject : {0}", onWriteEx);
              }
            }
            prj.writeRevisionParamsLocal(DateTime.Now, false, true);
            prj.FlushAndSave();
          }
        }
      }
      catch (Exception e)
      {
        // Any exception reaching here from either path deletes the target file and is rethrown; a
        // failed delete is only traced.
        Trace.TraceError("SaveFileToProject {0}", e.ToString());
        try
        {
          File.Delete(m_toFilePath);
        }
        catch
        {
          Trace.TraceError("Deleting {0}", m_toFilePath);
        }
        throw;
      }
      finally
      {
        // Runs after success and after failure.
        DeleteTempFiles();
      }
    }

    private void SaveSheetsAndViewpoints(Project prj, IPlansExporter planeExp, string sourceId, bool overwrite)
    {
      vimexp.SViewPoints.SaveToProject(prj, planeExp, sourceId, overwrite);
    }

    /// <summary>
    /// Recursively deletes the folder at ImageOptionsFilePath; failures are only traced as
    /// warnings.
    /// </summary>
    public void DeleteTempFiles()
    {
      if (planesExp != null && !String.IsNullOrEmpty(planesExp.ImageOptionsFilePath))
      {
        try
        {
          var directory = new DirectoryInfo(planesExp.ImageOptionsFilePath);
          directory.Delete(true);
        }
        catch (Exception ex)
        {
          Trace.TraceWarning("DeleteTempFiles : " + ex.Message);
        }
      }
    }

    private void deleteSceneFromProject(Project zm, string sceneName)
    {
      // Each scene is stored in the package as a "<name>.vim" entry.
      zm.DeleteFileFromZIP(sceneName + ".vim");
    }

    /// <summary>
    /// Merges SiteLocation into the JSON settings item and keeps its other keys. Errors are traced,
    /// not thrown, so saving goes on without settings.
    /// </summary>
    private void writeProjectSettings(Project proj)
    {
      if(SiteLocation != null)
      {
        try
        {
          DateTime modtm;
          var projectSettingsData = new LitJson.JsonData();
          using (var inputStream = proj.GetItemStream2(".jalrinex/settings", out modtm))
          {
            if (inputStream != null)
            {
              var inputStreamReader = new StreamReader(inputStream, ralveto.Utils.EncodingUTF8);
              try
              {
                // Unparseable JSON leaves an empty object, so the rewritten item holds only the
                // keys added below.
                projectSettingsData = LitJson.JsonMapper.ToObject(inputStreamReader);
              }
              catch (LitJson.JsonException)
              { }
            }
          }

          LitJson.JsonData weatherSettings;
          if (!projectSettingsData.TryGetValue("weather_settings", out weatherSettings))
          {
            weatherSettings = new LitJson.JsonData();
            projectSettingsData["weather_settings"] = weatherSettings;
          }
          LitJson.JsonData location;
          if (!weatherSettings.TryGetValue("SiteLocation", out location))
          {
            location = new LitJson.JsonData();
            weatherSettings["SiteLocation"] = location;
          }
          location["Latitude"] = SiteLocation.Latitude;
          location["Longitude"] = SiteLocation.Longitude;
          location["Elevation"] = SiteLocation.Elevation;
          location["PlaceName"] = SiteLocation.PlaceName;
          {
            LitJson.JsonData settings;
            // An existing "settings" object is kept, and its measureUnits value is never
            // overwritten.
            if (!projectSettingsData.TryGetValue("settings", out settings))
            {
              settings = new LitJson.JsonData();
              projectSettingsData["settings"] = settings;
              settings["measureUnits"] = MeasureUnitsSettings;
            }
          }

          var jsonStream = new MemoryStream();
          // The same UTF-8 encoding is used for reading and writing, and the flush moves the whole
          // text into the memory stream before the item is replaced.
          var jw = new LitJson.JsonWriter(new StreamWriter(jsonStream, ralveto.Utils.EncodingUTF8));
          LitJson.JsonMapper.ToJson(projectSettingsData, jw);
          jw.TextWriter.Flush();
          proj.ReplaceFileInZIP(".jalrinex/settings", jsonStream, modtm, true);
        }
        catch (Exception e)
        {
          Trace.TraceError("ERROR at writeSiteLocation : {0}", e);
        }
      }
    }

  }
}
