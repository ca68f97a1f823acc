/*
 * Holds one source's schedule settings in its import record: an active flag and a day value packed
 * into days_of_week, a time of day in ticks, and an auto-commit flag. Setters skip a busy database
 * and unchanged values, change the record only in memory, and then raise OnModelWasChanged.
 * FlushChanges stores the record, and ApplyChanges also starts the import scheduler.
 */
using System;
using amazon.lib;

namespace ImportAndSync {

  public class ScheduleModelImpl : IScheduleModel {

    /// <summary>
    /// Bit 7 (value 128) of days_of_week holds the active flag; the remaining bits hold the day
    /// value.
    /// </summary>
    public const int Active = 1 << 7;

    public ImporterSourceModelImpl importerSourceModel { get; private set; }

    public ralveto.Project.Cad Cad {
      get { return importerSourceModel.Cad; }
    }
    private vim.ImportLocalLocation import {
      get { return Cad.import_local; }
    }

    private bool isBusyDB {
      get {
        if (DorviLin.ViewerMaster.instance != null && DorviLin.ViewerMaster.instance.IsLockHostDB) {
          aux.Trace.Error(aux.UserText.ErrorProjectIsLocked);
          return true;
        }
        return false;
      }
    }

    #region IScheduleModel

    public bool IsScheduleEditable {
      get { return Cad.project.Prj4_IsExistCads() && Cad.project.IsEnable(vim.Marker.OP.BackCadByHeroes); }
    }

    public bool IsScheduleActive {
      get { return (import.days_of_week & Active) != 0; }
      set {
        if (isBusyDB) return;
        // Compares the current flag with value, so the bit is only touched when the state actually
        // differs.
        if ((import.days_of_week & Active) != 0 != value) {
          if (value)
            import.days_of_week |= Active;
          else
            import.days_of_week &= ~Active;
          doChanges();
        }
      }
    }

    public ScheduleDayEnum ScheduleDay {
      get { return (ScheduleDayEnum)(import.days_of_week & ~Active); }
      set {
        if (isBusyDB) return;
        // The active bit is kept. Example: days_of_week 133 (128 + 5) set to day 2 keeps active
        // 128 and stores 130.
        if ((import.days_of_week & ~Active) != (int)value) {
          int active = import.days_of_week & Active;
          import.days_of_week = (int)value;
          import.days_of_week |= active;
          doChanges();
        }
      }
    }

    public TimeSpan ScheduleTime {
      // Stored as ticks, so 12:00 is 432,000,000,000.
      get { return new TimeSpan(import.time_of_day); }
      set {
        if (isBusyDB) return;
        long ticks = value.Ticks;
        if (import.time_of_day != ticks) {
          import.time_of_day = ticks;
          doChanges();
        }
      }
    }

    public bool IsAutomaticalyCommitEditable {
      get { return !Cad.project.IsLocal; }
    }

    /// <summary>
    /// Reads false for local projects even if the stored flag is set, while the setter writes the
    /// flag in either case.
    /// </summary>
    public bool DoesAutomaticalyCommit {
      get {
        if (!IsAutomaticalyCommitEditable)
          return false;
        return import.commit;
      }
      set {
        if (isBusyDB) return;
        if (import.commit != value) {
          import.commit = value;
          doChanges();
        }
      }
    }

    public event Action OnModelWasChanged;
    protected virtual void doChanges() {
      if (OnModelWasChanged != null)
        OnModelWasChanged();
    }


    #endregion

    public ScheduleModelImpl(ImporterSourceModelImpl importerSourceModel) {
      this.importerSourceModel = importerSourceModel;
    }


    public void FlushChanges() {
      if (isBusyDB) return;
      Cad.ImportLocalUpdate(import, true);
    }

    public void ApplyChanges() {
      if (isBusyDB) {
        aux.Trace.Warning(aux.UserText.ErrorProjectIsLocked);
        return;
      }
      FlushChanges();
      DorviLin.ViewerMaster.instance.ActivateImportSheduler();
    }

  } //class
} //ns
