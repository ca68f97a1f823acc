/*
 * Drives the steps after a project is created or uploaded, as an enumerable process. The
 * constructor either marks the process complete or starts a routine that requests a settings
 * transfer from the source project to the new one. That routine then waits until the response
 * handler raises progress to 0.75. The handler retries with fresh rights on a new-token result,
 * and otherwise ends the wait whether the import worked or not. Dispose then picks the next
 * screen: the gallery for local projects, integration linking followed by sharing, or sharing
 * alone.
 */
using amazon.lib;
using application.logic;
using async;
using aux;
using integration;
using settings.transfer;
using System;
using System.Collections.Generic;
using ui.screens;
using UnityEngine;
using ralveto;
using vim;

namespace ui5 {
    public partial class NewProjectScreen {
        /// <summary>
        /// Runs after a successful creation or upload: it imports copied settings, then opens
        /// integrations or the share screen from Dispose.
        /// </summary>
        internal class PostProcess : EnumerableProcess {
			private readonly Project project;
			private readonly IntegrationFlags integrations;
			private readonly Options options;
			private readonly TransferSettings.Responce rights;

			/// <summary>
			/// Settings are imported only for non-local projects that have both import options and
			/// rights.
			/// </summary>
			Boolean DoesNeedShowProgress =>
				project != null && !project.IsLocal && options != null && rights != null;

			public PostProcess (Project project,
            IntegrationFlags integrations, Options options, TransferSettings.Responce rights) {
				this.project = project;
                this.integrations = integrations;
                this.options = options;
                this.rights = rights;
				// Otherwise the process is created already complete, and Dispose handles the
				// navigation.
				if (!DoesNeedShowProgress) {
					Progress = 1.0f;
					ExecutionState = ExecutionStateEnum.Completed;
				}
				else
                    Process = ProcessRoutine ();
			}
            /// <summary>
            /// Caps new-token retries. With the counter starting at 0, the handler resends at most
            /// three times, so a fourth new-token result falls through to the later checks.
            /// </summary>
            const Int32 maxAttemptNumber = 3;
			Int32 attemptCounter;

            public override void Dispose () {
                base.Dispose ();
				// Local projects skip integrations and sharing and return to the gallery.
				if (project.IsLocal) {
					ProjectOpener.Instance.LoadingHasFinished (false, ScreensEnum.PROJECTS_GALLERY_SCREEN);
					return;
				}
                // Integration linking receives ShowShareScreen as its callback, so the share
                // screen is meant to follow in this branch too.
                if (integrations != IntegrationFlags.None) {
                    ShowIntegrations ();
					return;
				}
				ShowShareScreen ();
			}

            #region private methods
            IEnumerable<float> ProcessRoutine () {
                Progress = 0.0f;
                if (options != null && rights != null)
					ImportSettings ();
				else
                    Progress = 0.75f;
				// The import handler sets 0.75 on every path, which ends this wait.
				while (Progress < 0.75f)
					yield return Progress;
				Progress = 1.0f;
			}
            void ImportSettings () {
                // 0.3 stays below the 0.75 threshold, so the routine keeps yielding until the
                // response handler runs.
                Progress = 0.3f;
                Operation = String.Empty;
				Details = UserText.GetLocalizedString ("Importing settings");
                FireImportSettingsRequest (rights);
			}
            void ImportSettingsResponceHandler (ResultInfo result, List<TransferSettings.Responce> responces) {
                if (result.res == amazon.lib.Result.ERR_PLAY4_API_TIMEOUT || result.res == amazon.lib.Result.NETWORK_CONNECTION_FAILED) {
					Trace.Error (UserText.SettingsTransferFailedNetworkError);
					Progress = 0.75f;
					return;
				}
                else if (result.res == amazon.lib.Result.ERR_STORAGE_NOT_ENOUGH_SPACE || result.res == amazon.lib.Result.ERR_PLAY4_REQUEST_BAD_REQUEST) {
					Trace.Error (UserText.SettingsTransferFailedServerError);
					Progress = 0.75f;
					return;
				}
                else if (result.res == amazon.lib.Result.ERR_PROJECT_SETTINGS_NEED_NEW_TOKEN && responces != null && responces.Count > 0 &&
				    attemptCounter < maxAttemptNumber) {
					attemptCounter++;
					FireImportSettingsRequest (responces[0]);
					return;
				}
				if (result.IsOk) {
					Progress = 0.75f;
					return;
				}
                // Any other failure is logged with its info and still ends the wait, so the
                // process completes without imported settings.
                var message = String.Format ("{0}: {1}", UserText.UnknownError, result.info);
				Debug.LogError (message);
				Trace.Error (message);
				Progress = 0.75f;
			}
			void FireImportSettingsRequest (TransferSettings.Responce newRights) {
				// Each request sets the options' targets to a single wrapper of the new project
				// paired with the given rights, and the transfer requests are built from those
				// options.
				var clone = new ProjectWrapper (project, newRights);
				options.SetTargetProjects (new List<ProjectWrapper> { clone });
				var requests = TransferRequestHandler.GetRequestsForTargets (options);
				TransferSettings.RequestRequest (options.sourceProject.Reference, requests, ImportSettingsResponceHandler);
			}
            void ShowIntegrations () {
				var integrationLinker = new IntegrationLinker ();
				integrationLinker.LinkIntegrations (integrations, ShowShareScreen);
			}
            void ShowShareScreen () {
				// Switches the current feature state to the share settings screen before
				// signalling that loading has finished.
				FeaturesController.Instance.CurrentState = ScreensEnum.PROJECT_SHARE_SETTINGS_SCREEN;
				ProjectOpener.Instance.FireAfterLoad ();
			}
            #endregion
		}
    }
}
