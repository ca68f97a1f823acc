/*
 * Opens, syncs, saves, duplicates and exports projects as a singleton Unity component. Each long
 * job is a lazy IEnumerable<float> of progress values, handed to ProgressScreen.Run with an error
 * handler and a final callback. The entry points check Buzy and set the operation and project
 * titles shown on the progress screen. Opening and MakeCurrent first pass through
 * SaveProjectChanges, so a changed cloud project can be synced before it is replaced. The
 * generators poll the RevisionControl singleton's Done, Progress and Result, fit sub-steps into
 * ranges of 0 to 1 and store the outcome in OperationResult, which ErrorHandler and the final
 * callbacks read to retry, break synchronization or pick the next screen. LoadedProject.Instance
 * is the shared current project, and lastReference and lastRevision, plus a PlayerPrefs map of
 * opened projects, remember the latest open.
 */
using amazon.lib;
using @async;
using aux;
using application.logic;
using config;
using Newtonsoft.Json;
using DorviLin;
using Sublime;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using ralveto;
using ralveto.db;
using vim;
using vim.db;
using vim4;
using Random = UnityEngine.Random;
using Debug = UnityEngine.Debug;
using ProgressScreen = ui.screens.ProgressScreen;
using SceneScreen = ui.screens.SceneScreen;
using NewProjectScreen = ui5.NewProjectScreen;
using SharedLocationSettings = ui5.SharedLocationSettings;
using PlayerPrefs = UnityEngine.PlayerPrefs;

/// <summary>
/// Reached through Instance. Titles, OperationResult, Buzy and the break delegate are shared by
/// whatever job runs, so one job at a time is expected; OpenProject, MakeCurrent, Dublicate and
/// ExportToIFC refuse to start while Buzy is set.
/// </summary>
public sealed class ProjectOpener : MonoBehaviour {
	
	/// <summary>
	/// PlayerPrefs key for the recently opened projects; the value is the flat text written by
	/// Serialize and read back by Parse in Awake.
	/// </summary>
	private const string LastOpenProjectsKey = "last_open_projects_serialized";	
	/// <summary>
	/// Maps a project's Uri() to the DateTime.Now text, in invariant culture, of its last open
	/// request; opening the same project again overwrites its entry, so there is one entry per Uri.
	/// </summary>
	public static Dictionary<string, string> lastOpenedProjects = new Dictionary<string, string>();
	/// <summary>
	/// Separates keys and values in the saved text; Serialize writes it after every key and after
	/// every value.
	/// </summary>
	private const char saveDelimeter = 'Њ';
	public static ProjectOpener Instance {
        get {
            return Singleton<ProjectOpener>.Instance;
        }
    }	
	/// <summary>
	/// Invoked by LoadingHasFinished after an ordinary open, with the loaded project and whether
	/// the 3D scene was chosen, and by FireAfterLoad with false.
	/// </summary>
	public Action<Project, bool> AfterLoad = null;
    /// <summary>
    /// Restores the recent-projects map from PlayerPrefs and subscribes to this component's own
    /// ProgressChanged, so every report from UpdateProgress rewrites the progress screen's detail
    /// text through Information.
    /// </summary>
    void Awake() {
		lastOpenedProjects = Parse(PlayerPrefs.GetString(LastOpenProjectsKey, ""));
		ProgressChanged += ( state,  transferredBytes,  totalBytes) => {
			DetailInformation = Information(state,transferredBytes,totalBytes);
		};
    }
	/// <summary>
	/// Reference and revision of the latest open request, stored by updateLastReference before
	/// loading starts; TryOpenAgain reopens them and the log lines name them. A revision of -1
	/// means the latest one.
	/// </summary>
	private static ProjectReference lastReference;
	private static int lastRevision;
    /// <summary>
    /// Hooks the loaded-project handlers to the static branch-change event, and to the host-DB lock
    /// event only when StartupSettings.IsBinaryConsolidated is false.
    /// </summary>
    void Start(){
		Project.OnViewerBranchChanged += LoadedProject.onViewerBranchChanged;
		if( !StartupSettings.IsBinaryConsolidated )
			DorviLin.ViewerMaster.OnLockHostDB += LoadedProject.onLockHostDB;
    }

    /// <summary>
    /// Steps shown on the progress screen; Information picks the text per step. UpdateProgress
    /// derives all but UpdateMarkers, which SyncAndCloseMarkers sets directly.
    /// </summary>
    public enum LoadingStepEnum : int {
        Checkout, PrepareCommit, Commit, PrepareUpdate, Update, UpdateItems, Loading, UpdateMarkers
    }
    /// <summary>
    /// Screen chosen after an ordinary open: Mode2d opens the sheets gallery, Mode3d the 3D scene,
    /// and Default lets OpenDefaultScreen decide from the markers state.
    /// </summary>
    public enum StartupMode : int {
        Default, Mode2d, Mode3d
    }
    public event Action<ProjectOpener.LoadingStepEnum, long, long> ProgressChanged;
    /// <summary>
    /// Translates the ScoreCounter's current operation into a step and raises ProgressChanged; the
    /// generators call it on each poll while a RevisionControl request runs. With no ScoreInfo it
    /// reports Loading with zero bytes, and an operation not listed here also falls back to
    /// Loading. Example: a Download operation with 3 of 10 MB done reports Update with those two
    /// byte counts.
    /// </summary>
    public void UpdateProgress() {
        if( ProgressChanged == null)
            return;
        ScoreCounter.ScoreInfo scoreInfo = ScoreCounter.GetScoreInfo();
        if( scoreInfo == null) {
                ProgressChanged( LoadingStepEnum.Loading, 0, 0);
                return;
        }
        LoadingStepEnum step = 
                scoreInfo.operation == SyncOperation.Checkout ?			LoadingStepEnum.Checkout :
                scoreInfo.operation == SyncOperation.Commit ?			LoadingStepEnum.Commit :
                scoreInfo.operation == SyncOperation.UpdateItems ?		LoadingStepEnum.UpdateItems :
                scoreInfo.operation == SyncOperation.Download ?			LoadingStepEnum.Update :
                scoreInfo.operation == SyncOperation.PrepareCommit ?	LoadingStepEnum.PrepareCommit :
                scoreInfo.operation == SyncOperation.PrepareUpdate ?	LoadingStepEnum.PrepareUpdate : LoadingStepEnum.Loading;

        ProgressChanged( step, scoreInfo.transferredBytes, scoreInfo.totalBytes);
    }
    /// <summary>
    /// Opens StartupSettings.DefaultProject after platform path replacement and canonical form; an
    /// empty path does nothing. When the open starts, input is ignored unless a message box is
    /// already showing; when Open refuses, the scene screen is shown instead.
    /// </summary>
    public void LoadDefaultProject() {
        string path = Platform.ReplacePathes(StartupSettings.DefaultProject);
        if( !string.IsNullOrEmpty(path)) {
            path = aux.ProjectHelper.ToACanonicalForm(path);
            ProjectReference pr = new ProjectReference( path);
            if( Open(pr)) {
                if( Singleton<FeaturesController>.Instance.CurrentState != global::application.logic.ScreensEnum.MEASSAGE_BOX) {
                    UIHelper.IgnoreInput = true;
                }
            }else
                Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SCENE_SCREEN;
        }
    }

	/// <summary>
	/// Opens the item at the latest revision, -1.
	/// </summary>
	public bool Open (amazon.lib.RevisionControl.ProjectItem item, bool loadFullCache = false) {
		return Open( item, -1, loadFullCache);
	}
    /// <summary>
    /// A null item returns false; otherwise its title and reference go to the title-setting
    /// overload.
    /// </summary>
    public bool Open (amazon.lib.RevisionControl.ProjectItem item, int revision, bool loadFullCache = false) {
        if( item == null)
            return false;
        return Open( item.Title, item.Reference, revision, loadFullCache);
    }
    public bool Open(string title, ProjectReference reference, bool loadFullCache = false, SkipContextBase skipContext = null) {
        return Open(title, reference, -1, loadFullCache, skipContext);
    }
	/// <summary>
	/// Sets the progress-screen project title before delegating, even if the open is refused later.
	/// A specific revision is shown one-based: revision 4 is displayed as version 5 through
	/// UserText.ProjectTitleAndVersion.
	/// </summary>
	public bool Open(string title, ProjectReference reference, int revision, bool loadFullCache = false, SkipContextBase skipContext = null) {
		if( reference == null)
			return false;
        ProjectTitle = (revision == -1) ? title : string.Format(UserText.ProjectTitleAndVersion, title, revision+1);
		return Open( reference, revision, loadFullCache, skipContext);
	}

    /// <summary>
    /// Reopens lastReference at lastRevision with default flags, so a retry after a full-cache
    /// request opens normally; the guard in Open still refuses it when that reference was the last
    /// request at the latest revision and a project is loaded.
    /// </summary>
    private bool TryOpenAgain(bool openCache){
        ProjectReference project = lastReference;
        Debug.Log("Try open again: " +project);
        return Open(project, lastRevision);
    }


    /// <summary>
    /// Records the reference and revision for retries, stamps the Uri in the recent-projects map
    /// and saves the map. A null reference changes nothing. A failure while saving is logged and
    /// swallowed; lastReference is set before anything can throw and lastRevision outside the try,
    /// so both still take the new values.
    /// </summary>
    public static void updateLastReference(ProjectReference reference, int revision){
        if( reference == null )
            return;
        try{
            lastReference = reference;
            lastOpenedProjects[reference.Uri()] = DateTime.Now.ToString(CultureInfo.InvariantCulture);
            string serialized = Serialize(lastOpenedProjects);
            PlayerPrefs.SetString(LastOpenProjectsKey, serialized);
			PlayerPrefs.Save();
        }catch (Exception e){
            Debug.LogException(e);
        }
        lastRevision = revision;
    }

    /// <summary>
    /// Writes each pair as key, delimiter, value, delimiter. Example: two pairs a to t1 and b to t2
    /// give a, t1, b, t2, each followed by the delimiter; an empty map gives an empty string.
    /// </summary>
    static string Serialize(Dictionary<string, string> dict){
        StringBuilder sb = new StringBuilder();
        foreach (var pair in dict) {
            sb.Append(pair.Key);
            sb.Append(saveDelimeter);
            sb.Append(pair.Value);
            sb.Append(saveDelimeter);
        }
        return sb.ToString();
    }
    /// <summary>
    /// Splits on the delimiter and pairs the pieces in order; the trailing delimiter leaves one
    /// extra empty piece, which Length / 2 drops. Example: four saved fields split into five
    /// pieces, 5 / 2 = 2 pairs. An empty string splits into one empty piece and gives an empty map;
    /// a repeated key keeps the later value.
    /// </summary>
    static Dictionary<string, string> Parse(string str){
        string[] strings = str.Split(saveDelimeter);
        var dict = new Dictionary<string, string>(strings.Length);
        for (int i = 0; i < strings.Length / 2; i++) {
            dict[strings[2 * i]] = strings[2 * i + 1];
        }
        return dict;
    }

