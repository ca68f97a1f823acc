/*
 * Collects the project items that ProjectManager reports while a project-list request runs, then
 * hands the cloud ones to a callback when that request's worker ends. The constructor subscribes
 * to the added, changed and removed events before it starts the request. Items arriving during the
 * request go into a dictionary keyed by Id. On the worker's end, unless canceled, the cloud
 * projects are wrapped and passed to the callback, and Clear then detaches every handler and drops
 * all state. Cancel sets the flag and runs the same Clear, so the callback is not invoked after
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using static amazon.lib.RevisionControl;
using aux;
using loader;
using static vim.WorkersQueue;

namespace settings.transfer
{
    public class CloudProjectsLoader : ICancelable
    {
        Action<List<ProjectWrapper>> callback;
        Worker worker;
        bool canceled;

        /// <summary>
        /// Keyed by project Id, so an item reported several times keeps only its latest version,
        /// and a removal drops it wherever it came from.
        /// </summary>
        Dictionary<string, ProjectItem> projects = new Dictionary<string, ProjectItem>();

        public CloudProjectsLoader(Action<List<ProjectWrapper>> callback)
        {
            this.callback = callback;

            // The handlers are attached before the request is issued, so project updates raised
            // while it runs are already captured.
            ProjectManager.Instance.AddedProjects += HandleProjectsChanged;
            ProjectManager.Instance.ChangedProjects += HandleProjectsChanged;
            ProjectManager.Instance.RemovedProjects += HandleProjectsRemoved;

            worker = RevisionControl.Request_GetProjectsList(Singleton<RevisionControl>.Instance.Ticket);
            worker.OnEnded += HandleWorkerEnded;
        }

        void HandleProjectsChanged(List<ProjectItem> changedProjects)
        {
            foreach (ProjectItem project in changedProjects)
            {
                if (project != null)
                {
                    // The indexer adds or replaces, so a duplicate Id overwrites the stored item
                    // instead of throwing.
                    projects[project.Id] = project;
                }
            }
        }

        void HandleProjectsRemoved(List<ProjectItem> removedProjects)
        {
            foreach (ProjectItem project in removedProjects)
            {
                if (project != null)
                {
                    // Removing an Id that was never stored just returns false and leaves the
                    // dictionary unchanged.
                    projects.Remove(project.Id);
                }
            }
        }

        void HandleWorkerEnded(Worker worker)
        {
            if (canceled)
            {
                return;
            }

            if (callback != null)
            {
                // A project is kept only when all four flags agree; for example, a valid cloud
                // project that is archived is dropped.
                IEnumerable<ProjectItem> cloudProjects = projects.Values.Where(x => x.IsCloud
                                                                                    && x.IsValidCloud
                                                                                    && !x.CloudArchived
                                                                                    && !x.CloudSuspended);
                List<ProjectWrapper> projectWrappers = new List<ProjectWrapper>();

                foreach (ProjectItem cloudProject in cloudProjects)
                {
                    if (cloudProject != null)
                    {
                        ProjectWrapper projectWrapper = new ProjectWrapper(cloudProject);
                        projectWrappers.Add(projectWrapper);
                    }
                }

                callback?.Invoke(projectWrappers);
            }

            // Clearing after the callback detaches every handler and nulls the callback, so a
            // loader delivers its list at most once.
            Clear();
        }

        /// <summary>
        /// Cancel may be called after the worker has ended or more than once: Clear does nothing
        /// once worker has been nulled.
        /// </summary>
        public void Cancel()
        {
            canceled = true;
            Clear();
        }

        void Clear()
        {
            // A null worker marks a loader that has already been cleared, which makes a second
            // Clear a no-op.
            if (worker == null)
            {
                return;
            }

            worker.OnEnded -= HandleWorkerEnded;
            ProjectManager.Instance.AddedProjects -= HandleProjectsChanged;
            ProjectManager.Instance.ChangedProjects -= HandleProjectsChanged;
            ProjectManager.Instance.RemovedProjects -= HandleProjectsRemoved;


            projects.Clear();
            // Nulled after the handlers are removed, so no event can reach the dropped dictionary.
            projects = null;
            worker = null;
            callback = null;
        }
    }
}
