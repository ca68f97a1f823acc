/*
 * Intercepts Unity's quit request and, on Windows, macOS and Android players unless silentQuit is
 * set, can hold it back behind up to three confirmation dialogs: pending issue uploads, an
 * ESC-triggered quit, and syncing the loaded project. Each dialog sets its flag and refuses the
 * quit. A quit answer calls Application.Quit, which raises wantsToQuit again, and the flags
 * already set skip the dialogs shown before. Cancel clears the flags. Once no dialog applies,
 * OnQuit subscribers and Platform.OnAppQuit run and the quit is allowed.
 */
using System;
using aux;
using config;
using amazon.lib;
using DorviLin;
using UnityEngine;

public sealed class ApplicationQuitter : MonoBehaviour {
	public event Action OnQuit;

	private bool confirmationIssuesWereShown = false;
	private bool confirmationEscQuitWereShown = false;
	private bool confirmationSyncWereShown = false;
	/// <summary>
	/// Set while a dialog is open; a quit request arriving then is refused and clears the flag
	/// instead of opening another dialog.
	/// </summary>
	private bool waitingForAnAnswer = false;
	public bool silentQuit = false;
	public bool quitOnESC = false;

	private void Start() {
		UnityEngine.Application.wantsToQuit += HandleApplicationWantsToQuit;
	}

	private bool HandleApplicationWantsToQuit() {
		if (waitingForAnAnswer) {
			waitingForAnAnswer = false;
			return false;
		}

		if ((UnityEngine.Application.platform == RuntimePlatform.WindowsPlayer || UnityEngine.Application.platform == RuntimePlatform.OSXPlayer || UnityEngine.Application.platform == RuntimePlatform.Android) && !silentQuit) {
			if (!confirmationIssuesWereShown && Singleton<IssuesUploadMonitor>.Instance.HasIssuesToUpload && ConnectionStatusMonitor.sEverythingIsConnected) {
				ShowIssuesConfirmation(CallAppQuit, ResetState);
				return false;
			}

			// Requires that the issues dialog was not shown, so after answering Quit Anyway there
			// with quitOnESC true, the next pass goes straight to the sync check.
			if (!confirmationEscQuitWereShown && quitOnESC && !confirmationIssuesWereShown) {
				ShowQuitConfirmation(CallAppQuit, ResetState);
				return false;
			}

			if (!confirmationSyncWereShown && LoadedProject.IsSyncProjectOnApplicationQuit) {
				// There is no cancel path here: declining the sync still quits.
				ShowSyncConfirmation(CallAppQuit);
				return false;
			}
		}

		UnityEngine.Debug.Log("ApplicationQuit: Start");
		if (OnQuit != null) {
			OnQuit();
		}

		UnityEngine.Debug.Log("ApplicationQuit: Platform");
		Platform.OnAppQuit();

		return true;
	}

	/// <summary>
	/// Serves as the cancel path, so the next quit request starts the dialog sequence from scratch
	/// and ESC no longer asks for confirmation.
	/// </summary>
	private void ResetState() {
		quitOnESC = false;
		confirmationSyncWereShown = false;
		confirmationIssuesWereShown = false;
		confirmationEscQuitWereShown = false;
	}

	void ShowQuitConfirmation(Action onQuit, Action onCancel) {
        waitingForAnAnswer = true;
        confirmationEscQuitWereShown = true;

        Action<bool> closeAppResult = (bool quitAnyway) => {
            waitingForAnAnswer = false;

            if (quitAnyway) {
                onQuit();
            }
            else {
                onCancel();
            }
        };

        Trace.Confirmation( UserText.ApplicationQuit,  UserText.OK,  UserText.Cancel, closeAppResult);
    }


	private void ShowSyncConfirmation(Action finisher) {
		waitingForAnAnswer = true;
		confirmationSyncWereShown = true;

		Action<bool> syncProjectResult = (bool sync) => {
			waitingForAnAnswer = false;

			if (sync) {
				Singleton<ProjectOpener>.Instance.SyncProjectOnQuit(finisher);
			}
			else {
				finisher();
			}
		};

		Trace.Confirmation(String.Format(UserText.QuestionSaveProjetChanges, LoadedProject.Instance.Title), UserText.Sync, UserText.DontSync, syncProjectResult);
	}

	private void ShowIssuesConfirmation(Action onQuit, Action onCancel) {
		waitingForAnAnswer = true;
		confirmationIssuesWereShown = true;

		Action<bool> closeAppResult = (bool quitAnyway) => {
			waitingForAnAnswer = false;

			if (quitAnyway) {
				onQuit();
			}
			else {
				onCancel();
			}
		};

		Trace.Confirmation(UserText.IssuesAreUploading, UserText.QuitAnyway, UserText.Cancel, closeAppResult);
	}

	private void CallAppQuit() {
		UnityEngine.Application.Quit();
	}
}
