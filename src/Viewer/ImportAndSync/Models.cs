using System;
using System.Collections.Generic;

namespace ImportAndSync
{
    /// <summary>The program a CAD model of the project was imported from.</summary>
    public enum ImporterIdEnum { None, Revit, Autocad, NavisWork, Archicad, SketchUp, IFC, FBX, OBJ }

    /// <summary>Week days of a scheduled import (a combination; None: no day chosen).</summary>
    [Flags]
    public enum ScheduleDayEnum
    {
        None = 0,
        Monday = 1, Tuesday = 2, Wednesday = 4, Thursday = 8, Friday = 16, Saturday = 32, Sunday = 64,
        EveryDay = Monday | Tuesday | Wednesday | Thursday | Friday | Saturday | Sunday
    }

    /// <summary>What a synchronisation takes: everything, or only what the viewer shows.</summary>
    public enum SyncTypeEnum { Full, Viewer }

    /// <summary>One CAD model imported into the project, with what its scheduled re-import brings.</summary>
    public interface IImporterSourceModel
    {
        ralveto.Project.Cad Cad { get; }
        string SourceFilePath { get; }
        string Id { get; }
        ImporterIdEnum ImporterId { get; }
        string Path { get; }
        string Name { get; }
        bool IsEditable { get; }
        bool IsRemoveable { get; }
        bool IsImport3dModelEditable { get; }
        bool DoesImport3dModel { get; set; }
        bool IsRenderAppearenceEditable { get; }
        bool DoesUseRenderAppearence { get; set; }
        bool IsImportSheetsEditable { get; }
        bool DoesImportSheets { get; set; }
        bool IsImportViewpointsEditable { get; }
        bool DoesImportViewpoints { get; set; }
        IScheduleModel ScheduleModel { get; }
        event Action OnModelWasChanged;
        void Clean();
    }

    /// <summary>When a model is imported again: active flag, days and time, and whether the import is committed.</summary>
    public interface IScheduleModel
    {
        bool IsScheduleEditable { get; }
        bool IsScheduleActive { get; set; }
        ScheduleDayEnum ScheduleDay { get; set; }
        TimeSpan ScheduleTime { get; set; }
        bool IsAutomaticalyCommitEditable { get; }
        bool DoesAutomaticalyCommit { get; set; }
        event Action OnModelWasChanged;
        void FlushChanges();
        void ApplyChanges();
    }

    /// <summary>How the project synchronises.</summary>
    public interface ISyncModel
    {
        bool IsLocal { get; }
        SyncTypeEnum SyncType { get; set; }
        bool IsEditable { get; }
        event Action OnModelWasChanged;
    }

    /// <summary>The import and sync settings of the loaded project: the models, the common schedule and the sync type.</summary>
    public interface ICommonScheduleModel
    {
        bool WasChanged { get; }
        IList<IImporterSourceModel> Models { get; }
        IScheduleModel ScheduleModel { get; }
        bool DoScheduleCustomSettingsEnable { get; }
        void GetDeletedSources(out IList<IImporterSourceModel> markedSources, out IList<IImporterSourceModel> affectedSources);
        bool RemoveSource(IImporterSourceModel model);
        bool IsOtherRemoveForApply(out IList<IImporterSourceModel> removing, out IList<IImporterSourceModel> other);
        void Reset();
        threading.vibAsyncProcess ApplyChanges();
        event Action OnModelWasChanged;
    }
}
