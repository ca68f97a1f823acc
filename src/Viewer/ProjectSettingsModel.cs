/*
 * Holds an editable copy of a project's title and thumbnail path and compares it with the
 * project's current values to tell what the user changed. OnModelWasChanged is raised on each
 * edit, on a reset, on a team change, on a change to the owner user, and when the project's
 * thumbnail updates and was not edited locally. The subscriptions made in the constructor stay
 * until Dispose. ApplyChanges starts a small state machine that sends the title request and then
 * the thumbnail request, each started from the previous callback, and ends by queueing a
 * project-properties notification.
 */
using System;
using System.IO;
using async;
using amazon.lib;
using aux;
using UnityEngine;
using vim;
using TeamUser = ralveto.Project.TeamUser;

public sealed class ProjectSettingsModel : IDisposable
{
    private ralveto.Project _project;
    
    private bool      _isRequestInProgress;
    private string    _projectTitle = string.Empty;
    private string    _thumbnailFilePath = string.Empty;
    private string    _lastDefaultThumbnailPath = string.Empty;

    public ProjectSettingsModel(ralveto.Project project)
    {
        Project = project;
        Subscribe();
    }

    public void Dispose()
    {
        Unsubscribe();
    }

    #region Events & Listeners

    private void Subscribe()
    {
        // With no team manager instance nothing is subscribed, not even the thumbnail event;
        // Unsubscribe checks the same condition.
        if (project.settings.ProjectTeamManager.Instance == null)
        {
            return;
        }

        ralveto.Project.OnTrumbChanged += UpdateThumbnail;
        project.settings.ProjectTeamManager.Instance.OnTeamChanged += FireOnModelWasChanged;
        project.settings.ProjectTeamManager.Instance.OnTeamUserChanged += FireOnModelWasChanged;
    }

    private void Unsubscribe()
    {
        if (project.settings.ProjectTeamManager.Instance == null)
        {
            return;
        }

        ralveto.Project.OnTrumbChanged -= UpdateThumbnail;
        project.settings.ProjectTeamManager.Instance.OnTeamChanged -= FireOnModelWasChanged;
        project.settings.ProjectTeamManager.Instance.OnTeamUserChanged -= FireOnModelWasChanged;
    }

    public event Action OnModelWasChanged;
    private void FireOnModelWasChanged()
    {
        if (OnModelWasChanged != null)
        {
            OnModelWasChanged();
        }
    }

    private void FireOnModelWasChanged(TeamUser user)
    {
        // Only changes to the owner user count as a model change.
        if (!user.IsOwner)
            return;

        this.FireOnModelWasChanged();
    }

    #endregion Events & Listeners & Notifications

    #region Properties
    
    public ralveto.Project Project
    {
        get
        {
            return _project;
        }
        private set
        {
            if (_project == value)
            {
                return;
            }
            _project = value;
            // The values are loaded without an event first; when this runs from the constructor,
            // the event raised next has no listeners, because none can be attached yet.
            GetDataFromTheProjectSilently();
            FireOnModelWasChanged();
        }
    }

    private string DefaultThumbnailPath
    {
        get
        {
            if (Project == null)
            {
                return String.Empty;
            }
            return Project.Prj4_GetTrumbUrlOrFilePath();
        }
    }

    private string DefaultTitle
    {
        get
        {
            if (Project == null)
            {
                return String.Empty;
            }
            return Project.Title;
        }
    }

    #endregion

    #region Bosiness Logic
    void GetDataFromTheProjectSilently()
    {
        _projectTitle = Project != null ? Project.Title : String.Empty;
        _thumbnailFilePath = DefaultThumbnailPath;
        // Recording the loaded path as the last default makes the thumbnail count as unedited.
        _lastDefaultThumbnailPath = _thumbnailFilePath;
    }
    