    /// <summary>
    /// Gate that every public Open overload reaches; the result tells whether a load was started,
    /// not whether it succeeded.
    /// </summary>
    bool Open(ProjectReference reference, int revision = -1, bool loadFullCache = false, SkipContextBase skipContext = null) {
		if( reference == null)
			return false;
        
        // A cloud project with no local file path can only come from the network, so it is refused
        // while Web.LastConnected is false.
        if (!Web.LastConnected && reference.IsCloudProject() && string.IsNullOrEmpty(reference.FilePath))
        {
            return false; // cannot open cloud projects without local storage while offline
        }
        
        // When a project is loaded and the last request was this same reference at the latest
        // revision, an ordinary reopen starts nothing; a full-cache request or a specific revision
        // passes through.
        if( !loadFullCache && LoadedProject.Instance != null && 
            lastReference != null && lastRevision == -1 && lastReference.Equals(reference) && lastRevision == revision){ 
            return false;
        }
        
        // Recorded before loading so ErrorHandler's retries and the busy warning in OpenProject
        // name this reference, even if OpenProject throws.
        updateLastReference(reference, revision);
        // Any exception while starting the load is logged, shown with the reference Uri, and
        // turned into false.
        try { return OpenProject( reference, revision, loadFullCache, skipContext);} 
        catch( Exception e) { Debug.LogException( e); Trace.Error( string.Format(UserText.CantOpenProject, reference.Uri())); return false;}
	}

    /// <summary>
    /// True while a job owns the shared state; the setter ignores a repeated value.
    /// LoadingHasFinished, ErrorHandler and the final callbacks clear it.
    /// </summary>
    public bool Buzy{
        get{ return _loading;}
        private set{ if( _loading == value)return; _loading = value; }
    }
    private bool _loading = false;
    
    /// <summary>
    /// Chooses the load generator and runs it on the progress screen once any pending save of the
    /// current project is done. Returns false while busy or for a full-cache load of a non-cloud
    /// project; otherwise true, before any loading has run.
    /// </summary>
    bool OpenProject(ProjectReference reference, int revision, bool loadFullCache = false, SkipContextBase skipContext = null) {
        string hostStr = reference.Uri();
        if( Buzy) {
            Debug.LogWarning("Can't load " + hostStr + " while " + lastReference.Uri() + " loading!");
            return false;
        }
        Debug.Log("open reference: " + reference + ", revision: "+revision+", url: "+hostStr);

        // A loaded project from the same bucket means the load updates it, so the title reads
        // Synchronization instead of Opening; a full-cache load always reads DownloadingForField.
        bool mayLoadNew = LoadedProject.Instance != null && LoadedProject.Instance.Params.bucketName == reference.BucketName;
            if( !loadFullCache)
                OperationTitle = mayLoadNew ? UserText.Synchronization : UserText.Opening;
            else
                OperationTitle = UserText.DownloadingForField;
        // Resets the shared result so the handlers do not see the outcome of an earlier job.
        OperationResult = ResultInfo.Ok;
        Buzy = true;

        ScreensEnum prevScreen = Singleton<FeaturesController>.Instance.CurrentState;
        // The generator is lazy: nothing in it runs until ProgressScreen.Run enumerates it inside
        // doSyncAndOpen. The latest revision of a cloud project, with or without full cache, and
        // any specific revision go through SyncAndOpen; a local project at the latest revision
        // without full cache goes through OpenLocal.
        IEnumerable<float> process = null;
        if( revision == -1) {
            if( loadFullCache) {
                if( reference.IsCloudProject() ) {
                    process = SyncAndOpen( reference, revision, loadFullCache, skipContext);
                    
                } else {
                    // A full cache exists only for cloud projects, so the request ends here and
                    // Buzy is released.
                    Debug.LogError("project cache cant be loaded");
                    Buzy = false;
                    return false;
                }
            } else {
                if( reference.IsCloudProject() ) {
                    process = SyncAndOpen( reference, revision, false, skipContext);
                }else {
                    process = OpenLocal( reference);
                }
            }
        }else{
            process = SyncAndOpen( reference, revision, loadFullCache, skipContext);
        }
        
        // A full-cache download returns to the screen the user was on; an ordinary open falls back
        // to the scene screen when LoadingHasFinished has no loaded project to choose a screen
        // for.
        ScreensEnum targetScreen = loadFullCache ? prevScreen : ScreensEnum.SCENE_SCREEN;
        // Runs the load with ErrorHandler for the user's decisions. If the process ends
        // Terminated, DisposeResources releases the singleton's project and the RevisionControl
        // singleton is disposed before LoadingHasFinished picks the screen.
        Action doSyncAndOpen = () =>
        {
            ProgressScreen.Run(process, ErrorHandler, (IEnumerableProcess p) => {
                    if( p != null && p.ExecutionState == ExecutionStateEnum.Terminated)
                    {
                                DisposeResources();
                                Singleton<RevisionControl>.Instance.Dispose();
                    }
                    LoadingHasFinished( loadFullCache, targetScreen);
            });
        };

        // The load starts only from SaveProjectChanges' final callback, so a changed cloud project
        // can be synced first; that callback clears Buzy before calling doSyncAndOpen.
        SaveProjectChanges( doSyncAndOpen);
        return true;
	}
    /// <summary>
    /// Waits until the end of the current frame before running the action, so a retry starts after
    /// the callback that scheduled it has returned.
    /// </summary>
    IEnumerator runProcessWithDelay(Action action) {
            yield return new WaitForEndOfFrame();
            action();
    }
	/// <summary>
	/// Releases Buzy and shows the next screen. After an ordinary open with a loaded project, the
	/// startup setting and a one-shot override choose the screen and AfterLoad fires. Otherwise a
	/// pending shared-path coroutine takes precedence: its field is cleared and no screen is set;
	/// without one, targetScreen is shown.
	/// </summary>
	public void LoadingHasFinished(bool loadFullCache, ScreensEnum targetScreen = ScreensEnum.PROJECTS_GALLERY_SCREEN) {
            Buzy = false;

            Project prj = LoadedProject.Instance;
            if( !loadFullCache && prj != null) {
                        bool enable3dScene = false;
                        
                        StartupMode modeToLoad = DetermineOpenScreen( prj, Singleton<SettingsService>.Instance.CurrentSettings.StartupMode, StartupSettings.AfterLoadingSceneMode);
                        // The override applies to one load only, so it is reset right after it is
                        // read.
                        StartupSettings.AfterLoadingSceneMode = StartupSettings.AfterLoadingSceneModeEnum.None;
						switch(modeToLoad){
                        	case StartupMode.Mode2d:
                            	Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SHEETS_GALLERY_SCREEN;
                        		break;
							case StartupMode.Mode3d:
								enable3dScene = true;
								ui.screens.SceneScreen.Load3d();
								break;
							default:
								OpenDefaultScreen();
								break; 
						}
                        if( AfterLoad != null)
                            AfterLoad( prj, enable3dScene);
            }else {
                // Set by SelectLocalStoragePath; that coroutine itself shows the gallery or
                // retries the open, so no screen is set here.
                if( process_convertPathToSharedLocationPath != null) {
                      process_convertPathToSharedLocationPath = null;  
                      return;
                }
                Singleton<FeaturesController>.Instance.CurrentState = targetScreen;
            }
    }
    public void FireAfterLoad() {
        Project prj = LoadedProject.Instance;
        if( AfterLoad != null)
            AfterLoad( prj, false);
        if (Scene.vimRoot != null)
            Scene.vimRoot.OnSceneWasLoaded();

        amazon.lib.RevisionControl.PostStatisticProjectOpen(prj);
    }
    /// <summary>
    /// An override to 3D, VRManager.VRForced, or either active bridge singleton forces Mode3d,
    /// ahead of a Mode2d override; otherwise only a Mode2d override changes the setting. Mode3d
    /// falls back to Default without a project or its viewer scene. Example: setting Mode2d,
    /// override Mode3d, project without a scene gives Mode3d, then Default, so OpenDefaultScreen
    /// decides.
    /// </summary>
    ProjectOpener.StartupMode DetermineOpenScreen(Project project, StartupMode setting, StartupSettings.AfterLoadingSceneModeEnum overrideMode) {
		StartupMode resultMode = setting;
		if( overrideMode == StartupSettings.AfterLoadingSceneModeEnum.Mode3d || VRManager.VRForced || Singleton<ViewerIglooControllerBridge>.Instance.iglooModeIsActive || Singleton<SublimeViewerBridge>.Instance.IsActive)
			resultMode = StartupMode.Mode3d;
		else if( overrideMode == StartupSettings.AfterLoadingSceneModeEnum.Mode2d)
			resultMode = StartupMode.Mode2d;

		if( resultMode == StartupMode.Mode3d) {
			if( project == null || !project.Prj4_IsExistViewerScene())
				resultMode = StartupMode.Default;
		}
		return resultMode;
    }
    /// <summary>
    /// With markers enabled for the view, a selected issue opens its markup and otherwise the scene
    /// screen is shown; with markers disabled the sheets gallery is shown.
    /// </summary>
    void OpenDefaultScreen() {
		MarkerComponent selectedIssue = Singleton<GUIMarkersList>.Instance.selectedIssue;
		bool markersEnabled = Singleton<Markers2>.Instance.IsMarkersEnabledForView();

		if( selectedIssue != null && markersEnabled)
			Markers2.OpenSelectedIssueMarkup();
		else if( markersEnabled)
			Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SCENE_SCREEN;
		else
			Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SHEETS_GALLERY_SCREEN;
    }
    /// <summary>
    /// Outcome of the current job. The generators and the marker callback write it, the error
    /// handlers, final callbacks and showOperationResult read it, and the entry points reset it to
    /// Ok before starting.
    /// </summary>
    public ResultInfo OperationResult {
        get;
        set;
    }
    /// <summary>
    /// Markers reported with errors by the last marker export; each SyncAndCloseMarkers call first
    /// replaces the list with an empty one, then takes the export callback's list.
    /// </summary>
    public List<Marker> OperationMarkersErr {
        get;
        private set;
    }
	
    
    /// <summary>
    /// Cancel hook for the step now running: SyncAndCloseMarkers and SyncLoaded install and remove
    /// it, and breakSynchronization invokes it when set.
    /// </summary>
    Action doBreakSynchronization = null;
    void breakSynchronization() {
        if( doBreakSynchronization != null)
            doBreakSynchronization();
    }   

