/*
 * Downloads all content of a non-local project before a save-as or export, reporting progress as a
 * float sequence for its base class. For projects whose params version compares at or above
 * "v4.00", it cancels the background update, requests all content from the RevisionControl
 * singleton, and polls that singleton's Done and Progress until the request ends. A failed
 * download logs the result, shows a user error unless the result is CANCELLED, and stops the
 * routine. Local projects and older versions go straight to the final progress value.
 */
using aux;
using UnityEngine;
using ralveto;
using System;
using System.Collections.Generic;
using amazon.lib;

namespace @async
{

    public sealed class DuplicateProcess : RoutineProcess
    {

        readonly string exePath;

        public DuplicateProcess(string title, string path)
        {
            exePath = path;
            // A non-empty path selects the exporting label; a null or empty path selects the
            // project save-as label.
            OperationName = !string.IsNullOrEmpty(exePath) ? UserText.ExportingStr : UserText.ProjectSaveAs;
            Information = string.Empty;
        }

        protected override void ApplyUserDecision(MessageBoxWindow.UserDecisionEnum decision)
        {
        }

        protected override void Finalizer()
        {
        }

        protected override IEnumerable<float> ProcessRoutine()
        {
            var currentProject = LoadedProject.Instance;
            if (currentProject == null)
                yield break;

            // Reports zero progress first, so the caller sees the process start before any
            // download work.
            yield return 0;

            if (!currentProject.IsLocal)
            {
                float progressOffset = 0f;
                float progressScale = 1f;

                // The download gets a share of the progress bar: 0.8, halved to 0.4 for v4
                // projects. With a singleton Progress of 0.5, the routine yields 0.4 * 0.5 = 0.2.
                progressScale = 0.8f;
                if (string.Compare(currentProject.Params.version, "v4.00") >= 0)
                {
                    Singleton<RevisionControl>.Instance.Cancel_BackgroudUpdateProject();

                    progressScale /= 2;

                    // The loop polls the singleton, not the task. The task is disposed when the
                    // using block exits, including on the early yield break after an error.
                    using (var task = Singleton<RevisionControl>.Instance.RequestAllContent(currentProject, true))
                    {
                        while (!Singleton<RevisionControl>.Instance.Done)
                        {
                            UpdateProgress();
                            yield return progressScale * Singleton<RevisionControl>.Instance.Progress;
                        }

                        Result = Singleton<RevisionControl>.Instance.Result;

                        if (!Result.IsOk)
                        {
                            Debug.LogFormat("Download project files. Error: {0}", Result);
                            // A cancelled download still ends the routine but shows the user no
                            // error.
                            if (Result.res != amazon.lib.Result.CANCELLED)
                                Trace.Error(UserText.cantDownloadProjectContent);
                            yield break;
                        }
                    }

                    progressOffset += progressScale;
                }
            }

            // Final progress value, reached after a successful download or directly for local or
            // older projects.
            yield return 1f;

        }

        void UpdateProgress()
        {
        }

        void showOperationResult()
        {
        }

    }

}