    private void UpdateThumbnail()
    {
        // Compared against the previous default before that default is replaced. E.g. last default
        // A, current A and project now B: not edited, so the path becomes B and the event fires.
        // With current C picked by the user, C is kept and only the default is updated to B.
        bool isEdited = false == string.Equals(_lastDefaultThumbnailPath, _thumbnailFilePath, StringComparison.OrdinalIgnoreCase);
        _lastDefaultThumbnailPath = DefaultThumbnailPath;
        if (isEdited)
        {
            return;
        }
        _thumbnailFilePath = DefaultThumbnailPath;
        FireOnModelWasChanged();
    }
    #endregion

    #region General Visible Field Equivalents
    
    
    public string ProjectTitle
    {
        get
        {
            return _projectTitle;
        }
        set
        {
            // Title comparison is case-sensitive, unlike the thumbnail path.
            if (_projectTitle == value)
            {
                return;
            }
            _projectTitle = value;
            FireOnModelWasChanged();
        }
    }

    public string ThumbnailFilePath
    {
        get
        {
            return _thumbnailFilePath;
        }
        set
        {
            // Paths that differ only in case, e.g. "a.PNG" and "A.png", count as equal and raise
            // nothing.
            if (string.Equals(_thumbnailFilePath, value, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            _thumbnailFilePath = value;
            FireOnModelWasChanged();
        }
    }

    
    /// <summary>
    /// Has its own event, raised only when the value flips.
    /// </summary>
    public bool IsRequestInProgress
    {
        get
        {
            return _isRequestInProgress;
        }
        set
        {
            if (_isRequestInProgress == value)
            {
                return;
            }

            _isRequestInProgress = value;
            if (OnIsRequestInProgressWasChanged != null)
            {
                OnIsRequestInProgressWasChanged();
            }
        }
    }
    public event Action OnIsRequestInProgressWasChanged;

    #endregion

    #region Custom Methods
    
    public bool IsProjectTitleChanged
    {
        // Compared with the project's live title, so a title changed elsewhere also reads as an
        // edit until Reset.
        get { return DefaultTitle != ProjectTitle; }
    }

    public bool IsThumbnailChanged
    {
        get { return false == string.Equals(DefaultThumbnailPath, ThumbnailFilePath, StringComparison.OrdinalIgnoreCase); }
    }

    public bool IsChanged
    {
        get { return IsProjectTitleChanged || IsThumbnailChanged; }
    }

    public void Reset()
    {
        // Discards local edits and notifies listeners.
        GetDataFromTheProjectSilently();
        FireOnModelWasChanged();
    }
    
    public IAsyncProcess ApplyChanges()
    {
        // Returns null when nothing changed, so callers must check before tracking the process.
        if (false == IsChanged)
        {
            return null;
        }
        return new AsyncNameAndThumbnailChanger(this);
    }
    #endregion
        
    /// <summary>
    /// Runs the title and thumbnail requests in turn, driven by ProcessState; the constructor
    /// starts it at once through Activate.
    /// </summary>
    private sealed class AsyncNameAndThumbnailChanger : IAsyncProcess
    {
        private readonly ProjectSettingsModel model;
        
        public float Progress { get; private set; }
        
        public string Operation { get; private set; }
        
        public string Details { get; private set; }
        
        public string Information { get { return Details; } }
        public ResultInfo Result { get; private set; }
        
        public bool IsCompleted { get; private set; }

        #region Ctor
        
        public AsyncNameAndThumbnailChanger(ProjectSettingsModel model)
        {
            // Stays unknown until a request reports, and keeps the earlier step's result if a
            // later step ends in an exception.
            Result = new ResultInfo(amazon.lib.Result.RESULT_UNKNOWN, null, null);
            this.model = model;
            Activate();            
        }
        #endregion

        public object ResultObject { get { return null; } }

        public void Activate()
        {
            // The first step is the title when it changed, else the thumbnail, else the process
            // completes immediately.
            if (model.IsProjectTitleChanged)
            {
                ProcessState = ProcessStateEnum.ChangeTitleRequest;
            }
            else if(model.IsThumbnailChanged)
            {
                ProcessState = ProcessStateEnum.ChangeThumbnailRequest;
            }
            else
            {
                ProcessState = ProcessStateEnum.Completed;
            }
        }

        public void Dispose()
        {
        }

        public enum ProcessStateEnum
        {
            None = 0,
            ChangeTitleRequest = 1,
            ChangeThumbnailRequest = 2,
            Completed = 3,
        }

        private ProcessStateEnum _processState;
		public ProcessStateEnum ProcessState
        {
			get
			{
				return _processState;
            }
			private set
			{
				// Setting the same state again is ignored, so each step and the completion work
				// run once per entry into that state.
				if (_processState == value)
				{
					return;
                }
                _processState = value;

                switch (_processState)
                {
				case ProcessStateEnum.ChangeTitleRequest:
					RequestToChangeTitle();
					break;
				case ProcessStateEnum.ChangeThumbnailRequest:
					RequestToChangeThumbnail();
					break;
				case ProcessStateEnum.Completed:
						// Progress reaches 1 however the run ended; success has to be read from
						// Result.
						IsCompleted = true;
						Progress = 1;
					// The project-properties notification is queued through MainThreadActions and
					// skipped when no project is loaded.
					MainThreadActions.Add(()=>
					{
						if (LoadedProject.Instance != null)
						{
							LoadedProject.FireOnProjectPropertiesWereChanged();
						}
					});
					break;
                }
            }
        }

        private void RequestToChangeTitle()
        {
            // Progress marks the steps: 0.2 and 0.4 for the title, 0.6 and 0.8 for the thumbnail,
            // and 1 at completion.
            Progress = 0.2f;
            Details = UserText.GetLocalizedString("Changing project title");
            
			Action<amazon.lib.Result> callback = (result) =>
				{
					Result = new ResultInfo(result, null, null);
					Progress = 0.40f;
					// A failed title request ends the run without trying the thumbnail; the
					// thumbnail check reads the model's current values at callback time.
					ProcessState = Result.IsOk && model.IsThumbnailChanged ? ProcessStateEnum.ChangeThumbnailRequest : ProcessStateEnum.Completed;
				};

            RevisionControl.Request_ProjectEditTitle(model.Project, model.ProjectTitle, callback);
        }
            
        private void RequestToChangeThumbnail()
        {
            // A missing or empty file path ends the run with an invalid-parameter result and sends
            // no request.
            if (string.IsNullOrEmpty(model.ThumbnailFilePath) || false == File.Exists(model.ThumbnailFilePath))
            {
                Result = new ResultInfo(amazon.lib.Result.RESULT_INVALID_PARAMETER, "invalid thumbnail path", null);
                ProcessState = ProcessStateEnum.Completed;
                return;
            }
            Progress = 0.6f;
            Details = UserText.GetLocalizedString("Changing project thumbnail");
            
            try
            {
                // The whole file is read into memory before the upload request.
                Stream stream = new MemoryStream(File.ReadAllBytes(model.ThumbnailFilePath));
                
				Action<amazon.lib.Result> callback = (result) =>
					{
						Result = new ResultInfo(result, null, null);
						Progress = 0.80f;
						if (Result.IsOk)
						{
							Statistics.AddStat(StatActionType.ProjectThumbnailChanged);
						}
						ProcessState = ProcessStateEnum.Completed;
					};

				var lowered = !string.IsNullOrEmpty(model.ThumbnailFilePath) ? model.ThumbnailFilePath.ToLower() : string.Empty;
				// Only .jpg or .jpeg, in any case, is sent as JPEG; every other extension, e.g.
				// .gif, is labelled PNG.
				var mimeformat = lowered.EndsWith(".jpg") || lowered.EndsWith(".jpeg") ? "image/jpeg" : "image/png";

                RevisionControl.Request_EditThumbnail(stream, mimeformat, model.Project, callback);    
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
                // Read or request failures are logged and end the run; Result is not updated here.
                ProcessState = ProcessStateEnum.Completed;
            }
        }
    }
}
