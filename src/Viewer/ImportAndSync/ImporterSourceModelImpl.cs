/*
 * Wraps one project CAD entry and exposes its local import settings as a source model. Each option
 * getter returns false or None when the source is not editable. Each setter ignores a busy
 * database or an unchanged value; otherwise it writes the option, stores the record through
 * Cad.ImportLocalUpdate and raises OnModelWasChanged. Schedule settings go through a lazily
 * created ScheduleModelImpl. After Clean the cad reference is gone, so Id returns an empty string
 * and ScheduleModel returns null.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using amazon.lib;
using aux;
using UnityEngine;
using ralveto;

namespace ImportAndSync {
  public class ImporterSourceModelImpl : IImporterSourceModel {

    private ralveto.Project.Cad cad;
    private IScheduleModel _scheduleModel;

    public ralveto.Project.Cad Cad {
      get { return cad; }
    }
    private vim.ImportLocalLocation import {
      get { return Cad.import_local; }
    }

    /// <summary>
    /// Unlike the common model, a missing project does not count as busy here; only a host database
    /// lock does, and each check logs an error.
    /// </summary>
    private bool isBusyDB {
      get {
        if (DorviLin.ViewerMaster.instance != null && DorviLin.ViewerMaster.instance.IsLockHostDB) {
          Trace.Error(UserText.ErrorProjectIsLocked);
          return true;
        }
        return false;
      }
    }

    #region IImporterSourceModel

    public string SourceFilePath {
      get { return import.cad_file_path; }
    }

    public string Id {
      get {
        if (cad == null)
          return String.Empty;
        return cad.UUID;
      }
    }

    /// <summary>
    /// Both Navisworks host ids map to the same importer; any unlisted id gives None.
    /// </summary>
    public ImporterIdEnum ImporterId {
      get {
        if (!IsEditable)
          return ImporterIdEnum.None;

        switch ((vim.HostApp.Id)import.cad_host_app_id) {
          case vim.HostApp.Id.Revit:
            return ImporterIdEnum.Revit;

          case vim.HostApp.Id.AutoCAD:
            return ImporterIdEnum.Autocad;

          case vim.HostApp.Id.Navisworks2016:
          case vim.HostApp.Id.Navisworks2017:
            return ImporterIdEnum.NavisWork;
          case vim.HostApp.Id.ArchiCAD:
            return ImporterIdEnum.Archicad;
          case vim.HostApp.Id.SketchUp:
            return ImporterIdEnum.SketchUp;
          case vim.HostApp.Id.FBX:
            return ImporterIdEnum.FBX;
          case vim.HostApp.Id.IFC:
            return ImporterIdEnum.IFC;
          case vim.HostApp.Id.OBJ:
            return ImporterIdEnum.OBJ;
          default:
            return ImporterIdEnum.None;
        }
      }
    }

    /// <summary>
    /// Takes the last element of the CAD's path list.
    /// </summary>
    public string Path {
      get { return Cad.path[Cad.path.Count - 1]; }
    }

    public string Name {
      get { return Cad.GetModelName(); }
    }

    /// <summary>
    /// Needs edit permission for this CAD plus an import record with export parameters, so the
    /// getters below read export_params only after this passes.
    /// </summary>
    public bool IsEditable {
      get { return Cad.project.IsEnableEdit(Cad) && import != null && import.export_params != null; }
    }

    public bool IsRemoveable {
      get { return Cad.project.IsEnableRemove3dAndBake(Cad); }
    }

    /// <summary>
    /// False only for FBX, IFC and OBJ hosts; this getter does not check IsEditable.
    /// </summary>
    public bool IsImport3dModelEditable {
      get {
        switch (import.cad_host_app_id) {
          case (int)vim.HostApp.Id.FBX:
          case (int)vim.HostApp.Id.IFC:
          case (int)vim.HostApp.Id.OBJ:
            return false;
        }
        return true;
      }
    }

    public bool DoesImport3dModel {
      get {
        if (!IsEditable)
          return false;
        return import.export_params.model3d;
      }
      set {
        if (isBusyDB) return;
        if (IsEditable && import.export_params.model3d != value) {
          import.export_params.model3d = value;
          doChanges();
        }
      }
    }

    public bool IsRenderAppearenceEditable {
      get {
        if (!IsEditable)
          return false;
        return vim.HostApp.IsPluginSupportRenderAppearence((vim.HostApp.Id)import.cad_host_app_id);
      }
    }

    public bool DoesUseRenderAppearence {
      get {
        if (!IsEditable)
          return false;
        return import.export_params.render_appearance;
      }
      set {
        if (isBusyDB) return;
        if (IsEditable && import.export_params.render_appearance != value) {
          import.export_params.render_appearance = value;
          doChanges();
        }
      }
    }

    public bool IsImportSheetsEditable {
      get {
        if (!IsEditable)
          return false;
        return vim.HostApp.IsPluginSupportSheets((vim.HostApp.Id)import.cad_host_app_id);
      }
    }

    public bool DoesImportSheets {
      get {
        if (!IsEditable)
          return false;
        return import.export_params.sheets;
      }
      set {
        if (isBusyDB) return;
        if (IsEditable && import.export_params.sheets != value) {
          import.export_params.sheets = value;
          doChanges();
        }
      }
    }

    public bool IsImportViewpointsEditable {
      get {
        if (!IsEditable)
          return false;
        return vim.HostApp.IsPluginSupportViewpoints((vim.HostApp.Id)import.cad_host_app_id);
      }
    }

    public bool DoesImportViewpoints {
      get {
        if (!IsEditable)
          return false;
        return import.export_params.views;
      }
      set {
        if (isBusyDB) return;
        if (IsEditable && import.export_params.views != value) {
          import.export_params.views = value;
          doChanges();
        }
      }
    }

    /// <summary>
    /// The schedule model is created only once the source is editable, and it is then kept even if
    /// editability changes.
    /// </summary>
    public IScheduleModel ScheduleModel {
      get {
        if (Cad == null)
          return null;
        if (IsEditable && _scheduleModel == null)
          _scheduleModel = new ScheduleModelImpl(this);
        return _scheduleModel;
      }
    }

    public event Action OnModelWasChanged;
    private void doChanges() {
      // The record is stored before listeners are notified.
      Cad.ImportLocalUpdate(import, true);
      if (OnModelWasChanged != null)
        OnModelWasChanged();
    }

    #endregion

    /// <summary>
    /// Called by the common model when a source list is cleared or a removed source is deleted.
    /// </summary>
    public void Clean() {
      OnModelWasChanged = null;
      cad = null;
    }

    public ImporterSourceModelImpl(ralveto.Project.Cad cad) {
      this.cad = cad;
    }
  }
}
