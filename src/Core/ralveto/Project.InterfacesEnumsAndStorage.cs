/*
 * Declares the contracts, enumerations and base classes that the partial Project class and its
 * storage layer share. IContent addresses a document's stored files in two ways: by
 * ContentSubtype, or by a raw slot index up to Pathes(). IDocument covers a document's metadata,
 * change tracking and revisions. Storage is an abstract base whose virtual members by default
 * return null or false or do nothing, so a derived store overrides only what it supports. Its
 * update monitor serializes updates through paired Enter and Exit calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using vim;

namespace ralveto {
  public partial class Project : IEnumerable<ProjectEntry>, IDisposable {

    /// <summary>
    /// Each subtype-based member has a ByIndex twin, and GetIndexBySubtype maps a subtype to the
    /// index those twins take.
    /// </summary>
    public interface IContent {
      Project project { get; }

      int content_id { get; }
      int revision_id { get; set; }
      bool isPart { get; }

      string LocalPath(Project.ContentSubtype subtype, string branchFolder = null);
      /// <summary>
      /// Unlike LocalPath, this and the next member fall back to Preview when no subtype is given.
      /// </summary>
      string FullLocalPath(Project.ContentSubtype subtype = Project.ContentSubtype.Preview, string branchFolder = null);
      bool IsLocalExist(Project.ContentSubtype subtype = Project.ContentSubtype.Preview, string branchFolder = null);
      Stream GetStream(Project.ContentSubtype subtype, string branchFolder = null);
      string CloudPath(Project.ContentSubtype subtype);
      int GetIndexBySubtype(Project.ContentSubtype subtype);

      int Pathes();
      string LocalPathByIndex(int indx, string branchFolder = null);
      string FullLocalPathByIndex(int indx, string branchFolder = null);
      bool IsLocalExistByIndex(int indx, string branchFolder = null);
      Stream GetStreamByIndex(int indx, string branchFolder = null);
      string CloudPathByIndex(int indx);
      ItemLocation GetLocation(int indx);
      bool IsEmpty(int indx);
      bool UpdateLocation(int indx, ItemLocation location);
      bool IsLocalEquals(byte[] otherLocation);

      // ZENROVEXLink
      bool IsZENROVEXLink(Project.ContentSubtype subtype);
      bool IsZENROVEXLinkByIndex(int indx);
      ZENROVEXLink GetZENROVEXLink(Project.ContentSubtype subtype);
      ZENROVEXLink GetZENROVEXLinkByIndex(int indx);

      // delete
      void Delete(string branchFolder = null);
    }

    public interface IDocument {
      string UUID { get; }

      List<string> path { get; }
      IContent Body { get; }
      string author { get; }
      DateTime created { get; }
      bool removed { get; set; }

      bool Remove();
      bool SaveChanges();
      bool IsChanged();

      void SetDesc(string key, string value);
      string GetDesc(string key);

      db.ProjectRev Revision();
      List<db.ProjectRev> Revisions();
      List<db.ProjectRev> Revisions(db.DocumentContentType documentContentType);

      IDocument SelectRevision(db.ProjectRev revision);
      bool RestoreRevision(db.ProjectRev revision);
      bool RemoveViewerRevision();
      void UpdateAfterSynk();
    }

    /// <summary>
    /// Aliases share numeric values, so at run time TILE, SHEET, ORIGINAL and Sheet are all the
    /// same value 4. A switch cannot use two of them as case labels.
    /// </summary>
    public enum ContentSubtype {
      Preview = 0,
      Image = 1,
      Track = 2,
      Sound = 3,
      Sheet = 4,
      TILE = Sheet,
      FirstSubconditionZENROVEX = Sheet,
      thumb = Preview,
      // The viewer's names: a sheet's file, and the large and small pictures of an image.
      SHEET = Sheet, FULLVIEW = Sheet, ST_EDITED_FILE = Sheet, REQ_SHEET_FILE = Sheet, FullscreenResolution = Image, ThumbnailResolution = Preview,
      ORIGINAL = Sheet, // 025's name: the sheet's own file

      /// <summary>
      /// NumElems counts the distinct values 0 to 4, so it is one more than Sheet (4). A new
      /// subtype must move it.
      /// </summary>
      NumElems = 5,
    }

    /// <summary>
    /// Each member is a separate bit, so values combine with |. For example, SCENE | SHEETS is 2 |
    /// 32 = 34, and NONE (0) means no change.
    /// </summary>
    [Flags]
    public enum ChangesFlags {
      NONE    = 0,
      INFO    = 1 << 0,
      SCENE   = 1 << 1,
      MOVIES  = 1 << 2,
      SCREENSHOTS = 1 << 3,
      MARKERS = 1 << 4,
      SHEETS  = 1 << 5,
      VIEWS   = 1 << 6,
      PARAMS  = 1 << 7,
      UNKNOWN = 1 << 8,
    };

    public enum FileType {
      Unknown = 0,
      VimTable = 1,
      Screenshot = 2,
      Marker = 3,
      Track = 4,
      Sound = 5,
      Sheets = 6,
      Views  = 7,
      /// <summary>
      /// These aliases equal Sheets (6), Track (4), Sound (5) or Views (7), so ToString on such a
      /// value may return any of the equal names.
      /// </summary>
      Sheet = Sheets, kSheet = Sheets, kTrack = Track, kTrackSound = Sound, Viewpoint = Views, kViewpoint = Views,
      sheet = Sheets, viewpoint = Views, // 025's names
      Static = Screenshot, // 016's name: the project's still images (screenshots)
    }

    /// Вернуть путь к файлу, соответствующий данной точке обзора
    public delegate List<string> PathGeneratorFunc( vim.SViewPoint vp );

    public delegate string ItemNewGuidDelegate();

    /// <summary>
    /// The numbers differ from ContentSubtype: Track is 3 here but 2 there. Casting between the two
    /// enums does not map them.
    /// </summary>
    public enum LocationType {
      Unknown = 0,
      Screenshot = 1,
      Thumb = 2,
      Track = 3,
      Sheet = 4
    }
  }

  public class ProjectIntegrityException : System.Exception {
    public ProjectIntegrityException( string message )
      : base( message ) {
    }
  }

  public partial class ProjectEntry {
    public string Name;
    public long Crc;
    public bool IsFile;
    public DateTime DateTime;
    /// <summary>
    /// Returns a shallow copy typed as Object. Every field is a value type or a string, so changing
    /// the copy's fields leaves the source unchanged.
    /// </summary>
    public Object Clone() {
      return this.MemberwiseClone();
    }
  }

  public abstract partial class Storage {
    public virtual Stream OpenEntry(String path) { return null; }

    /// <summary>
    /// The default lock object. Enter and Exit go through the virtual UpdateMonitor, so an override
    /// changes which object they lock.
    /// </summary>
    private Object updateMonitor = new Object();
    private int debug_monitor_counter = 0;
    public virtual object UpdateMonitor {
      get { return updateMonitor; }
    }

    public virtual void AddUpdateEventHandler(ICSharpCode.SharpZipLib.Zip.UpdateEventHandler handler) { }

    public virtual String GetEntryName(string path, bool showLog) { return null; }

    /// <summary>
    /// The base sets both out values to null and 0 and reports failure.
    /// </summary>
    public virtual bool GetEntryFileInfo(string path, out string fullFileName, out long offset) {
      fullFileName = null;
      offset = 0;
      return false;
    }

    public virtual ProjectEntry GetEntry(string name) { return null; }

    public virtual bool IsEntryExist(String entryName) { return false; }

    public virtual void Close() { }

    public virtual void TryBeginUpdate() { }
    public virtual void CommitUpdates() { }
    /// <summary>
    /// The base replaces nothing and returns false.
    /// </summary>
    public virtual bool ReplaceFileInZIP(string entryName, Stream stream, System.Nullable<DateTime> date, bool disposeStream = false, Action<Stream> writeFunc = null, Func<long> getLength = null){ return false; }

    /// <summary>
    /// Calls must pair with UpdateMonitorExit on the same thread. Monitor is reentrant, and Exit
    /// throws SynchronizationLockException if the thread does not hold the lock. The counter
    /// changes only while the lock is held.
    /// </summary>
    public void UpdateMonitorEnter() {
      System.Threading.Monitor.Enter(UpdateMonitor);
      ++debug_monitor_counter;
    }

    public void UpdateMonitorExit() {
      --debug_monitor_counter;
      System.Threading.Monitor.Exit(UpdateMonitor);
    }

  }
}
