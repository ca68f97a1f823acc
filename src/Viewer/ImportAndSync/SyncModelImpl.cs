/*
 * Exposes the project's sync mode and the permission to change it, reading and writing project
 * settings through the loaded project and taking its busy check from the common schedule model.
 */
using System;
using ralveto;

namespace ImportAndSync {

  public class SyncModelImpl : ISyncModel {

    private CommonScheduleModelImpl commonModel;

    private Project project {
      get { return LoadedProject.Instance; }
    }

    public bool IsLocal {
      get {
        if (project == null)
          return true;
        return project.IsLocal;
      }
    }

    private bool isBusyDB {
      get { return commonModel.isBusyDB; }
    }

    #region ISyncModel

    /// <summary>
    /// A no_sync_vimed value of zero or less means Full and any positive value means Viewer; with
    /// no project or no settings the mode reads as Full.
    /// </summary>
    public SyncTypeEnum SyncType {
      get {
        if (project == null)
          return SyncTypeEnum.Full;

        vim.ProjectSettingsLocation data = project.Prj4_ProjectSettings();
        if (data != null)
          return data.no_sync_vimed <= 0 ? SyncTypeEnum.Full : SyncTypeEnum.Viewer;
        return SyncTypeEnum.Full;
      }
      set {
        if (isBusyDB) return;
        var prjSetChanges = new vim.ProjectSettingsLocation();
        var data = prjSetChanges;
        // Writes 0 for Full and 1 for Viewer into a new settings object passed to the project,
        // then raises the change event.
        data.no_sync_vimed = (value == SyncTypeEnum.Full) ? 0 : 1;
        project.Prj4_UpdateProjectSettings(data);
        doChanges();
      }
    }

    /// <summary>
    /// Requires a loaded project that has the sync permission.
    /// </summary>
    public bool IsEditable {
      get {
        if (project == null)
          return false;
        return project.IsEnable(vim.Marker.OP.ProjectSync);
      }
    }

    public event Action OnModelWasChanged;
    private void doChanges() {
      if (OnModelWasChanged != null)
        OnModelWasChanged();
    }

    #endregion

    public SyncModelImpl(CommonScheduleModelImpl commonModel) {
      this.commonModel = commonModel;
    }

  }
}