    /// <summary>
    /// Reacts to the user's answer on the progress screen's error prompt. On No, a job that had not
    /// failed has its synchronization broken; after a failure the loaded project is dropped and the
    /// gallery shown. On Ok the next step depends on OperationResult, mostly a reopen of the last
    /// reference one frame later.
    /// </summary>
    void ErrorHandler(UserDecisionEnum decision) {
       Debug.Log("decision of loading "+ lastReference.BucketName +" is: "+ decision +", OperationResult: "+OperationResult);
       Buzy = false;
       if( decision == UserDecisionEnum.No){ 
            // A lock result on the iPhone may still have a folder request from
            // IpadSelectLocalStoragePathStart; cancelling it makes its callback return without
            // acting.
            if( OperationResult.res == Result.O_EXLOCK && UnityEngine.Application.platform == RuntimePlatform.IPhonePlayer ) {
                IpadSelectLocalStoragePathCancel();
            } 
            // An ok result here means the user stopped a job that had not failed, so only the
            // running work is broken.
            if( OperationResult.IsOk) {
                Singleton<RevisionControl>.Instance.BreakSynchronization();
                breakSynchronization();
            }else{
                LoadedProject.Instance = null;
                Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROJECTS_GALLERY_SCREEN;
            }
        } else if( decision == UserDecisionEnum.Ok) {
            switch(OperationResult.res) {
                case Result.Ok:
                    break;
                // These results retry the same reference and revision after a frame delay.
                case Result.FileNotFound: case Result.NameIsAlreadyInUse:
                    base.StartCoroutine(
                            runProcessWithDelay(delegate() {
                               TryOpenAgain(true);
                            })
                     );
                    break;
                // On the iPhone the open is retried directly; elsewhere the user first picks a
                // shared storage folder, and the retry comes from convertPathToSharedLocationPath.
                case Result.O_EXLOCK: 
                    if(UnityEngine.Application.platform == RuntimePlatform.IPhonePlayer) {
                        base.StartCoroutine(
                                runProcessWithDelay(delegate() {
                                   TryOpenAgain(false);
                                })
                        );
                    }else{
                        SelectLocalStoragePath();
                    }
                    break;
                // Cancel breaks both the RevisionControl synchronization and the current step's
                // own cancel hook.
                case Result.Cancel:
                    Singleton<RevisionControl>.Instance.BreakSynchronization();
                    breakSynchronization();
                    break;
                case Result.OpenCacheFailed: case Result.FilesAreMissing:   // ошибка при попытке исправить "плохой"кеш
                    base.StartCoroutine(
                            runProcessWithDelay(delegate() {
                               TryOpenAgain(false);
                            })
                     );
                    break;
                default:
                    base.StartCoroutine(
                            runProcessWithDelay(delegate() {
                               TryOpenAgain(false);
                            })
                     );
                    break;
            }
        } 
    }
    /// <summary>
    /// Validates the chosen folder one frame after the dialog and waits for the asynchronous
    /// answer. A non-empty result that does not start with two backslashes is rejected with an
    /// error and the gallery. Any other result, an empty one included, is saved as the shared
    /// location, the chosen path becomes the last reference's storage path, and the open is
    /// retried.
    /// </summary>
    IEnumerator convertPathToSharedLocationPath(string path){
        yield return new WaitForEndOfFrame();
        bool isDone = false;
        SharedLocationSettings.ValidateUNC(path, delegate(string unc){
			if ( !string.IsNullOrEmpty(unc) && !unc.StartsWith(@"\\")){
				string msg = string.Format(UserText.DirectoryIsNotANetworkPath,path);
				Action<bool> callback = delegate( bool approved){
					Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROJECTS_GALLERY_SCREEN;
            	};
				MessageBoxPopup.Instance.ShowError( callback, msg);
			}else{
				PlayerPrefs.SetString("NewProjectSharedLocationPathKey",unc);
            	PlayerPrefs.Save();
				lastReference.LocalStoragePath = path;
				TryOpenAgain(false);
			}
			isDone = true;
		});
        // Keeps the coroutine running until the validation callback has run.
        while( !isDone) {
                yield return new WaitForEndOfFrame();
        }
    }
    /// <summary>
    /// Asks for a folder after a lock result on platforms other than the iPhone; a refusal does
    /// nothing. The coroutine is stored in process_convertPathToSharedLocationPath before it
    /// starts, which makes LoadingHasFinished leave the screen choice to it.
    /// </summary>
    void SelectLocalStoragePath() {
        Action<bool, string> callback = delegate(bool approved, string path){
            if (!approved)  // user change mind for open
                return;
            process_convertPathToSharedLocationPath = convertPathToSharedLocationPath( path);
            StartCoroutine( process_convertPathToSharedLocationPath);
        };
        NativeDialogs.ShowSelectFolderDialog(string.Empty, callback);
    }
	/// <summary>
	/// Progress object of the pending folder request; non-null while the request waits, so
	/// IpadSelectLocalStoragePathCancel can cancel it.
	/// </summary>
	ProgressAsync ipadSelectLocalStoragePathProgress;
    /// <summary>
    /// Starts a folder selection through Ipad2WindowsLink. A request cancelled meanwhile ignores
    /// its answer. Approval stores the returned path both as the shared location and as the last
    /// reference's storage path, then emulates an Ok decision; refusal emulates No.
    /// </summary>
    void IpadSelectLocalStoragePathStart(string projectTitle, string path) {
        ipadSelectLocalStoragePathProgress = new ProgressAsync( delegate (ProgressAsyncInterface _progress) {}, false);

		// Captured in a local so the callback checks the progress of its own request even after
		// the field is cleared or replaced.
		var progressImpl = ipadSelectLocalStoragePathProgress;
		Ipad2WindowsLink.RequestSelectFolderDialog( projectTitle, path, progressImpl, delegate (bool approved, string unc) {
			if (progressImpl.isCancelRequest())
				return;
            ipadSelectLocalStoragePathProgress = null;
            if( approved) {
                PlayerPrefs.SetString("NewProjectSharedLocationPathKey",unc);
				PlayerPrefs.Save();
				lastReference.LocalStoragePath = unc;
                Trace.EmulateUserAction( UserDecisionEnum.Ok);
            }else
                Trace.EmulateUserAction( UserDecisionEnum.No);
		});
    }
    /// <summary>
    /// Cancels and forgets a pending folder request; does nothing when none is pending.
    /// </summary>
    void IpadSelectLocalStoragePathCancel() {
        if( ipadSelectLocalStoragePathProgress != null) {
            ipadSelectLocalStoragePathProgress.CancelRequest();
            ipadSelectLocalStoragePathProgress = null;
        }
    }
    /// <summary>
    /// Opens a local project file. The first yield lets the progress screen appear before the
    /// blocking work. If the loaded project already matches the file, nothing changes. Otherwise
    /// the loaded and RevisionControl projects are cleared, the service connection is awaited when
    /// not consolidated, and the project is opened and made current at its latest revision.
    /// Exceptions are logged and shown.
    /// </summary>
    IEnumerable<float> OpenLocal(ProjectReference reference) {
		string url = reference.FilePath;
        yield return 0;
        Project project = null;
		try {
            if( LoadedProject.Instance != null && LoadedProject.Instance.Match(url, false))
                yield break;
            LoadedProject.Instance = null;
            Singleton<RevisionControl>.Instance.Project = null;            
            // WaitConnect(30) blocks until connected or until its limit passes; a failure is
            // reported and the process ends with nothing loaded.
            if( !StartupSettings.IsBinaryConsolidated && !DorviLin.ServiceClient.Singleton.WaitConnect(30)) {
                string errorMessage = "DorviLin is unavailable";
                Debug.LogError( errorMessage);
                Trace.Error( errorMessage);
                yield break;
            }
            project = amazon.lib.RevisionControl.OpenProject( reference, false);
        }catch( Exception ex) {
            Debug.LogException( ex);
            Trace.Error( NetworkHelper.ToMessage( Result.InternalError, ex.Message));
            yield break;
        }
        // Selecting the revision also runs the lock check and sets LoadedProject.Instance.
        if( project != null) {
            SelectRevison( project, -1);
        }
        yield return 1;
	}

