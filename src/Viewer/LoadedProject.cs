/*
 * Holds the currently loaded Project in static state and drives its lifecycle. Assigning Instance
 * closes the previous project, then installs the new one, refreshes its server-side info and
 * access level and raises change events. Close tears the project down in a fixed order and
 * disposes it in every case. The cached BelbevikProjectInfo, ProjectAccess and
 * LoadedProjectIsReadOnly feed the checks that decide whether change operations are allowed. The
 * sync and update flags combine connection state, locality and revision numbers, and the
 * permission checks can unload a project whose access was lost.
 */
using System;
using System.Collections;
using amazon.lib;
using aux;
using config;
using UnityEngine;
using ralveto;
using static ralveto.Utils;
using DorviLin;
using vim;
using static vim.Marker;
using vim.UI;
using vim.UI.Panel.Documents;
using vim4;

public static class LoadedProject {
	private static Project _loadedPrject = null;

	public static bool disableGC = false;

	public static event Action<Project, bool> OnProjectWillUnloaded;
	public static event Action OnProjectDidUnloaded;
	public static event Action OnBeforeMainChangeEvent;
	public static event Action<Project, Project> OnProjectWasChanged;

	/// <summary>
	/// Replaces the project without closing the previous one; the Instance setter calls Close first
	/// when teardown is needed.
	/// </summary>
	public static void SetLoadedProject(Project value) {
		var from = _loadedPrject;
		_loadedPrject = value;
		_loadedProjectAfterSet(from);
	}

	public static Project Instance {
		get { return _loadedPrject; }
		set {
			if (_loadedPrject == value) {
				return;
			}
			var old_title = _loadedPrject != null ? _loadedPrject.Title : String.Empty;
			var new_title = value != null ? value.Title : String.Empty;
			Debug.LogWarningFormat("current project will changed: \"{0}\" => \"{1}\"", old_title, new_title);
			// Close(false) disposes the old project but leaves the field set, so SetLoadedProject
			// then overwrites it and passes the old one as the from argument.
			Close (false);
			SetLoadedProject (value);
		}
	}
		
	public static bool ProjectHasScene() {
		return Instance != null && Instance.Prj4_IsExistViewerScene ();
	}

	static void _loadedProjectAfterSet(Project from) {
		RefreshProjectInfo(ResultInfo.Ok);
		RefreshProjectAcess();

		if (OnBeforeMainChangeEvent != null) {
			OnBeforeMainChangeEvent();
		}

		if (_loadedPrject != null) {
			Singleton<Markers2>.Instance.OpenProject(_loadedPrject);
		}

		if (OnProjectWasChanged != null) {
			OnProjectWasChanged(from, _loadedPrject);
			// The editor settings download request sits inside this branch, so it is only issued
			// when OnProjectWasChanged has a subscriber.
			ProjectManager.Instance.AsyncRequestToDownloadEditorSettings();
		}

		if (Singleton<NetworkControl>.Instance != null && Singleton<NetworkControl>.Instance.Client != null) {
			Singleton<NetworkControl>.Instance.Client.OnLoadedProject(_loadedPrject);
		}
	}

	public static bool LoadedProjectIsReadOnly { get; set; }
	public static BelbevikProjectInfo BelbevikProjectInfo { get; private set; }

	public static void Close(bool onApplicatioQuit = false) {
		if (Instance == null) {
			return;
		}


		// Any exception in here is logged and the remaining teardown steps are skipped, but the
		// finally block still disposes the project and resets the cached state.
		try {

			Instance.Prj4_DocumentCacheBeforeCloseProject();

			SceneLoader.Instance.CloseLoadedScene();

			/// because of SceneBuilder needs to be built using 
			/// the build settings included in Documents object
			if (SceneBuilder.Instance != null) {
				SceneBuilder.Instance.DisableClipping(false);
				SceneBuilder.Instance.Close();
			}

			if (OnProjectWillUnloaded != null) {
				OnProjectWillUnloaded(Instance, onApplicatioQuit);
			}

			if (Singleton<RevisionControl>.Instance != null) {
				Singleton<RevisionControl>.Instance.Cancel_BackgroudUpdateProject();
			}

			UserInfo.ProjectClose();

			// Project GC runs only when the disableGC flag does not suppress it, when change
			// operations are allowed, and when the viewer master enables GC.
			if (disableGC==false && AllChangeOperationsDisabled()==false &&
				DorviLin.ViewerMaster.instance!=null && DorviLin.ViewerMaster.instance.IsEnableGC()) {
				Instance.Prj4_GC();
			}
			// Cleared by each close that reaches this point, so setting disableGC affects only the
			// next close.
			disableGC = false;

			if (vim.Marker.api.IsOpen()) {
				vim.Marker.api.CloseProject();
			}

			if (config.StartupSettings.IsBinaryConsolidated==false) {
				DorviLin.ViewerMaster.instance.LoadedProjectUnLock();
			}

		}
		catch (System.Exception e) {
			Debug.LogException(e);
		}
		finally {
			Instance.Dispose();
			// Only an application-quit close clears the field; otherwise the disposed project
			// stays in Instance until the caller replaces it.
			if (onApplicatioQuit) {
				_loadedPrject = null;
			}
			BelbevikProjectInfo = null;
			// Setting this to true makes allChangeOperationsDisabled report true until the flag is
			// assigned false again.
			LoadedProjectIsReadOnly = true;

			if (OnProjectDidUnloaded != null) {
				OnProjectDidUnloaded();
			}
		}

		// A full managed collection follows an ordinary close and is skipped on quit.
		if (onApplicatioQuit==false) System.GC.Collect();
	}


