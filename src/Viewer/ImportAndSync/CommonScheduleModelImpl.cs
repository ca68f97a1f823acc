/*
 * Keeps one list of source models, one per CAD entry of the loaded project, and presents them to
 * the viewer as a single schedule and sync settings surface. The nested schedule model reads its
 * values from the first editable source and writes each change to every editable source.
 * Per-source change events feed back into a pending-schedule flag. Removing a source only marks
 * it; ApplyChanges later flushes schedule settings, deletes marked CAD entries, and either closes
 * the scene when none remain or starts an editor run tracked by the returned process. Project
 * load, unload, host-database unlock and permission changes rebuild or clear the list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using amazon.lib;
using aux;
using ralveto;
using @async;

namespace ImportAndSync {

  public class CommonScheduleModelImpl : ICommonScheduleModel {

    /// <summary>
    /// Makes the editable sources act as one schedule: getters read the first editable source, and
    /// setters write to all editable ones and are ignored while the database is busy.
    /// </summary>
    private class CommonScheduleModelInternal : IScheduleModel {

      /// <summary>
      /// Back-reference to the owning instance, read on every call so a rebuilt Models list is seen
      /// without re-creating this object.
      /// </summary>
      private CommonScheduleModelImpl THIS;

      /// <summary>
      /// Null when no source is editable; the getters then fall back to None, zero time or false.
      /// </summary>
      private IImporterSourceModel firstEditable {
        get {
          foreach (var model in THIS.Models) {
            if (model.IsEditable)
              return model;
          }
          return null;
        }
      }

      #region IScheduleModel

      /// <summary>
      /// Requires a non-busy database, a loaded project that has CAD entries and passes the
      /// permission checked here, plus at least one editable source.
      /// </summary>
      public bool IsScheduleEditable {
        get {
          if (THIS.isBusyDB)
            return false;
          Project prj = LoadedProject.Instance;
          if (prj == null || !prj.Prj4_IsExistCads() || !prj.IsEnable(vim.Marker.OP.BackCadByHeroes))
            return false;
          foreach (var model in THIS.Models) {
            if (model.IsEditable)
              return true;
          }
          return false;
        }
      }

      public bool IsScheduleActive {
        get {
          bool value = false;
          // Unlike the other getters, this one reports true if any editable source is active, not
          // just the first one.
          foreach (var model in THIS.Models) {
            if (model.IsEditable && model.ScheduleModel.IsScheduleActive) {
              value = true;
              break;
            }
          }
          return value;
        }
        set {
          if (THIS.isBusyDB) return;
          foreach (var model in THIS.Models) {
            if (model.IsEditable)
              model.ScheduleModel.IsScheduleActive = value;
          }
          // Raised after the loop even when no source is editable or no value changed; the
          // per-source events are what set the owner's ScheduleChanged flag.
          doChanges();
        }
      }

      public ScheduleDayEnum ScheduleDay {
        get {
          IImporterSourceModel model = firstEditable;
          if (model == null)
            return ScheduleDayEnum.None;
          return model.ScheduleModel.ScheduleDay;
        }
        set {
          if (THIS.isBusyDB) return;
          foreach (var model in THIS.Models) {
            if (model.IsEditable)
              model.ScheduleModel.ScheduleDay = value;
          }
          doChanges();
        }
      }

      public TimeSpan ScheduleTime {
        get {
          IImporterSourceModel model = firstEditable;
          if (model == null)
            return TimeSpan.Zero;
          return model.ScheduleModel.ScheduleTime;
        }
        set {
          if (THIS.isBusyDB) return;
          foreach (var model in THIS.Models) {
            if (model.IsEditable)
              model.ScheduleModel.ScheduleTime = value;
          }
          doChanges();
        }
      }

      public bool IsAutomaticalyCommitEditable {
        get {
          IImporterSourceModel model = firstEditable;
          if (model == null)
            return false;
          return model.ScheduleModel.IsAutomaticalyCommitEditable;
        }
      }

      public bool DoesAutomaticalyCommit {
        get {
          IImporterSourceModel model = firstEditable;
          if (model == null)
            return false;
          return model.ScheduleModel.DoesAutomaticalyCommit;
        }
        set {
          if (THIS.isBusyDB) return;
          foreach (var model in THIS.Models) {
            if (model.IsEditable)
              model.ScheduleModel.DoesAutomaticalyCommit = value;
          }
          doChanges();
        }
      }

      public event Action OnModelWasChanged;
      protected virtual void doChanges() {
        if (OnModelWasChanged != null)
          OnModelWasChanged();
      }


      #endregion

      public CommonScheduleModelInternal(CommonScheduleModelImpl _THIS) {
        THIS = _THIS;
      }

      /// <summary>
      /// Stores each editable source's schedule fields, which the schedule setters only change in
      /// memory.
      /// </summary>
      public void FlushChanges() {
        if (THIS.isBusyDB) {
          Trace.Warning(UserText.ErrorProjectIsLocked);
          return;
        }
        foreach (var model in THIS.Models) {
          if (model.IsEditable)
            model.ScheduleModel.FlushChanges();
        }
      }

      public void ApplyChanges() {
        if (THIS.isBusyDB) {
          Trace.Warning(UserText.ErrorProjectIsLocked);
          return;
        }
        FlushChanges();
        // The scheduler is activated once, after all sources are flushed, not once per source.
        DorviLin.ViewerMaster.instance.ActivateImportSheduler();
      }
    }//class



    /// <summary>
    /// Rebuilt by fillModels; sources leave it through remove, which moves them to modelsRemoved.
    /// </summary>
    private IList<IImporterSourceModel> models = new List<IImporterSourceModel>();
    /// <summary>
    /// Null when nothing is pending removal; created on the first remove and reset to null by
    /// ApplyChanges or clearModels.
    /// </summary>
    private IList<IImporterSourceModel> modelsRemoved;
    /// <summary>
    /// Set only by doSheduleChanges; cleared by ApplyChanges, by a project load that has sources,
    /// and by unload.
    /// </summary>
    private bool ScheduleChanged;
    /// <summary>
    /// Set by RemoveSource; cleared by ApplyChanges, by a project load that has sources, and by
    /// unload.
    /// </summary>
    private bool SourceChanged;

    private static CommonScheduleModelImpl instance;

    /// <summary>
    /// A missing project counts as busy, so every mutator guarded by this does nothing until a
    /// project is loaded. A host database lock also logs an error on each check.
    /// </summary>
    public bool isBusyDB {
      get {
        if (project == null)
          return true;
        if (DorviLin.ViewerMaster.instance != null && DorviLin.ViewerMaster.instance.IsLockHostDB) {
          Trace.Error(UserText.ErrorProjectIsLocked);
          return true;
        }
        return false;
      }
    }

    private Project project {
      get { return LoadedProject.Instance; }
    }

    public bool WasChanged {
      get { return ScheduleChanged || SourceChanged; }
    }

    public IList<IImporterSourceModel> Models {
      get { return models; }
    }

    /// <summary>
    /// Both outputs are null unless the project lists some source for removal that has not been
    /// marked here.
    /// </summary>
    public void GetDeletedSources(out IList<IImporterSourceModel> markedSources, out IList<IImporterSourceModel> affectedSources) {
      if (!IsOtherRemoveForApply(out markedSources, out affectedSources)) {
        markedSources = null;
        affectedSources = null;
      }
    }

    public IScheduleModel ScheduleModel { get; private set; }

    public SyncModelImpl SyncModel { get; private set; }

    /// <summary>
    /// True only with two or more sources when some editable source differs from the first editable
    /// one in active flag, day, time or auto-commit. The second loop starts at that first source,
    /// which compares equal to itself. Example: with three sources, the first not editable and the
    /// other two editable with times 12:00 and 13:00, the result is true.
    /// </summary>
    public bool DoScheduleCustomSettingsEnable {
      get {
        int count = Models.Count;
        if (count < 2)
          return false;
        IImporterSourceModel model0 = null;
        int index = 0;
        IImporterSourceModel model;
        for (; index < count; index++) {
          model = Models[index];
          if (model.IsEditable) {
            model0 = model;
            break;
          }
        }
        if (model0 == null)
          return false;
        for (; index < count; index++) {
          model = Models[index];
          if (model.IsEditable && (model.ScheduleModel.IsScheduleActive != model0.ScheduleModel.IsScheduleActive
              || model.ScheduleModel.ScheduleDay != model0.ScheduleModel.ScheduleDay
              || model.ScheduleModel.ScheduleTime != model0.ScheduleModel.ScheduleTime
              || model.ScheduleModel.DoesAutomaticalyCommit != model0.ScheduleModel.DoesAutomaticalyCommit))
            return true;
        }
        return false;
      }
    }

    /// <summary>
    /// Per-source notifications are suppressed while the defaults are written, so ScheduleChanged
    /// is set and listeners are told once at the end. The defaults are no day, 12:00 and active,
    /// with auto-commit turned off where it is editable.
    /// </summary>
    public void Reset() {
      if (isBusyDB) return;
      enableSheduleChanges = false;

      if (ScheduleModel.IsAutomaticalyCommitEditable)
        ScheduleModel.DoesAutomaticalyCommit = false;
      ScheduleModel.ScheduleDay = ScheduleDayEnum.None;
      ScheduleModel.ScheduleTime = TimeSpan.FromHours(12); //12:00
      ScheduleModel.IsScheduleActive = true;

      enableSheduleChanges = true;
      doSheduleChanges();
    }

    /// <summary>
    /// Matches by Id and moves the first match from models to modelsRemoved. Returns false when no
    /// source has that id or the match is not an ImporterSourceModelImpl.
    /// </summary>
    private bool remove(string id) {
      ImporterSourceModelImpl remove = null;
      foreach (var model in Models) {
        if (model.Id == id) {
          remove = model as ImporterSourceModelImpl;
          break;
        }
      }
      if (remove == null)
        return false;
      if (modelsRemoved == null)
        modelsRemoved = new List<IImporterSourceModel>();
      modelsRemoved.Add(remove);
      models.Remove(remove);
      return true;
    }

    public bool RemoveSource(IImporterSourceModel model) {
      if (isBusyDB) return false;
      // Nothing is deleted here; the CAD entry is removed only when ApplyChanges runs.
      if (!remove(model.Id))
        return false;
      SourceChanged = true;
      doSourceChanges();
      return true;
    }

    /// <summary>
    /// removing receives a copy of the sources marked here. other receives sources still in the
    /// list whose CAD UUID the project lists for removal and that are not already marked. Returns
    /// true only when other is non-empty.
    /// </summary>
    public bool IsOtherRemoveForApply(out IList<IImporterSourceModel> removing, out IList<IImporterSourceModel> other) {

      removing = new List<IImporterSourceModel>();
      if (modelsRemoved != null) {
        foreach (var model in modelsRemoved) {
          removing.Add(model);
        }
      }

      other = new List<IImporterSourceModel>();
      // Each listed CAD is matched by UUID, first against the marked sources so it can be skipped,
      // then against the live list.
      foreach (var cad in project.Prj4_ListRemovingCadsForBake()) {
        bool exist = false;
        if (modelsRemoved != null) {
          foreach (var model in modelsRemoved) {
            if (model.Id == cad.UUID) {
              exist = true;
              break;
            }
          }
        }
        if (!exist) {
          foreach (var model in models) {
            if (model.Id == cad.UUID) {
              other.Add(model);
              break;
            }
          }
        }
      }
      return (other.Count > 0);
    }

    public event Action OnModelWasChanged;
    /// <summary>
    /// Gated by enableSheduleChanges so Reset can batch its writes; doSourceChanges has no such
    /// gate and leaves ScheduleChanged alone.
    /// </summary>
    private void doSheduleChanges() {
      if (enableSheduleChanges) {
        ScheduleChanged = true;
        if (OnModelWasChanged != null)
          OnModelWasChanged();
      }
    }
    private void itemChanged() {
      doSheduleChanges();
    }
    private void doSourceChanges() {
      if (OnModelWasChanged != null)
        OnModelWasChanged();
    }

    /// <summary>
    /// Returns null when the database is busy, when no source changed, or when the last source was
    /// removed. Otherwise it returns the process handed to the editor launch.
    /// </summary>
    public vibAsyncProcess ApplyChanges() {
      vibAsyncProcess asyncProcess = null;
      if (isBusyDB)
        return asyncProcess;

      if (ScheduleChanged) {
        ScheduleModel.ApplyChanges();
        ScheduleChanged = false;
      }
      if (SourceChanged) {

        IList<IImporterSourceModel> markedSources;
        IList<IImporterSourceModel> affectedSources;
        // Sources the project wants removed are moved into modelsRemoved first, so they are
        // deleted together with the ones the user marked.
        if (IsOtherRemoveForApply(out markedSources, out affectedSources)) {
          foreach (var model in affectedSources) {
            remove(model.Id);
          }
        }

        if (modelsRemoved != null) {
          foreach (var model in modelsRemoved) {
            ImporterSourceModelImpl model2 = model as ImporterSourceModelImpl;
            // Cad.Remove must run before Clean, because Clean drops the cad reference that Cad
            // reads.
            model2.Cad.Remove();
            model2.Clean();
          }
          modelsRemoved = null;
        }

        // With no sources left, the scene is closed and the viewer scene and home viewpoint are
        // dropped instead of launching the editor.
        if (models.Count == 0) {
          if (SceneBuilder.Instance != null) {
            SceneBuilder.Instance.DisableClipping(false);
            SceneBuilder.Instance.Close();
          }
          project.HomeViewPoint = null;
          project.Prj4_RemoveViewerScene();
        }
        else {
          asyncProcess = new vibAsyncProcess();
          // The editor receives the process's Finish and Process callbacks, so callers can follow
          // the run through the returned object.
          DorviLin.ViewerMaster.instance.LaunchEditorForApplyChanges(asyncProcess.Finish, asyncProcess.Process);
        }

        SourceChanged = false;
      }
      if (OnModelWasChanged != null)
        OnModelWasChanged();

      return asyncProcess;
    }


    #region privatee

    private bool enableSheduleChanges = true;

    /// <summary>
    /// Only an unlock rebuilds the list and notifies listeners; a lock leaves the current list as
    /// it is.
    /// </summary>
    private void onLockHostDB(bool locked) {
      if (project == null)
        return;
      if (!locked) {
        fillModels();
        if (OnModelWasChanged != null)
          OnModelWasChanged();
      }
    }

    private void onPermissionsChanged() {
      if (project == null)
        return;
      fillModels();
      if (OnModelWasChanged != null)
        OnModelWasChanged();
    }

    /// <summary>
    /// clearModels runs first, so pending removals and the previous source objects are discarded.
    /// Only editable sources are hooked to itemChanged, and that hook is what turns their schedule
    /// edits into ScheduleChanged.
    /// </summary>
    private void fillModels() {
      clearModels();
      List<Project.Cad> cads = project.Prj4_GetCads();
      models = new List<IImporterSourceModel>(cads.Count);
      foreach (var cad in cads) {
        ImporterSourceModelImpl model = new ImporterSourceModelImpl(cad);
        if (model.IsEditable)
          model.ScheduleModel.OnModelWasChanged += itemChanged;
        models.Add(model);
      }
    }

    /// <summary>
    /// Clean drops each source's own listeners and cad reference before the lists are emptied.
    /// </summary>
    private void clearModels() {
      if (models != null) {
        foreach (var model in models) {
          (model as ImporterSourceModelImpl).Clean();
        }
        models.Clear();
      }
      if (modelsRemoved != null) {
        foreach (var model in modelsRemoved) {
          (model as ImporterSourceModelImpl).Clean();
        }
        modelsRemoved = null;
      }
    }

    /// <summary>
    /// The flags are cleared only when the loaded project has sources; with none, the previous
    /// flags stay.
    /// </summary>
    private void projectAfterLoad(Project prj, bool willLoad3d) {
      fillModels();
      if (models.Count > 0) {
        ScheduleChanged = false;
        SourceChanged = false;
        if (OnModelWasChanged != null)
          OnModelWasChanged();
      }
    }

    private void projectBeforeUnload(Project prj, bool onAppQuit) {
      clearModels();
      ScheduleChanged = false;
      SourceChanged = false;
      // No change event is raised while the application quits.
      if (!onAppQuit) {
        if (OnModelWasChanged != null)
          OnModelWasChanged();
      }
    }

    /// <summary>
    /// Subscribes to project load and unload, host database lock and permission events, and fills
    /// the list at once if a project is already loaded.
    /// </summary>
    public CommonScheduleModelImpl() {
      Singleton<ProjectOpener>.Instance.AfterLoad += projectAfterLoad;
      LoadedProject.OnProjectWillUnloaded += projectBeforeUnload;
      DorviLin.ViewerMaster.OnLockHostDB += onLockHostDB;
      vim.Marker.api.OnPermissionsChanged += onPermissionsChanged;
      // ScheduleModel and SyncModel both keep a reference back to this instance.
      ScheduleModel = new CommonScheduleModelInternal(this);
      SyncModel = new SyncModelImpl(this);
      if (project != null)
        fillModels();
    }

    /// <summary>
    /// Created lazily on first access, which is also when the constructor's subscriptions happen.
    /// </summary>
    public static CommonScheduleModelImpl Instance {
      get {
        if (instance == null)
          instance = new CommonScheduleModelImpl();
        return instance;
      }
    }
    #endregion

  }//class
}//ns