	/// <summary>
	/// Loads a cloud project. It waits out any background update, drops the loaded project, syncs
	/// the local copy over 0 to 0.2 of the bar, then downloads the viewer scene or the whole
	/// content over 0.2 to 1. Example: RevisionControl progress 0.5 reports 0.1 in the first phase
	/// and 0.2 + 0.8 × 0.5 = 0.6 in the second. A full-cache request asks
	/// SynchronizationCheckerProcess first and skips both phases when no sync is needed.
	/// </summary>
	IEnumerable<float> SyncAndOpen(ProjectReference reference, int revision, bool loadFullCache = false, SkipContextBase skipContext = null) {		
        // A background update uses the same RevisionControl singleton, so the load waits for it to
        // end.
        while( Singleton<RevisionControl>.Instance.Is_BackgroudUpdateProject())
            yield return 0;
		LoadedProject.Instance = null;
        
        bool showPublish = false;
		float progressOffset = 0;
		float progressScale = 0.2f;
        IDisposable process = null;
        
		if( amazon.lib.RevisionControl.IsCloudProject(reference)) {    // the project is from cloud -> need sync and open cache
			SynchronizationCheckerProcess proc = null;
            // Only a full-cache download may skip synchronization; the checker's progress values
            // are passed through unscaled.
            if( loadFullCache) {
                proc = new SynchronizationCheckerProcess( reference, revision);
                foreach( float p in proc)
                    yield return p;
            }
            
            if( !loadFullCache || proc.DoesNeedSynchronization) {
                #region Synchronization process
                // isSynchronize selects the download branch below: it stays true when the marker
                // service reports that a sync is needed, or in consolidated mode when nothing is
                // loaded.
                bool isSynchronize = true;
                if( StartupSettings.IsBinaryConsolidated) {  
                    if( LoadedProject.Instance != null) {
                        isSynchronize = false;
                    }
                }else if( amazon.lib.RevisionControl.CheckMarkerServiceForSynchronizationNeed(reference, revision)) {   // sync markers
                    if( LoadedProject.Instance != null) {
                        foreach( float p in SyncAndCloseMarkers( LoadedProject.Instance, progressOffset, progressScale, loadFullCache, skipContext != null ? skipContext.SkipRequest : (Action<MarkerAPI, MarkerAPI.TaskExportFile.Operation, ResultInfo, Action<bool?>>)null, false))
                            yield return p;
                    }
                }else{
                    isSynchronize = false;   // its local project and not need sync
                }
                // A failed marker step stops the load; NoChangesAftherCheckout counts as success
                // here.
                if( !OperationResult.IsOk && OperationResult.res != Result.NoChangesAftherCheckout)
                    yield break;
                // Nothing is loaded (closed above): the cloud project is synced into its local copy, as
                // makeCurrent does, and becomes the loaded one; an unknown project ends with its error.
                if( LoadedProject.Instance == null) {
                    // SyncV4 gets no current project; Done, Progress and Result are polled on the
                    // singleton while the using block holds the request.
                    using( RevisionControl rc = Singleton<RevisionControl>.Instance.SyncV4( null, reference, revision, true)) {
                        while( !Singleton<RevisionControl>.Instance.Done)
                            yield return progressOffset + progressScale * Singleton<RevisionControl>.Instance.Progress;
                        OperationResult = Singleton<RevisionControl>.Instance.Result;
                    }
                    if( Singleton<RevisionControl>.Instance.Project == null) {
                        showOperationResult();
                        yield break;
                    }
                    // Makes the synced project current, then clears the singleton's reference so
                    // DisposeResources does not dispose the project that is now loaded.
                    SelectRevison( Singleton<RevisionControl>.Instance.Project, revision);
                    Singleton<RevisionControl>.Instance.Project = null;
                }
                // Moves to the second phase: offset 0.2, scale 0.8.
                progressOffset += progressScale;
                progressScale = 1f - progressOffset;
                #endregion Synchronization process

                #region Download process
                try {
				Action<Project.Sheet, ResultInfo, Action<bool>> future = null;
                Action<Project, Project.IContent, ItemLocation, ResultInfo, Action<bool?>> skipRequest = null;
				// A download for field takes the whole content; so does every later open once its date is kept.
				bool isAllContent = loadFullCache || amazon.lib.RevisionControl.IsExistCloudProject(reference, false);
                // The skip hooks apply only to an ordinary open; a full-cache download takes
                // everything.
                if( !loadFullCache && skipContext != null) {
                    future = skipContext.SkipUnlinkFromZENROVEX; 
                    skipRequest = skipContext.SkipRequest;
				}
                if( isSynchronize ) {
                    // The publish dialog at the end is offered only in consolidated mode.
                    showPublish = StartupSettings.IsBinaryConsolidated;
					if(isAllContent) {
						process = Singleton<RevisionControl>.Instance.RequestAllContent( LoadedProject.Instance, false, skipRequest);
                        while( !Singleton<RevisionControl>.Instance.Done) {
                            UpdateProgress();
                            yield return progressOffset + progressScale * Singleton<RevisionControl>.Instance.Progress;
                        }
                        OperationResult = Singleton<RevisionControl>.Instance.Result;
                        if( !OperationResult.IsOk) {
                            if( OperationResult.res != Result.NoChangesAftherCheckout) {
                                showOperationResult();
                                yield break;
							}
						}
					}
					else {
						// Any result that counts as ok is normalized to plain Ok before the scene
						// request.
						if( OperationResult.IsOk)
							OperationResult = ResultInfo.Ok;
						process = Singleton<RevisionControl>.Instance.RequestViewerScene( LoadedProject.Instance, future);
						while( !Singleton<RevisionControl>.Instance.Done) {
                            UpdateProgress();
                            yield return progressOffset + progressScale * Singleton<RevisionControl>.Instance.Progress;
						}
						 
                        OperationResult = Singleton<RevisionControl>.Instance.Result;
						if( !OperationResult.IsOk) {
							showOperationResult();
							yield break;
						}
					}
                }else {   // show the blocking -> do an operation only in the main thread
					if( isAllContent) {
                        if( !loadFullCache && skipContext != null)
                            skipContext.SkipSyncMarkerUpdate = true; // over the queue there is processed download -> do not need do that
						process = Singleton<RevisionControl>.Instance.RequestAllContent( LoadedProject.Instance, false, skipRequest);
						while( !Singleton<RevisionControl>.Instance.Done) {
                            UpdateProgress();
                            yield return progressOffset + progressScale * Singleton<RevisionControl>.Instance.Progress;
						}
                        OperationResult = Singleton<RevisionControl>.Instance.Result;
                        if( !OperationResult.IsOk) {
                            if( OperationResult.res != Result.NoChangesAftherCheckout) {
                                showOperationResult();
                                yield break;
                            }
                        }
					}
					else {
						// Requests the viewer scene; if the viewer branch has local changes, the
						// whole content is requested and awaited instead, otherwise the scene
						// request itself is awaited.
						process = Singleton<RevisionControl>.Instance.RequestViewerScene( LoadedProject.Instance, future);

						if( LoadedProject.Instance.IsViewerBranchChanged()) {
							process = Singleton<RevisionControl>.Instance.RequestAllContent( LoadedProject.Instance, false, skipRequest);
							while( !Singleton<RevisionControl>.Instance.Done) {
								UpdateProgress();
								yield return progressOffset + progressScale * Singleton<RevisionControl>.Instance.Progress;
							}					            
							
							// Errors are shown, but only a result that is not IsSucceeded stops
							// the load, so a result that succeeded without being Ok continues.
							OperationResult = Singleton<RevisionControl>.Instance.Result;
                            if( !OperationResult.IsOk) 
                                showOperationResult();
                            // if no changes -> the mhm-file not changes
                            if( !OperationResult.IsSucceeded)
								yield break;
						}else {							
							while( !Singleton<RevisionControl>.Instance.Done) {
								UpdateProgress();
								yield return progressOffset + progressScale * Singleton<RevisionControl>.Instance.Progress;
							}
						}

						// showOperationResult itself skips Ok, no-change, rollback and cancel
						// results, so it can be called unconditionally.
						OperationResult = Singleton<RevisionControl>.Instance.Result;
						showOperationResult();
					}
                }
                } finally {    // a request's Done stays raised until it is disposed: the next open's sync would end at once
                    if( process != null) process.Dispose();
                }
                // The whole content is here: the date of this download for field (the project's info shows it).
                if( loadFullCache)
                    LoadedProject.Instance.LastDateLoadFullCache = DateTime.Now;
                #endregion Download process
            }
		}
        // Reached by every path that did not stop early, cloud or not: branch changes are
        // refreshed between two frames at full progress.
        yield return 1;
        if( LoadedProject.Instance != null)
            LoadedProject.Instance.UpdateViewerBranchChanges();
        yield return 1; // skip frame -> update progress
        // The publish-issues dialog appears only in the Windows editor or a debug build, and only
        // after a synchronized download in consolidated mode.
        if( (Application.platform==RuntimePlatform.WindowsEditor || UnityEngine.Debug.isDebugBuild) && showPublish)
            DorviLin.ViewerMaster.instance.ShowPublishIssuesDialog();
	}
    /// <summary>
    /// Syncs the marker lists and exports the project's markers, reporting progress from
    /// progressOffset to progressOffset + progressScale. With openAndClose true it opens the
    /// markers project first and closes it in the export callback; SyncAndOpen passes false, so no
    /// open is attempted and res stays Ok. The result and error markers end up in OperationResult
    /// and OperationMarkersErr.
    /// </summary>
    IEnumerable<float> SyncAndCloseMarkers(Project project, float progressOffset, float progressScale, bool loadFullCache = false, 
                                           Action<MarkerAPI, MarkerAPI.TaskExportFile.Operation, ResultInfo, Action<bool?>> skipRequest = null, bool openAndClose = true) {
        ProjectReference reference = project.GetProjectReference();
        OperationMarkersErr = new List<Marker>();
        ResultInfo res = ResultInfo.Ok;
        if( openAndClose)
            res = Singleton<RevisionControl>.Instance.MarkesrApi_OpenProject( reference, project, false, false);
        if (res.res != Result.Ok) {
            Debug.LogWarning("Can't open markers for: " + reference + ", result: " + res);
			OperationResult = res;
        } else {
            bool breakIssuesExport = false;
            bool workerEnded = false;
            ProgressAsync progress = null;
            // Before the export starts, a break only sets a flag checked while the lists sync;
            // once the export's progress object exists, a break cancels the export instead.
            doBreakSynchronization = delegate(){
                if( progress != null) { progress.CancelRequest(); return;}
                breakIssuesExport = true;
            };
            Marker.api.SyncList();
			Marker.api.Presets.SyncList();
			Marker.api.FilterPresets.SyncList();
            // Waits for all three lists; a break during this wait ends the step with a Cancel
            // result.
            while (Marker.api.IsSyncingList() || Marker.api.Presets.IsSyncingList() || Marker.api.FilterPresets.IsSyncingList()) {
                if( breakIssuesExport) {
                    OperationResult = new ResultInfo( Result.Cancel, null);
                    yield break;
                }else {							
                    yield return progressOffset;
                }
            }
            progress = new ProgressAsync(delegate (ProgressAsyncInterface pr) {
            }, true);
            // Runs when the export ends: flushes the marker cache, closes the project when this
            // call opened it, and publishes the result and error markers, which ends the wait
            // below.
            Action<MarkerAPI, ResultInfo, List<Marker>> callback = delegate (MarkerAPI api, ResultInfo info, List<Marker> markers_err) {               
                Debug.Log("SyncMarkers. finish result: " + info);
                RevisionControl.MarkesrApi_FlushCache();
                if( openAndClose)
                    Marker.api.CloseProject();
                OperationResult = info;
                OperationMarkersErr = markers_err;
                workerEnded = true;
            };
            Marker.api.RequestExportFile( callback, null, false, false, loadFullCache, null, skipRequest, progress);
            // Polls until the callback runs, refreshing the marker-download text on each pass so
            // its dots animate.
            while (!workerEnded) {
                DetailInformation = Information( LoadingStepEnum.UpdateMarkers,0,0);
                yield return progressOffset + progressScale * progress.Get();
            }
            doBreakSynchronization = null;
        }
    }