	public static bool LoadedProjectIsSuspendedOrArchived() {
		if (BelbevikProjectInfo == null) {
			return false;
		}
		return BelbevikProjectInfo.suspended || BelbevikProjectInfo.archived;
	}

	private static ProjectAccess _projectAccess;

    public static ProjectAccess ProjectAccess
    {
        get { return _projectAccess; }
        private set
        {
            // Raises OnProjectAccessChanged only on an actual change, passing the old value first
            // and then the new one.
            if (_projectAccess == value)
            {
                return;
            }

            var previous = _projectAccess;
            _projectAccess = value;

            if (OnProjectAccessChanged != null)
                OnProjectAccessChanged(previous, _projectAccess);
        }
    }

    public static event Action<ProjectAccess, ProjectAccess> OnProjectAccessChanged;
	public static event Action<Project> OnProjectPropertiesWereChanged;

	public static void FireOnProjectPropertiesWereChanged() {
		if (OnProjectPropertiesWereChanged != null) {
			OnProjectPropertiesWereChanged(Instance);
		}
	}

	public static IEnumerator OnProjectPropertiesWereChangedRequest() {
		yield return new WaitForEndOfFrame();
		FireOnProjectPropertiesWereChanged();
	}


	public static bool AllChangeOperationsDisabled() {
		if (GlobalConfig.IsDoNotDisturbMode) {
			return true;
		}
		return allChangeOperationsDisabled();
	}

	public static bool allChangeOperationsDisabled() {
		return
			StartupSettings.IsBinaryConsolidated ||
			LoadedProjectIsSuspendedOrArchived() ||
			LoadedProjectIsReadOnly ||
			UserInfo.CurrentUser == null;
	}

	public static bool IsProjectOperationEnabled(OP operation) {
		// Non-change operations skip the disabled check, so the photo version annotation operation
		// can still be allowed on a read-only project; every operation also needs a loaded project
		// that enables it.
		if (IsChangeOperation(operation) == false || AllChangeOperationsDisabled() == false) {
			if (Instance != null) {
				return Instance.IsEnable(operation);
			}
		}
		return false;
	}

	public static bool IsChangeOperation(OP operation) {
		if (operation == OP.revision006_6_photo_version_annotation)
			return false;

		return true;
	}

    public static Action OnProjectSyncActiveWasChanged;
	static bool _isProjectSyncActive;
    public static bool IsProjectSyncActive
    {
        get { 
			// Offline, this always reports false; online, a local project always reports true;
			// otherwise it returns the stored flag set by the branch and lock handlers.
			if (Web.LastConnected==false) return false;
			if (Instance != null && Instance.IsLocal) {
				return true;
			}
			return _isProjectSyncActive;
		}
        set
        {
            if (_isProjectSyncActive == value)
            {
                return;
            }

            _isProjectSyncActive = value;

            if (OnProjectSyncActiveWasChanged != null)
            {
                OnProjectSyncActiveWasChanged();
            }
        }
    }

    public static bool IsSyncProjectOnApplicationQuit
    {
		get {
			if (Web.LastConnected==false) return false; // standalone(电线被拔掉)
			// Unlike IsProjectSyncActive, a local project never asks to sync on quit.
			if (Instance==null || Instance.IsLocal) { 
				return false; 
			}
			return _isProjectSyncActive; 
		}
    }

