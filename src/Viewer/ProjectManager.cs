/*
 * Singleton component that bridges project-level events to listeners. Its project-list events pass
 * straight through to RevisionControl's static events, and Start relays Project's static document,
 * scene, home view and editor settings events through its own Prj4_ events. Start also re-checks
 * the loaded project's permissions and team when a connection is established or a non-null ticket
 * arrives. Editor settings downloads for the loaded project are requested here and announced
 * through Prj4_LoadedEditorSettings.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using aux;
using ralveto;
using UnityEngine;
using static vim.WorkersQueue;
using DorviLin;
using config;
using vim4;

public sealed class ProjectManager : MonoBehaviour {
	/// <summary>
	/// Add and remove go straight to the static RevisionControl event, so subscribers are held
	/// there and not in this instance.
	/// </summary>
	public event Action<List<amazon.lib.RevisionControl.ProjectItem>> AddedProjects {
		add { amazon.lib.RevisionControl.OnProjectsListAdded += value; }
		remove { amazon.lib.RevisionControl.OnProjectsListAdded -= value; }
	}

	public event Action<List<amazon.lib.RevisionControl.ProjectItem>> RemovedProjects {
		add { amazon.lib.RevisionControl.OnProjectsListDeleted += value; }
		remove { amazon.lib.RevisionControl.OnProjectsListDeleted -= value; }
	}

	public event Action<List<amazon.lib.RevisionControl.ProjectItem>> ChangedProjects {
		add { amazon.lib.RevisionControl.OnProjectsListChanged += value; }
		remove { amazon.lib.RevisionControl.OnProjectsListChanged -= value; }
	}

	public static ProjectManager Initialize() {
		return Instance;
	}

	public static ProjectManager Instance {
		get { return Singleton<ProjectManager>.Instance; }
	}

	public Worker RequestProjectList() {
		return amazon.lib.RevisionControl.Request_GetProjectsList(Singleton<RevisionControl>.Instance.Ticket);
	}

	private void Start() {
		Web.OnConnectionEstablished += LoadedProject.CheckPermissionAsync;
		Web.OnConnectionEstablished += LoadedProject.CheckTeamAsync;
        Singleton<RevisionControl>.Instance.TicketChanged += (ticket) => {
            if (ticket == null)
            {
                return;
            }
            LoadedProject.CheckPermission();
            LoadedProject.CheckTeamAsync();
        };

		Project.OnEditorSettingsChanged += () => {
			// An editor settings change triggers a fresh download before subscribers are told of
			// the change.
			AsyncRequestToDownloadEditorSettings();
			if (Prj4_ChangedEditorSettings!=null) Prj4_ChangedEditorSettings();
		};
		Project.OnViewerSceneChanged += () => {
			if (Prj4_ChangedViewerScene!=null) Prj4_ChangedViewerScene();
		};
		Project.OnHomeViewPointChanged += (view) => {
			// A null home view point is not forwarded.
			if (view!=null && Prj4_ChangedHomeViewPoint!=null) Prj4_ChangedHomeViewPoint(view);
		};
		Project.OnDocumentListAdded += (list) => {
			if (Prj4_AddedDocuments!=null) Prj4_AddedDocuments(list);
		};
		Project.OnDocumentListRemoved += (list) => {
			if (Prj4_RemovedDocuments!=null) Prj4_RemovedDocuments(list);
		};
		Project.OnDocumentListChanged += (list) => {
			if (Prj4_ChangedDocuments!=null) Prj4_ChangedDocuments(list);
		};
		Project.OnDocumentListClosed += (list) => {
			if (Prj4_ClosedDocuments!=null) Prj4_ClosedDocuments(list);
		};
	}

	internal void AsyncRequestToDownloadEditorSettings() {
		var targetProject = LoadedProject.Instance; // <- current loaded project
		// Only a loaded, undisposed folder-storage project downloads editor settings, and a
		// project with no editor settings content stops at the next check.
		if (targetProject==null || targetProject.IsDisposed || targetProject.IsFolderStorage==false) return;

		var rev = LoadedProject.Instance.GetContent(ralveto.db.ContentType.Editor_settings, null);
		if (rev == null) return;
		
		Action<ResultInfo,string> resultInfo = (resinfo,path) => {
			// targetProject is captured at request time, so a result that arrives after another
			// project was loaded, or one with no path, is dropped.
			if (targetProject != LoadedProject.Instance || string.IsNullOrEmpty(path)) return;
			
			if (Prj4_LoadedEditorSettings!=null) Prj4_LoadedEditorSettings();
		};

		Debug.LogFormat("request to download editor settings will be sent for project: {0} [{1}]",
						targetProject.Title, ProjectHelper.Id(targetProject));
		
		amazon.lib.RevisionControl.Prj4_RequestContentByIndex(rev, 0, resultInfo, null, -1, 1);
	}

	public event Action Prj4_LoadedEditorSettings;
	public event Action Prj4_ChangedEditorSettings;
	public event Action Prj4_ChangedViewerScene;
	public event Action<Project.ViewPoint> Prj4_ChangedHomeViewPoint;
	public event Action<List<Project.IDocument>> Prj4_AddedDocuments;
	public event Action<List<Project.IDocument>> Prj4_RemovedDocuments;
	public event Action<List<Project.DocumentChange>> Prj4_ChangedDocuments;
	public event Action<List<Project.IDocument>> Prj4_ClosedDocuments;
}