    /// <summary>
    /// Loads the project's viewer scene, yielding progress for the caller to show. SceneState is
    /// Loading during the run and becomes Loaded on success; each failure resets it to NotLoaded
    /// through doBreak. doCancel is polled only during the scene download.
    /// </summary>
    public static IEnumerable<float> LoadScene(Project project, Func<bool> doCancel) {
        SceneLoader.Instance.SceneState = SceneLoader.StateEnum.Loading;
        Action doBreak = delegate() {
            SceneLoader.Instance.SceneState = SceneLoader.StateEnum.NotLoaded; 
        };
        if( !project.Prj4_IsExistViewerScene()) {
            Trace.Error(UserText.noSceneInProject2);
            doBreak();
            yield break;
        }
        // Frees unused assets and collects garbage twice, with a frame between each step, before a
        // new scene is built.
        AsyncOperation op = Resources.UnloadUnusedAssets();
        while (!op.isDone) {
            yield return 0f; // skip frame -> update progress
        }
        System.GC.Collect();
        yield return 0f; // skip frame -> update progress
        System.GC.Collect();
        yield return 0f; // skip frame -> update progress
        
        // The scene path needs a project version of at least v2.02 by string comparison; v4.00
        // passes, while v1.10 does not and ends through doBreak.
        if( string.Compare(project.Params.version, "v2.02") >= 0) {
            float totalProgressScale = 1f;
            float totalProgressOffset = 0f;
            // A cloud project downloads its scene files over the first half of the bar and loading
            // then fills 0.5 to 1; a local project loads over 0 to 1.
            if( !project.IsLocal) {
                totalProgressOffset = 0.5f;
                totalProgressScale = 0.5f;
                
                ProgressAsync progressScene = new ProgressAsync(delegate (ProgressAsyncInterface _progress) {
                    
                    }, false);
                bool cancelsuspended = false;
                ResultInfo res = ResultInfo.Ok;
                amazon.lib.RevisionControl.Prj4_RequestViewerScene(project, delegate(ResultInfo _res){
                    res = _res;
                    progressScene.TaskEnded = true;
                }, progressScene, -1, 1);
                // On each frame it requests cancel once, when doCancel first returns true, and
                // publishes the byte counts as a Download score so UpdateProgress shows the Update
                // text. It then reports 0.5 × download progress.
                while( !progressScene.TaskEnded) {
                    if( !cancelsuspended && doCancel != null && doCancel()) {
                        cancelsuspended = true;
                        progressScene.CancelRequest();
                    }
                    long total, transfered;
                    progressScene.GetOperation( out transfered, out total);
                    amazon.lib.ScoreCounter.SetScoreInfo( SyncOperation.Download, transfered, total);
                    Singleton<ProjectOpener>.Instance.UpdateProgress();
                    yield return totalProgressScale * progressScene.Get();
                }
                if( !res.IsOk) {
                    Singleton<ProjectOpener>.Instance.OperationResult = res;
                    Singleton<ProjectOpener>.Instance.showOperationResult();
                    Debug.LogErrorFormat("Download scene files. Error: {0}", res.ToString());
                    doBreak();
                    yield break;
                }
            }
            UnityEngine.Debug.Log("Try to load scene fmt2");
            
            // Failures close the builder and leave the result on the ProjectOpener singleton for
            // showOperationResult.
            SceneBuilder2 instance = new SceneBuilder2();

            try {
                Marker.api.UpdateProjectLocation(false);
                ProgressScreen.Information = UserText.GetLocalizedString("Loading...");
                ResultInfo res = instance.Open( project);
                if( !res.IsOk ) {
                    instance.Close();
                    Singleton<ProjectOpener>.Instance.OperationResult = res;
                    Singleton<ProjectOpener>.Instance.showOperationResult();
                    doBreak();
                    yield break;
                }
            }catch( Exception e) {
                instance.Close();
                Debug.LogException(e);
                Singleton<ProjectOpener>.Instance.OperationResult = new ResultInfo(Result.InternalError, e.Message, e);
                Singleton<ProjectOpener>.Instance.showOperationResult();
                doBreak();
                yield break;
            }
            
            bool converted = false;
            // A 1.x scene older than 1.2 is converted by the editor only when change operations
            // are enabled, the editor is available, the project allows that Marker operation and
            // it has CADs.
            if( (instance.sceneDef.major_version == 1) && instance.sceneDef.minor_version < 2 && !LoadedProject.AllChangeOperationsDisabled() && amazon.lib.RevisionControl.IsEditorAvalable() && project.IsEnable(Marker.OP.UploadSublimeBoard) 
                && project.Prj4_IsExistCads()) {
                ResultInfo res = new ResultInfo(Result.FileNotFound);
                // The editor callback stores its result and ends the wait loop below; the builder
                // is closed before the editor runs and reopened only after an ok result.
                Action<ResultInfo> unlinkOldScene = delegate(ResultInfo obj) {
                    res = obj;
                    converted = true;
                };
                ProgressScreen.Information = UserText.GetLocalizedString("Converting 3D scene to the latest format. This could take some time.");
                instance.Close();
                DorviLin.ViewerMaster.instance.LaunchEditorForApplyChanges(unlinkOldScene, null);
                while( !converted) {
                    yield return totalProgressOffset;
                }
                if( res.IsOk) {
                    try {
                        instance = new SceneBuilder2();
                        res = instance.Open( project);
                    }catch( Exception ex) {
                        Debug.LogException(ex);
                        res = new ResultInfo(Result.InternalError, ex.Message, ex);
                    }
                }
                
                if( !res.IsOk ) {
                    if( SceneBuilder.Instance != null)
                        SceneBuilder.Instance.Close();
                    Singleton<ProjectOpener>.Instance.OperationResult = res;
                    Singleton<ProjectOpener>.Instance.showOperationResult();
                    doBreak();
                    yield break;
                }
                ProgressScreen.Information = UserText.GetLocalizedString("Loading...");
            }            
            

            // Preload progress is mapped into the remaining range: with the cloud offset 0.5 and
            // scale 0.5, a preload at 0.4 shows 0.7.
            IEnumerable<float> loader = instance.PreLoadLocal( project);            
            foreach( var p in loader) {
                yield return totalProgressOffset + p * totalProgressScale;
            }
            // Only cloud projects get this hint, since it suggests a sync.
            if( converted && !project.IsLocal) {
                Trace.Information(UserText.GetLocalizedString("3D scene was converted to the latest format. Sync the project if you want to avoid convertion procedure upon each opening of the model."));
            }
            SceneLoader.Instance.SceneState = SceneLoader.StateEnum.Loaded;
            yield break;
            
        } else {        //the project is blank
            doBreak();
        }
    }

    /// <summary>
    /// Shows the shared OperationResult to the user. A lock result always shows a message with the
    /// project title and the storage path. Other results show an error unless they are Ok, no
    /// change, rollback or cancel; the RevisionControl stack trace, when set, goes to the log only.
    /// </summary>
    public void showOperationResult() {
        Debug.Log("ProjectOpener.OperationResult: " + OperationResult.ToString());
        if( OperationResult.res == Result.O_EXLOCK) {
            // Braces in the info text are doubled, the escape for composite format strings, so
            // they stay literal if the message is formatted.
            string info = OperationResult.info.Replace("{", "{{").Replace("}", "}}");
            // The lock message reads the loaded project's storage path. Without a loaded project
            // the path is left empty.
            string storagePath = LoadedProject.Instance != null ? LoadedProject.Instance.GetProjectReference().LocalStoragePath : string.Empty;
            Trace.Error( NetworkHelper.ToMessage( OperationResult.res, ProjectTitle, storagePath, info));
            return;
        }
        if( OperationResult.res != Result.Ok && OperationResult.res != Result.NoChangesAftherCheckout && 
            OperationResult.res != Result.Rollback && OperationResult.res != Result.Cancel) {
            string info = OperationResult.info.Replace("{", "{{").Replace("}", "}}");
            string message = NetworkHelper.ToMessage( OperationResult.res, info);
            if( !string.IsNullOrEmpty( amazon.lib.RevisionControl.StackTrace))
                Debug.LogErrorFormat("Error: {0}, stack trace:\n{1}", message, amazon.lib.RevisionControl.StackTrace);
            Trace.Error( message);
        }
    }

    /// <summary>
    /// Offers to sync the loaded project before it is replaced, then calls onFinish. The offer is
    /// made only for a cloud project when online, with viewer-branch changes and no host-DB lock;
    /// otherwise, or when the user declines, onFinish runs at once. The final callback clears Buzy
    /// and restores both titles saved here, since the sync sets its own.
    /// </summary>
    public void SaveProjectChanges(Action onFinish) {
        DetailInformation = string.Empty;
        string savedOperation = OperationTitle;
        string savedProjectTitle = ProjectTitle;
        Debug.Log("ProjectOpener.save operation: " + ProjectTitle + " " + OperationTitle);
        Action<IEnumerableProcess> final = delegate(IEnumerableProcess proc) {
            Buzy = false;
            Debug.Log("ProjectOpener.restore operation: " + savedProjectTitle + " " + savedOperation);
            ProjectTitle = savedProjectTitle;
            OperationTitle = savedOperation;
            if( onFinish != null)
                onFinish();
        };
        if( LoadedProject.Instance == null) {
            final( null);
            return;
        }
        Debug.Log("ProjectOpener.SaveProjectChanges?");
        bool hasChanges = !LoadedProject.Instance.IsLocal && Web.IsConnected == true && LoadedProject.Instance.IsViewerBranchChanged();
        if( DorviLin.ViewerMaster.instance.IsLockHostDB)
            hasChanges = false;
        if( hasChanges) {
            Action<bool> callback = delegate(bool saveChanges) {
                Debug.Log("ProjectOpener.saveChanges: " + saveChanges.ToString());
                if( saveChanges) {
                    Action<UserDecisionEnum> errorHandler = delegate(UserDecisionEnum result) {
                        Debug.Log("SaveProjectChanges, OnErrorHandler result: " + result + " OperationResult: " + OperationResult.ToString());
                        if( OperationResult.IsOk) {
                            Singleton<RevisionControl>.Instance.BreakSynchronization();
                            breakSynchronization();
                        }
                    };
                    Buzy = true;
                    // The document cache is prepared before SyncLoaded runs; the titles set after
                    // ProgressScreen.Run are undone by the final callback.
                    LoadedProject.Instance.Prj4_DocumentCacheBeforeCloseProject();
                    ProgressScreen.Run( SyncLoaded(), errorHandler, final);
                    OperationTitle = UserText.OperationCloudSaveProjetChanges;
                    ProjectTitle = LoadedProject.Instance.Title;
                    return;
                }
                final( null);
            };
            Trace.Confirmation( string.Format(UserText.QuestionSaveProjetChanges, LoadedProject.Instance.Title), UserText.Sync, UserText.DontSync, callback);
            return;
        }
        Debug.Log("ProjectOpener.noChnages");
        final( null);
    }

    /// <summary>
    /// Pushes the loaded cloud project's changes. A rights check comes first; if the rights
    /// changed, the user confirms and a rollback of those changes runs. Then SyncV4 runs on the
    /// loaded project. On the iPhone with local storage and an active project update, the sync
    /// fills half the bar and a full content download the other half: sync progress 0.4 shows 0.2,
    /// download progress 0.4 shows 0.5 + 0.5 × 0.4 = 0.7.
    /// </summary>
    IEnumerable<float> SyncLoaded() {
        while( Singleton<RevisionControl>.Instance.Is_BackgroudUpdateProject())
            yield return 0;
        bool rightsChanged;
        using( Singleton<RevisionControl>.Instance.RightChangesCheck( LoadedProject.Instance)) {
            while( !Singleton<RevisionControl>.Instance.Done) {
                UpdateProgress();
                yield return Singleton<RevisionControl>.Instance.Progress;
            }
            // A failing rights check is read as changed rights, not as an error.
            rightsChanged = !Singleton<RevisionControl>.Instance.Result.IsOk;
        }
        if( rightsChanged) {
            OperationResult = ResultInfo.Ok;
            bool answered = false;
            Action<bool> callback = delegate(bool syncAnyway) {
                if( !syncAnyway)
                    OperationResult = new ResultInfo( Result.Cancel, null);
                answered = true;
            };
            // The cancel hook exists only while the prompt waits; it just sets the result, which
            // the wait loop below checks.
            doBreakSynchronization = delegate() {
                OperationResult = new ResultInfo( Result.Cancel, null);
            };
            Trace.Confirmation( UserText.SyncRightChanges, UserText.SyncAnyway, UserText.Cancel, callback);
            // The process waits until the user answers the prompt or a break occurs. Cancel from
            // the prompt or from a break stops the sync and shows the cancel result.
            yield return 0;
            while( !answered && OperationResult.res != Result.Cancel)
                yield return 0;
            doBreakSynchronization = null;
            if( OperationResult.res == Result.Cancel) {
                showOperationResult();
                yield break;
            }
            // Rolls back the rights changes before syncing; a failure ends the process with the
            // error shown.
            using( Singleton<RevisionControl>.Instance.RightChangesRollback( LoadedProject.Instance)) {
                while( !Singleton<RevisionControl>.Instance.Done) {
                    UpdateProgress();
                    yield return Singleton<RevisionControl>.Instance.Progress;
                }
                OperationResult = Singleton<RevisionControl>.Instance.Result;
                if( !OperationResult.IsOk) {
                    showOperationResult();
                    yield break;
                }
            }
        }
        float progressOffset = 0;
        float progressScale = 1f;
        bool downloadContent = false;
        if( Application.platform == RuntimePlatform.IPhonePlayer && LoadedProject.Instance.GetProjectReference().IsLocalStorage && LoadedProject.IsProjectUpdateActive) {
            progressScale = 0.5f;
            downloadContent = true;
        }
        using( RevisionControl rc = Singleton<RevisionControl>.Instance.SyncV4( LoadedProject.Instance, LoadedProject.Instance.GetProjectReference(), -1, true)) {
            while( !Singleton<RevisionControl>.Instance.Done) {
                UpdateProgress();
                yield return progressOffset + progressScale * Singleton<RevisionControl>.Instance.Progress;
            }
            OperationResult = Singleton<RevisionControl>.Instance.Result;
            showOperationResult();
        }
        // The singleton's project reference is cleared after the sync, and branch changes are
        // refreshed even when the sync failed.
        Singleton<RevisionControl>.Instance.Project = null;
        if( LoadedProject.Instance != null)
            LoadedProject.Instance.UpdateViewerBranchChanges();
        if( !OperationResult.IsSucceeded)
            yield break;
        if( downloadContent) {
            progressOffset += progressScale;
            progressScale = 1f - progressOffset;
            using( Singleton<RevisionControl>.Instance.RequestAllContent( LoadedProject.Instance, true, null)) {
                while( !Singleton<RevisionControl>.Instance.Done) {
                    UpdateProgress();
                    yield return progressOffset + progressScale * Singleton<RevisionControl>.Instance.Progress;
                }
                OperationResult = Singleton<RevisionControl>.Instance.Result;
                if( !OperationResult.IsOk) {
                    Debug.Log(string.Format("Download project files. Error: {0}", OperationResult.ToString()));
                    if( OperationResult.res != Result.Cancel)
                        Trace.Error( UserText.cantDownloadProjectContent);
                    yield break;
                }
            }
        }
        yield return 1;
    }