    public static Action OnProjectUpdateActiveWasChanged;
    public static bool IsProjectUpdateActive
    {
        get
        {
			if (Web.LastConnected==false) return false; // standalone(电线被拔掉)

			if (Instance==null || Instance.IsLocal) { 
				return false; 
			}
			if (StartupSettings.IsBinaryConsolidated) {
				return false;
			}
			if (ViewerMaster.instance!=null && ViewerMaster.instance.IsLockHostDB) {
                return false;
            }

			var inst = Instance;
			var curr_rev = inst.Prj4_PropAsInt(ralveto.db.ProjectPropType.Revision);
			var web_rev = inst.Prj4_QueryLastRevisionNumber(ralveto.db.ProjectBranchType.Timeline);
			// Takes the lower of the local revision and the timeline's last revision; for example,
			// local 10 and timeline 12 give 10. It reports an update when the server project's
			// revision number is above that value.
			var rev = curr_rev < web_rev ? curr_rev : web_rev;
			BelbevikProjectInfo project;
			amazon.lib.RevisionControl.GetProjectInfo(Instance.GetProjectReference(), out project);
			if (project == null) {
				return false;
			}
			return rev < project.revision.number;
		}
        set
        {
            // The assigned value is ignored; assigning only notifies subscribers so they re-read
            // the getter.
            if (OnProjectUpdateActiveWasChanged != null)
            {
                OnProjectUpdateActiveWasChanged();
            }
        }
    }

	public static void onViewerBranchChanged(bool changed) {
		if (StartupSettings.IsBinaryConsolidated == false) {
			// A locked host database forces sync off whatever the branch change says; with
			// consolidated binaries the flag is left untouched.
			if (ViewerMaster.instance.IsLockHostDB) {
				IsProjectSyncActive = false;
				return;
			}
			IsProjectSyncActive = changed;
		}
	}

	public static void onLockHostDB(bool locked) {
		if (Instance != null) {
			if (locked) {
				IsProjectSyncActive = false;
				return;
			}

			// On unlock, the project recomputes its branch changes instead of this method setting
			// the flag directly.
			Instance.UpdateViewerBranchChanges();
		}
	}

	public static ResultInfo RefreshProjectInfo(ResultInfo defaultResult) {
		// Cleared first, so a local project or a failed fetch leaves no stale info.
		BelbevikProjectInfo = null;

		if (Instance == null) {
			return defaultResult;
		}

		if (Instance.IsLocal) {
			return defaultResult;
		}

		BelbevikProjectInfo outProjectInfo;
		ResultInfo rinfo = amazon.lib.RevisionControl.GetProjectInfo(_loadedPrject.GetProjectReference(), out outProjectInfo);

		if (rinfo.res == Result.OK) {
			BelbevikProjectInfo = outProjectInfo;
		}

		return rinfo;
	}

	public static void CheckPermission() {
		if (Instance == null || (Instance.IsLocal)) {
			return;
		}

		var rinfo = RefreshProjectAcess();
		// A failed refresh other than not-modified, or no access at all, unloads a remote project
		// through the Instance setter, which closes it and installs null.
		if ((rinfo.res != Result.OK && rinfo.res != Result.ERROR_NOT_MODIFIED) || ProjectAccess == ProjectAccess.NoAccess) {
			if (Instance != null && Instance.IsLocal == false) {
				Instance = null;
			}
		} 
		else {
			if (BelbevikProjectInfo != null) {
				vim.Marker.api.SetPermissions(Instance.GetProjectReference(), BelbevikProjectInfo.Permisions, true);
			}
			vim.Marker.api.TeamUpdate();
		}
	}

	public static ResultInfo RefreshProjectAcess() {
		var access = ProjectAccess.Unknown;
		// The disposer writes access to ProjectAccess on every return path: Unknown with no
		// project, WriteAccess for a local project, and otherwise the server's access level, or
		// Unknown when the info fetch failed.
		using (
			var disposer = new ActionDisposer(() => {
				ProjectAccess = access;
			})
		) {
			if (Instance == null) {
				return ResultInfo.Ok;
			}

			if (Instance.IsLocal) {
				access = ProjectAccess.WriteAccess;
				return ResultInfo.Ok;
			}

			var rinfo = RefreshProjectInfo(ResultInfo.Ok);

			if (BelbevikProjectInfo != null) {
				access = BelbevikProjectInfo.accessLevel;
			}
			return rinfo;
		}
	}

	public static void CheckPermissionAsync() {
		if (Instance == null || (Instance.IsLocal)) {
			return;
		}

		var inst = Instance;
		amazon.lib.RevisionControl.RequestGetProjectInfo(inst.GetProjectReference(), true, 
			(ResultInfo res, BelbevikProjectInfo header) => {
				// A no-permission reply still runs CheckPermission so it can unload the project;
				// the comparison with the captured inst skips the check if another project was
				// loaded in the meantime.
				if (res.IsOk || res.res == Result.ERROR_NO_PERMISSION) {
					if (inst == LoadedProject.Instance) {
						LoadedProject.CheckPermission();
					}
				}
			});
	}

	public static void CheckTeamAsync() {
		if (Instance == null || (Instance.IsLocal)) {
			return;
		}
		vim.Marker.api.TeamUpdate();
	}
}