    /// <summary>
    /// Manual sync: does nothing when change operations are disabled, warns when the host DB is
    /// locked, shows an error without a loaded project, sends a local project to the upload screen
    /// and syncs a cloud project in place.
    /// </summary>
    public void SyncLoadedProject() {
        if( LoadedProject.AllChangeOperationsDisabled())
            return;
        if( DorviLin.ViewerMaster.instance.IsLockHostDB) {
            Trace.Warning( UserText.ErrorProjectIsLocked);
            return;
        }
        if( LoadedProject.Instance == null) {
            Trace.Error( UserText.OpenProjectFromCloudFirst);
            return;
        }
        if( LoadedProject.Instance.IsLocal) {
            UploadToTheCloud();
            return;
        }
        SyncOnTheCloud();
    }
    void UploadToTheCloud() {
        Singleton<NewProjectScreen>.Instance.ProjectToUpload = LoadedProject.Instance;
        Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.NEW_PROJECT_SCREEN;
    }
    /// <summary>
    /// Runs SyncLoaded on the progress screen; when it ends, Buzy is cleared and the previous
    /// screen restored whatever the result.
    /// </summary>
    void SyncOnTheCloud() {
        Statistics.AddStat( StatActionType.SyncProject, null);
        string title = LoadedProject.Instance.Title;
        ProjectReference reference = LoadedProject.Instance.GetProjectReference();
        Debug.Log("SyncLoadedProject, title: " + title + ", reference: " + reference);
        Buzy = true;
        Action<IEnumerableProcess> onFinal = delegate(IEnumerableProcess proc) {
            Debug.Log("SyncLoadedProject, OnFinal");
            Buzy = false;
            Singleton<FeaturesController>.Instance.RevertState();
        };
        Action<UserDecisionEnum> errorHandler = delegate(UserDecisionEnum result) {
            Debug.Log("SyncLoadedProject, OnErrorHandler result: " + result + " OperationResult: " + OperationResult.ToString());
            if( OperationResult.IsOk) {
                Singleton<RevisionControl>.Instance.BreakSynchronization();
                breakSynchronization();
            }
        };
        ProgressScreen.Run( SyncLoaded(), errorHandler, onFinal);
        OperationTitle = UserText.OperationCloudSaveProjetChanges;
        ProjectTitle = LoadedProject.Instance.Title;
    }
    /// <summary>
    /// Syncs the loaded project before quitting and calls quit when the sync ends, whatever its
    /// result; with no loaded project quit runs at once. No lock or local-project check is made
    /// here.
    /// </summary>
    public void SyncProjectOnQuit(Action quit) {
        Action callQuit = delegate() {
            if( quit != null)
                quit();
        };
        if( LoadedProject.Instance == null) {
            callQuit();
            return;
        }
        string title = LoadedProject.Instance.Title;
        ProjectReference reference = LoadedProject.Instance.GetProjectReference();
        Debug.Log("SyncProjectOnQuit, title: " + title + ", reference: " + reference);
        Buzy = true;
        Action<IEnumerableProcess> onFinal = delegate(IEnumerableProcess proc) {
            Debug.Log("SyncProjectOnQuit, OnFinal");
            Buzy = false;
            callQuit();
        };
        Action<UserDecisionEnum> errorHandler = delegate(UserDecisionEnum result) {
            Debug.Log("SyncProjectOnQuit, OnErrorHandler result: " + result + " OperationResult: " + OperationResult.ToString());
            if( OperationResult.IsOk) {
                Singleton<RevisionControl>.Instance.BreakSynchronization();
                breakSynchronization();
            }
        };
        ProgressScreen.Run( SyncLoaded(), errorHandler, onFinal);
        OperationTitle = UserText.OperationCloudSaveProjetChanges;
        ProjectTitle = LoadedProject.Instance.Title;
    }

    /// <summary>
    /// Releases a project the RevisionControl singleton still holds: it is disposed only when no
    /// project is loaded, and the reference is cleared in both cases.
    /// </summary>
    void DisposeResources() {
        if( Singleton<RevisionControl>.Instance.Project != null) {
            if( LoadedProject.Instance == null)
                Singleton<RevisionControl>.Instance.Project.Dispose();
            Singleton<RevisionControl>.Instance.Project = null;
        }
    }
    /// <summary>
    /// Selects the revision and makes the project current. For the latest revision, when not
    /// consolidated, not suspended or archived, with a current user, and when the lock cannot be
    /// taken, the project is marked read-only. This check must follow selectRevison, which resets
    /// the read-only flag first.
    /// </summary>
    static void SelectRevison ( Project project, int revision) {
        selectRevison( project, revision);
        if( !StartupSettings.IsBinaryConsolidated && !LoadedProject.LoadedProjectIsSuspendedOrArchived() && revision == -1 && UserInfo.CurrentUser != null && !DorviLin.ViewerMaster.instance.LoadedProjectLock(project, LoadedProject.AllChangeOperationsDisabled())) {
            LoadedProject.LoadedProjectIsReadOnly = true;
        }
        LoadedProject.Instance = project;
    }
    /// <summary>
    /// A specific revision is selected by number and marks the project read-only. The latest
    /// revision is the last one of the main branch, or a newly created viewer revision when the
    /// query returns 0; branch changes are refreshed either way.
    /// </summary>
    static void selectRevison ( Project project, int revision) {
        if( revision != -1){
            project.SelectRevisonByNumber( revision);
        }else {
            int lastRevisonId = project.Prj4_QueryLastRevision( ProjectBranchType.ProjectBranchTypeMain);
            if( lastRevisonId != 0){
                project.Prj4_SelectRevisonById( lastRevisonId);
            }else {
                project.Prj4_CreateViewerRevision(); // new co-work branch
            }
        }
        project.UpdateViewerBranchChanges();
        LoadedProject.LoadedProjectIsReadOnly = revision != -1;
    }
    /// <summary>
    /// Makes an older revision the current one. It syncs a fresh copy at the latest revision over 0
    /// to 0.2 of the bar, selects the viewer revision and restores the requested revision into it.
    /// That change is synced back over 0.2 to 1 and the result loaded at the latest revision. A
    /// no-change sync result counts as success; other failures show the error.
    /// </summary>
    IEnumerable<float> makeCurrent( ProjectReference reference, int revision, string version) {
        while( Singleton<RevisionControl>.Instance.Is_BackgroudUpdateProject())
            yield return 0;
        LoadedProject.Instance = null;
        float progressOffset = 0;
        float progressScale = 0.2f;
        using( RevisionControl rc = Singleton<RevisionControl>.Instance.SyncV4( null, reference, -1, true)) {
            while( !Singleton<RevisionControl>.Instance.Done) {
                UpdateProgress();
                yield return progressOffset + progressScale * Singleton<RevisionControl>.Instance.Progress;
            }
            OperationResult = Singleton<RevisionControl>.Instance.Result;
            if( !OperationResult.IsOk) {
                if( OperationResult.res != Result.NoChangesAftherCheckout) {
                    showOperationResult();                
                    yield break;
                }
            }
        }
        // Ownership of the synced copy moves from the singleton to this process; from here each
        // failure path disposes it.
        Project project = Singleton<RevisionControl>.Instance.Project;
        Singleton<RevisionControl>.Instance.Project = null;
        project.Prj4_selectViewerRevision();
        ResultInfo result = project.RestoreRevision( revision);        
        OperationResult = result;
        if( !OperationResult.IsOk) {
            project.Dispose();
            showOperationResult();
        }else {
            using( RevisionControl rc = Singleton<RevisionControl>.Instance.SyncV4( project, project.GetProjectReference(), -1, false)) {
                progressOffset += progressScale;
                progressScale = 1f - progressOffset;
                while( !Singleton<RevisionControl>.Instance.Done) {
                    UpdateProgress();
                    yield return progressOffset + progressScale * Singleton<RevisionControl>.Instance.Progress;
                }
                OperationResult = Singleton<RevisionControl>.Instance.Result;
                if( !OperationResult.IsOk) {
                    if( OperationResult.res != Result.NoChangesAftherCheckout) {
                        project.Dispose();
                        showOperationResult();
                        yield break;
                    }
                }
            }
            selectRevison( project, -1);
            // Without the lock the project opens read-only; the consolidated, suspended and user
            // checks of SelectRevison are not made here.
            if( !LoadedProject.AllChangeOperationsDisabled() && !DorviLin.ViewerMaster.instance.LoadedProjectLock(project, false)) {
                LoadedProject.LoadedProjectIsReadOnly = true;
            }
            LoadedProject.Instance = project;
        }
    }  
    /// <summary>
    /// Starts makeCurrent after the usual save prompt. Refused without a reference, while busy, for
    /// a version below v4.00 by string comparison (v3.50, for example), or when the project's host
    /// DB is locked. onFinal shows the gallery when nothing got loaded and otherwise finishes like
    /// an open.
    /// </summary>
    public bool MakeCurrent( ProjectReference reference, string title, int revision, string version) {
        if( reference == null || Buzy || string.Compare(version, "v4.00") < 0)
            return false;
        
        if(DorviLin.ViewerMaster.instance.IsLockHostDBProject(reference)) {
            return false;
        }

        OperationTitle = UserText.MakeCurrent;
        OperationResult = ResultInfo.Ok;
        Buzy = true;

        IEnumerable<float> process = makeCurrent( reference, revision, version);
        
        Action<IEnumerableProcess> onFinal = delegate(IEnumerableProcess proc) {
            Debug.Log("MakeCurrent, OnFinal: " + OperationResult.ToString());                        
            if( LoadedProject.Instance == null) {
                Buzy = false;
                Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROJECTS_GALLERY_SCREEN;
                return;
            }
            LoadingHasFinished( false, ScreensEnum.PROJECTS_GALLERY_SCREEN);
        };
        Action<UserDecisionEnum> errorHandler = delegate(UserDecisionEnum result) {
            Debug.LogFormat("MakeCurrent, OnErrorHandler result: {0},  OperationResult: {1}", result.ToString(), OperationResult.ToString());
            if( OperationResult.IsOk) {
                Singleton<RevisionControl>.Instance.BreakSynchronization();
                breakSynchronization();
            }
        };

        // The titles are set only when the job starts, because SaveProjectChanges' final callback
        // restores its saved titles just before calling this action.
        Action action = delegate() {
            Debug.LogFormat("MakeCurrent, start {0}/{1} {2} -> {3}", title, reference.BucketName, version, revision);                        
            ProjectTitle = title;
            OperationTitle = string.Format(UserText.GetLocalizedString("Make current revision #{0} for"), revision);
            ProgressScreen.Run( process, errorHandler, onFinal);
        };

        SaveProjectChanges( action);
        return true;
    }
    /// <summary>
    /// Saves the loaded project under a new name, or exports it when zipPath is set. A cloud
    /// project first downloads all content and, with exportIssues, syncs its markers; then
    /// RevisionControl duplicates the current revision. Without zipPath the duplicate is opened,
    /// retitled and made current; with it the duplicate is exported and its caches deleted.
    /// </summary>
    IEnumerable<float> dublicate(string newName, string zipPath = null, bool forOSX = false, bool exportIssues = true, SkipContextBase skipContext = null) {
        yield return 0;
        float progressOffset = 0;
        float progressScale = 1f;
        float progressZip = 0;
        // An export reserves the last 0.2 of the bar; a local project with zipPath duplicates over
        // 0 to 0.8 and exports over 0.8 to 1.
        if( !string.IsNullOrEmpty(zipPath)) {
            progressZip = 0.2f;
            progressScale -= progressZip;
        }
        ProjectReference reference = LoadedProject.Instance.GetProjectReference();
        int revision = LoadedProject.Instance.currentProjectRev.number;    
        // Example for a cloud project with zipPath and exportIssues: scale (0.8 − 0.2) / 2 = 0.3,
        // so download 0 to 0.3, markers 0.3 to 0.6, duplicate 0.6 to 0.8 and export 0.8 to 1.
        if( !LoadedProject.Instance.IsLocal) {
            progressScale = 0.8f - progressZip;
            // Background updates are cancelled before the full content download is requested.
            Singleton<RevisionControl>.Instance.Cancel_BackgroudUpdateProject();
            if( exportIssues)
                progressScale /= 2f;            
            using( Singleton<RevisionControl>.Instance.RequestAllContent( LoadedProject.Instance, !string.IsNullOrEmpty(zipPath) , skipContext != null ? skipContext.SkipRequest : (Action<Project, Project.IContent, ItemLocation, ResultInfo, Action<bool?>>)null)) {
                while( !Singleton<RevisionControl>.Instance.Done) {
                    UpdateProgress();
                    yield return progressScale * Singleton<RevisionControl>.Instance.Progress;
                }
                OperationResult = Singleton<RevisionControl>.Instance.Result;
                if( !OperationResult.IsOk) {
                    Debug.Log(string.Format("Download project files. Error: {0}", OperationResult.ToString()));
                    if( OperationResult.res != Result.Cancel)
                        Trace.Error( UserText.cantDownloadProjectContent);
                    yield break;
                }
            }
            progressOffset += progressScale;
            if( exportIssues) {
                IEnumerable<float> process = SyncAndCloseMarkers( LoadedProject.Instance, progressOffset, progressScale, 
                                        false, skipContext != null ? skipContext.SkipRequest : (Action<MarkerAPI, MarkerAPI.TaskExportFile.Operation, ResultInfo, Action<bool?>>)null);
			    foreach( float _progress in process)
                    yield return _progress;
                // A failed marker sync drops the loaded project as well as ending the job.
                if( !OperationResult.IsOk) {
                    Debug.Log(string.Format("SyncAndCloseMarkers Error: {0}", OperationResult.ToString()));
                    showOperationResult();
                    LoadedProject.Instance = null;
                    yield break;
                }
            }
            
            progressOffset += progressScale;
            progressScale = 1f - progressZip - progressOffset;
        }
        using( Singleton<RevisionControl>.Instance.RequestDublicate( reference, revision, !string.IsNullOrEmpty(zipPath), skipContext != null ? skipContext.SkipUnlinkFromZENROVEX : (Action<Project.Sheet, ResultInfo, Action<bool>>)null))
        {
            while( !Singleton<RevisionControl>.Instance.Done) {
                UpdateProgress();
                yield return progressOffset + progressScale * Singleton<RevisionControl>.Instance.Progress;
            }
        }
        
        OperationResult = Singleton<RevisionControl>.Instance.Result;
		if( !OperationResult.IsOk) {
            Debug.Log(string.Format("Dublicate DB. Error: {0}", OperationResult.ToString()));
            showOperationResult();
		}else {
            // disableGC is set before the original project is dropped; the duplicate or, after an
            // export, a reopen in onFinal takes its place.
            LoadedProject.disableGC = true;
            LoadedProject.Instance = null;
            if( string.IsNullOrEmpty( zipPath) ) {
                Project dublicate = null;
                try {
                    // The duplicate is reached through the singleton's ProjectReference after the
                    // duplicate request; an open failure is reported as FileNotFound.
                    dublicate = amazon.lib.RevisionControl.OpenProject(Singleton<RevisionControl>.Instance.ProjectReference, false);
                }catch( Exception ex) {
                    Debug.Log(string.Format("Dublicate. Error open result project: {0}", ex.ToString()));
                    OperationResult = new ResultInfo(Result.FileNotFound);
                    showOperationResult();
                    yield break;
                }
                selectRevison(dublicate,-1);
                dublicate.Prj4_UpdateTitle(newName, true);
                if( !LoadedProject.AllChangeOperationsDisabled() && !DorviLin.ViewerMaster.instance.LoadedProjectLock(dublicate, false)) {
                    LoadedProject.LoadedProjectIsReadOnly = true;
                }
                LoadedProject.Instance = dublicate;
                
                // The duplicate becomes the retry and recent-projects reference.
                updateLastReference(LoadedProject.Instance.GetProjectReference(),-1);
                
            }else {            
                progressOffset = 1f - progressZip;
                progressScale = progressZip;
                // The duplicate only feeds the export: its caches are deleted whatever the result,
                // and lastReference still points to the original.
                using( Singleton<RevisionControl>.Instance.RequestExportToEXE( Singleton<RevisionControl>.Instance.ProjectReference, zipPath, forOSX, exportIssues)) {
                    while( !Singleton<RevisionControl>.Instance.Done) {
                        UpdateProgress();                
                        yield return progressOffset + progressScale * Singleton<RevisionControl>.Instance.Progress;
                    }
                }
                OperationResult = Singleton<RevisionControl>.Instance.Result;
                amazon.lib.RevisionControl.DeleteCaches(Singleton<RevisionControl>.Instance.ProjectReference);            
                if( !OperationResult.IsOk) {
                    Debug.Log(string.Format("ExportToEXE. Error: {0}", OperationResult.ToString()));
                        showOperationResult();
                    yield break;
                }            
            }
            yield return 1;
        }
	}
    /// <summary>
    /// Refused without a loaded project or while busy. After a successful export, explorer.exe
    /// selects the written file and the original is reopened one frame later through TryOpenAgain,
    /// since the job dropped it. Otherwise onFinal shows the gallery when nothing is loaded, or
    /// finishes like an open and announces the new project.
    /// </summary>
    public bool Dublicate(string newName, string zipPath, bool forOSX = false, bool exportIssues = true, SkipContextBase skipContext = null) {
        if( LoadedProject.Instance == null || Buzy)
            return false;
        OperationTitle = string.IsNullOrEmpty(zipPath) ? UserText.ProjectSaveAs : UserText.ExportingStr;
        if( !string.IsNullOrEmpty(newName))
            ProjectTitle = newName;
        OperationResult = ResultInfo.Ok;
        Buzy = true;
        IEnumerable<float> process = dublicate(newName, zipPath, forOSX, exportIssues, skipContext);
        Action<IEnumerableProcess> onFinal = delegate(IEnumerableProcess proc) {
            Debug.Log("Dublicate, OnFinal: " + OperationResult.ToString());                        
                if( !string.IsNullOrEmpty( zipPath)) {
                    if( OperationResult.IsOk) {
                        try {
                           System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + zipPath + "\"");
                        }catch( System.Exception ex) {
                            Log.Write("{0}",ex.ToString());
                        }
                        Buzy = false;
                        base.StartCoroutine(
                                runProcessWithDelay(delegate() {
                                   TryOpenAgain(false);
                                })
                        );
                        return;
                    }
                }
                if( LoadedProject.Instance == null) {
                        Buzy = false;
                        Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROJECTS_GALLERY_SCREEN;
                        return;
                }
                LoadingHasFinished( false, ScreensEnum.PROJECTS_GALLERY_SCREEN);
                amazon.lib.RevisionControl.OpProjectListProjectCreated( LoadedProject.Instance);
        };
        Action<UserDecisionEnum> errorHandler = delegate(UserDecisionEnum result) {
            Debug.Log("Dublicate, OnErrorHandler result: "+result + " OperationResult: "+OperationResult);                        
            if( OperationResult.IsOk) {
                Singleton<RevisionControl>.Instance.BreakSynchronization();
                breakSynchronization();
            }
        };
        Debug.Log("Dublicate, start "+LoadedProject.Instance.Title+"/"+LoadedProject.Instance.Params.bucketName);
        ProgressScreen.Information = string.Empty;
        ProgressScreen.Run( process, errorHandler, onFinal);
        return true;
    }
    /// <summary>
    /// Exports the loaded project to IFC at path. A cloud project downloads its CAD content over
    /// the first half of the bar and stops on failure; when a scene is open, its visibility states
    /// go into the export arguments.
    /// </summary>
    IEnumerable<float> ExportToIFCImpl(string path, ArgsExportIFC.IFCType ifc_type) {
        yield return 0;
        OperationResult = ResultInfo.Ok;
        float progressOffset = 0;
        float progressScale = 1f;
        
        if( !LoadedProject.Instance.IsLocal) {
            progressScale = 0.5f;
            Singleton<RevisionControl>.Instance.Cancel_BackgroudUpdateProject();
            using( Singleton<RevisionControl>.Instance.RequestAllCadsContent( LoadedProject.Instance)) {
                while( !Singleton<RevisionControl>.Instance.Done) {
                    UpdateProgress();
                    yield return progressScale * Singleton<RevisionControl>.Instance.Progress;
                }
                OperationResult = Singleton<RevisionControl>.Instance.Result;
                if( !OperationResult.IsOk) {
                    Debug.Log(string.Format("Download project files. Error: {0}", OperationResult.ToString()));
                    if( OperationResult.res != Result.Cancel)
                        Trace.Error( UserText.cantDownloadProjectContent);
                    yield break;
                }
            }
            
            progressOffset += progressScale;
            progressOffset += progressScale;
            progressScale = 1f - progressOffset;
        }

        ArgsExportIFC args = new ArgsExportIFC {
            ifc_path = path,
            ifc_type = (int)ifc_type,
        };
        if( SceneBuilder.Instance != null && SceneBuilder.Instance.IsOpened) {
            args.visibilityRoot = Scene.vimRoot.GetStates();
        }

        using( Singleton<RevisionControl>.Instance.RequestExportToIFC( LoadedProject.Instance, args)) {
            while( !Singleton<RevisionControl>.Instance.Done) {
                UpdateProgress();
                yield return progressOffset + progressScale * Singleton<RevisionControl>.Instance.Progress;
            }
        }
        
        OperationResult = Singleton<RevisionControl>.Instance.Result;
		if( !OperationResult.IsOk) {
            Debug.Log(string.Format("ExportToIFC. Error: {0}", OperationResult.ToString()));
            showOperationResult();
		}else {
            yield return 1;
        }
	}
    /// <summary>
    /// Refused without a loaded project or while busy; when the job ends, Buzy is cleared and the
    /// previous screen restored whatever the result.
    /// </summary>
    public bool ExportToIFC(string path, ArgsExportIFC.IFCType ifc_type) {
        if( LoadedProject.Instance == null || Buzy)
            return false;
        OperationTitle = UserText.ExportingStr;
        OperationResult = ResultInfo.Ok;
        Buzy = true;
        IEnumerable<float> process = ExportToIFCImpl(path, ifc_type);
        Action<IEnumerableProcess> onFinal = delegate(IEnumerableProcess proc) {
            Debug.Log("Export to IFC was finished, OnFinal: " + OperationResult.ToString());                        
            if( OperationResult.IsOk) {
                Buzy = false;
                Singleton<FeaturesController>.Instance.RevertState();
            }else {
                Buzy = false;
                Singleton<FeaturesController>.Instance.RevertState();
            }
        };
        Action<UserDecisionEnum> errorHandler = delegate(UserDecisionEnum result) {
            Debug.Log("Export to IFC, OnErrorHandler result: "+result + " OperationResult: "+OperationResult);                        
            if( OperationResult.IsOk) {
                Singleton<RevisionControl>.Instance.BreakSynchronization();
                breakSynchronization();
            }
        };
        Debug.Log("Export to IFC was started "+LoadedProject.Instance.Title+"/"+LoadedProject.Instance.Params.bucketName);
        ProgressScreen.Information = string.Empty;
        ProgressScreen.Run( process, errorHandler, onFinal);
        return true;
    }

    /// <summary>
    /// Detaches a cloud project and opens its file path as a plain local reference; failing to
    /// detach logs a warning, shows the gallery and returns false.
    /// </summary>
    bool MakeLocalCopyAndOpen(ProjectReference reference) {
        ResultInfo result = amazon.lib.RevisionControl.DetachFromCloud(reference);
        if (result.res != Result.Ok) {
            Debug.LogWarning("Can't detach project from cloud: " + reference + ", result: " + result);
            Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROJECTS_GALLERY_SCREEN;
            return false;
        }

        var localReference = new ProjectReference(reference.FilePath);
        return Open(localReference);
    }

    /// <summary>
    /// Makes a freshly uploaded or created project current. An uploaded one converts its markers to
    /// the cloud, is selected at its latest revision, set through SetLoadedProject and announced to
    /// the scene. A created one releases the old lock, replaces the loaded project and takes a
    /// lock. Both record it as the last reference and start the property refresh coroutine.
    /// </summary>
    public void PrepareProjectToUse(Project project, bool uploaded){
        if(uploaded){
            Marker.api.ConvertLocalToCloud(project.GetProjectReference());
            selectRevison( project, -1);
            LoadedProject.SetLoadedProject(project);
            if( SceneBuilder.Instance !=null)
                SceneBuilder.Instance.OnProjectUploadToCloud(LoadedProject.Instance);
            project.UpdateViewerBranchChanges();
            amazon.lib.RevisionControl.OpProjectListProjectUploaded(project);
        }else {
            if( LoadedProject.Instance != null)
                DorviLin.ViewerMaster.instance.LoadedProjectUnLock();
            LoadedProject.Instance = null;
            selectRevison( project, -1);
            LoadedProject.Instance = project;
            DorviLin.ViewerMaster.instance.LoadedProjectLock(project, false);
            amazon.lib.RevisionControl.OpProjectListProjectCreated(project);
        }
        updateLastReference(LoadedProject.Instance.GetProjectReference(),-1);
        StartCoroutine( LoadedProject.OnProjectPropertiesWereChangedRequest());
    }
    private string _projectTitle;
    /// <summary>
    /// Setting either title refreshes ProgressScreen.OperationName as operation title, a space,
    /// then project title.
    /// </summary>
    public string ProjectTitle {
        get{ return _projectTitle;}
        set{ _projectTitle = value; UpdateProcessTitle();}
    }
    private string _operationTitle;
    string OperationTitle{
        get{ return _operationTitle;}
        set{ _operationTitle = value; UpdateProcessTitle();}
    }
    void UpdateProcessTitle(){
        ProgressScreen.OperationName = string.Format("{0} {1}",OperationTitle, ProjectTitle);
    }

    /// <summary>
    /// Countdown to the next dots step, reset to 0.5 each time it drops below zero.
    /// </summary>
    [NonSerialized] private float animationTime = 0.5f;
    private const float animationInterval = 0.5f;
    private StringBuilder tempStringBuffer = new StringBuilder();

    string DetailInformation {
        set {
            ProgressScreen.Information = value;
        }
    }
    /// <summary>
    /// Builds the progress detail text for a step. Prepare, Loading and marker steps show only the
    /// animated dots. Checkout, Commit, Update and UpdateItems format transferred and total sizes
    /// through Log.appendSizeString, reusing one buffer cleared before each call.
    /// </summary>
    string Information(ProjectOpener.LoadingStepEnum step, long transfered, long total) { 		
        string template = UserText.progressBarProjectLoading;
        switch( step) {
            case LoadingStepEnum.Checkout:      template = UserText.progressBarProjectDownloading;          break;
            case LoadingStepEnum.PrepareCommit: 
                template = UserText.progressBarProjectPrepareCommit;
                return string.Format( template, Dots);             
            case LoadingStepEnum.Commit:        template = UserText.progressBarProjectCommit;         break;
            case LoadingStepEnum.PrepareUpdate:  
                template = UserText.progressBarPrepare;
                return string.Format( template, Dots);
            case LoadingStepEnum.Update:        template = UserText.progressBarProjectUpdate;        break;
            case LoadingStepEnum.UpdateItems:   template = UserText.progressBarProjectUpdateItems;   break;
            case LoadingStepEnum.Loading:       
                template = UserText.progressBarProjectLoading;
                return string.Format( template, Dots);
            case LoadingStepEnum.UpdateMarkers: 
                template = UserText.progressBarMarkersDownloading;
                return string.Format( template, Dots);
        }
        tempStringBuffer.Length = 0;
        string tradnsfered = Log.appendSizeString(tempStringBuffer, transfered);
        tempStringBuffer.Length = 0;
        string tradtotal = Log.appendSizeString(tempStringBuffer, total);
        return string.Format(template, tradnsfered, tradtotal);
        
    }
    const int dotsTotal = 3;
    /// <summary>
    /// Each read advances the animation; dotsCounter cycles 0, 1, 2, giving one, two and three
    /// dots.
    /// </summary>
    string Dots{
        get{ UpdateDots(); return string.Empty.PadLeft(dotsCounter+1,'.');}
    }
    /// <summary>
    /// Counts down by the frame time, and below zero steps the counter modulo 3. Example: read once
    /// per frame at 60 frames per second, each step lasts about 30 frames.
    /// </summary>
    void UpdateDots() {
        animationTime -= Time.deltaTime;
        if(animationTime < 0) {
            dotsCounter = (dotsCounter+1) % dotsTotal;
            animationTime = 0.5f;
        }
    }
    [NonSerialized] private int dotsCounter = 0;

    #region FileType / FilePathAnalyzer


    /// <summary>
    /// Pending shared-path validation coroutine; set by SelectLocalStoragePath and cleared by
    /// LoadingHasFinished.
    /// </summary>
    IEnumerator process_convertPathToSharedLocationPath;
    #endregion FileType / FilePathAnalyzer
    /// <summary>
    /// Closes the loaded project only when this object's own active flag is off; disabling just the
    /// component, or deactivating a parent, keeps it.
    /// </summary>
    private void OnDisable() {
        if( gameObject.activeSelf)
            return;
        LoadedProject.Close(true);
    }

    /// <summary>
    /// Decides whether a full-cache download must sync first, as a progress process that
    /// SyncAndOpen enumerates; DoesNeedSynchronization starts false and only the checks raise it.
    /// </summary>
    private class SynchronizationCheckerProcess : EnumerableProcess {
        private readonly ProjectReference reference;
        public int revision;
        public bool DoesNeedSynchronization {
            get;
            private set;
        }
        public SynchronizationCheckerProcess(ProjectReference reference, int revision) {
            DoesNeedSynchronization = false;
            this.reference = reference;
            this.revision = revision;
            Process = ProcessRoutine();
        }
        /// <summary>
        /// A specific revision, enabled auto update or a missing local file need a sync without
        /// further checks. Otherwise the bar shows 0.35 while CheckingForUpdates runs, then the
        /// loop waits until Progress reaches 0.95, which happens when the check or the user's
        /// answer sets it to 1.
        /// </summary>
        IEnumerable<float> ProcessRoutine() {
            Progress = 0f;
            if( revision != -1) {
                DoesNeedSynchronization = true;
                yield break;
            }
            if( SettingsService.Instance.CurrentSettings.IsAutoUpdateEnabled.Value) {
                DoesNeedSynchronization = true;
                yield break;
            }
            if( string.IsNullOrEmpty(reference.FilePath)) {
                DoesNeedSynchronization = true;
                yield break;
            }
            yield return 0.35f;
            CheckingForUpdates();
            while( Progress < 0.95f) {
                yield return Progress;
            }
            yield return 0.95f;
            Progress = 1f;
        }
        /// <summary>
        /// Compares the local copy's revision with the cloud info. No local project, a cleared one,
        /// or an iPhone copy with a local storage path needs a sync. Missing cloud info or a newer
        /// cloud revision asks the user, whose answer decides. Example: local 5 and cloud 7 ask; 7
        /// and 7 need no sync.
        /// </summary>
        void CheckingForUpdates() {
            Details = UserText.GetLocalizedString("Checking for updates");
            Project project = Project.TryOpen(reference.FilePath, reference.BucketName, true);
            if( project == null) {
                DoesNeedSynchronization = true;
                Progress = 1f;
                return;
            }
            if( project.IsCleared) {
                project.Dispose();
                DoesNeedSynchronization = true;
                Progress = 1f;
                return;
            }
            revision = project.currentProjectRev.number;
            string localStoragePath = project.Params.GetLocalStoragePath();
            project.Dispose();
            if( UnityEngine.Application.platform == RuntimePlatform.IPhonePlayer && !string.IsNullOrEmpty(localStoragePath)) {
                DoesNeedSynchronization = true;
                Progress = 1f;
                return;
            }
            // The info cache is cleared before GetProjectInfo reads the cloud revision.
            amazon.lib.RevisionControl.ClearProjectInfoCache();
            BelbevikProjectInfo info;
            amazon.lib.RevisionControl.GetProjectInfo(reference, out info);
            if( info == null || revision < info.revision.number) {
                Action<bool> callback = delegate(bool approved) {
                    DoesNeedSynchronization = approved;
                    Progress = 1f;
                };
                Trace.Confirmation(UserText.GetLocalizedString("The project was updated on the cloud. Do you wish to sync it now?"), UserText.Yes, UserText.No, callback);
                return;
            }
            Progress = 1f;
        }
    }
}
