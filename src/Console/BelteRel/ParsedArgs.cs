/*
 * Turns command-line arguments into a command object and gives commands shared helpers for
 * listing, finding, locking, opening and closing a project. ParsedArgs holds the command name and
 * its options, and CreateCmd maps that name to a Cmd subclass, falling back to UsageCmd. The
 * caller drives a Cmd by calling ParseArgs, then Exec, then Update repeatedly until it returns
 * false. projectOpen takes a host lock and then a database lock, opens the project on the main
 * thread, and reports through its ended callback whether it succeeded or failed. The project and
 * the two lock progress fields are shared state that the error path and projectClose reset.
 */
using System;
using System.Collections.Generic;
using vim;
using ralveto;
using amazon.lib;

namespace BelteRel
{
    class ParsedArgs
    {
        /// <summary>
        /// One "--name" option and the plain arguments that followed it, up to the next option.
        /// </summary>
        public class Option
        {
            public string Name;
            public List<string> Values = new List<string>();
        }
        public string CmdName;
        public List<Option> Options = new List<Option>();

        public const string ProjectOption = "--project";

        /// <summary>
        /// Matching ignores case, so "Issues" gives CmdIssues. A null or empty name and "help" both
        /// give a UsageCmd with no name, which prints usage with exit code Ok. Any other unknown
        /// name is passed into UsageCmd so that it can report the name.
        /// </summary>
        public Cmd CreateCmd()
        {
            if (string.IsNullOrEmpty(CmdName))
                return new UsageCmd(null);
            switch (CmdName.ToLowerInvariant())
            {
                case "projects":
                    return new CmdProjects(CmdName);
                case "issues":
                    return new CmdIssues(CmdName);
                case "help":
                    return new UsageCmd(null);
                case "force_issues_bind":
                    return new CmdForceBindIssues(CmdName);
                case "reposition_to_shared":
                    return new CmdRepositionIssuesFromOriginToShared(CmdName);
                case "fix_viewpoints":
                    return new CmdFixViewpoints(CmdName);
                case "fix_issue_binding":
                    return new CmdFixSceneBinding(CmdName);
                case "change_issue_binding_to_revit":
                    return new CmdChangeSceneBindingFromNavisToRevit(CmdName);
                default:
                    return new UsageCmd(CmdName);
            }
        }

        /// <summary>
        /// Gives the value only when the first --project option has exactly one value. "--project a
        /// b", or --project with no value, gives null, as does a missing option. Find stops at the
        /// first match, so a repeated --project is not looked at.
        /// </summary>
        public string GetProjectOptionValue()
        {
            var opt = Options.Find(item => item.Name == ParsedArgs.ProjectOption);
            if (opt != null && opt.Values.Count == 1)
            {
                return opt.Values[0];
            }
            return null;
        }
    }

    /// <summary>
    /// The constructor sets IsAsync to true, so unless a subclass clears it, Main starts the
    /// runtime and polls Update.
    /// </summary>
    class Cmd
    {
        public string Name { get; private set; }
        public virtual bool IsAsync { get; protected set; }

        /// <summary>
        /// Filled by fillProjects and searched by findProject.
        /// </summary>
        protected List<RevisionControl.ProjectItem> projects = new List<RevisionControl.ProjectItem>();
        protected bool isRunning = false;

		public virtual HostApp.Id AsHostApp { get { return HostApp.Id.Console; } } 

        public Cmd(string name)
        {
            this.Name = name;
            this.IsAsync = true;
        }

        public virtual bool ParseArgs(ParsedArgs args)
        {
            return true;
        }

        public virtual void Exec()
        {
        }

		public virtual bool Update()
		{
			// The base returns isRunning, which starts false, so a subclass that never sets it ends
			// right after Exec.
			return isRunning;
		}

		/// <summary>
		/// Each batch delivered by OnProjectsListAdded is appended to projects. ended runs when the
		/// list request's worker ends, so findProject should only be called after that point.
		/// </summary>
		protected void fillProjects(System.Action ended)
		{
			RevisionControl.OnProjectsListAdded += (List<RevisionControl.ProjectItem> lst) => {
				foreach(var p in lst) {
					projects.Add(p);
				}
			};

			RevisionControl.Request_GetProjectsList(UserInfo.CurrentTicket).OnEnded += (vim.WorkersQueue.Worker w) =>
			{
				ended();
			};
		}

		/// <summary>
		/// The string is used both as the bucket name and, through MakeFilePath, as the file path,
		/// so either a cloud id or a local folder can match. The first project whose reference
		/// matches is returned. With no match it prints a message, sets ProjectNotFound and returns
		/// null.
		/// </summary>
		protected RevisionControl.ProjectItem findProject(string bucketOrFolder)
		{
			var prRef = new ProjectReference(bucketOrFolder, ProjectReference.MakeFilePath(bucketOrFolder), null);
			foreach (var pi in projects)
			{
				if (pi.Reference.EqualsCloudOrLocal(prRef))
				{
					return pi;
				}
			}
			Console.Write("Project '{0}' not found", bucketOrFolder);
			Environment.ExitCode = (int)ExitCode.ProjectNotFound;
			return null;
		}

		protected ralveto.Project project = null;
		protected ralveto.ProgressAsyncInterface project_lockProgress = null;
		protected ralveto.ProgressAsyncInterface project_lockDBProgress = null;

		/// <summary>
		/// With no bucket the folder comes from FilePath. With a bucket and no path it is the
		/// bucket name, so bucket "b" with an empty path gives "b". With both set, FilePath wins.
		/// </summary>
		protected string projectFolder(ProjectReference projectReference)
		{
			string folder;
			if (string.IsNullOrEmpty(projectReference.BucketName))
			{
				folder = ProjectReference.GetFolderName(projectReference.FilePath);
			}
			else if (string.IsNullOrEmpty(projectReference.FilePath))
			{
				folder = projectReference.BucketName;
			}
			else
			{
				folder = ProjectReference.GetFolderName(projectReference.FilePath);
			}
			return folder;
		}

		/// <summary>
		/// Blocks the calling thread until one of the callbacks sets TaskEnded. The first callback
		/// cancels the request and ends the wait, and the second ends it without cancelling. A
		/// non-Ok RPC result cancels the request unless it has already ended. A cancelled request
		/// returns false and clears the field; on success project_lockProgress is kept so that
		/// projectUnLock can cancel it later.
		/// </summary>
		protected bool projectLock(string folder)
		{
			project_lockProgress = DorviLin.ServiceClient.Singleton.appMaster.appShare.rpc.requestLock(
			  "rpcLockHostProject", new DorviLin.MsgArg() { asString = folder }.SerializeToBytes(),
			  (ralveto.ProgressAsyncInterface prs, int peerId) =>
			  {
				  prs.CancelRequest();
				  prs.TaskEnded = true;
			  },
			  (ralveto.ProgressAsyncInterface prs) =>
			  {
				  prs.TaskEnded = true;
			  },
			  (ralveto.ProgressAsyncInterface prs, int peerId) =>
			  {
			  },
			  (DorviLin.RPC.Result res) =>
			  {
				  if (res != DorviLin.RPC.Result.Ok)
				  {
					  var lp = project_lockProgress;
					  if (lp != null)
					  {
						  if (!lp.TaskEnded)
						  {
							  lp.CancelRequest();
							  lp.TaskEnded = true;
						  }
					  }
				  }
			  });
			// wait unlock or cancel
			while (true)
			{
				if (project_lockProgress.TaskEnded)
				{
					break;
				}
				// The loop has no timeout, so it exits only when a callback marks the task ended;
				// the sleep stops it spinning at full CPU in the meantime.
				System.Threading.Thread.Sleep(10);
			}
			if (this.project_lockProgress.isCancelRequest())
			{
				project_lockProgress = null;
				return false;
			}
			return true;
		}

		/// <summary>
		/// Does nothing when no host lock request is held.
		/// </summary>
		protected void projectUnLock()
		{
			if (project_lockProgress != null)
			{
				project_lockProgress.CancelRequest();
				project_lockProgress = null;
			}
		}

		/// <summary>
		/// Runs asynchronously. answer receives the progress object only on an Ok result and null
		/// otherwise. lockProgress is declared before the call so that the callback can refer to
		/// the object that requestLock returns.
		/// </summary>
		protected void projectLockDB(string folder, System.Action<DorviLin.RPC.Result, ralveto.ProgressAsyncInterface> answer)
		{
			ralveto.ProgressAsyncInterface lockProgress = null;
			lockProgress = DorviLin.ServiceClient.Singleton.appMaster.appShare.rpc.requestLock(
				"rpcLockHostDB", new DorviLin.MsgArg() { asString = folder }.SerializeToBytes(),
				 (DorviLin.RPC.Result res) =>
				 {
					 if (res != DorviLin.RPC.Result.Ok)
					 {
						 answer(res, null);
					 }
					 else
					 {
						 answer(res, lockProgress);
					 }
				 });
		}

		/// <summary>
		/// Any project already open is closed first, and that also releases its host lock.
		/// </summary>
		protected void projectOpen(RevisionControl.ProjectItem projectItem, System.Action ended)
		{
			if (project != null)
			{
				projectClose();
			}
			var folder = projectFolder(projectItem.Reference);
			// rpc lock
			if (DorviLin.ServiceClient.Singleton.appMaster.appShare.IsLockHost("LockHostDB", folder) || !projectLock(folder))
			{
				Console.WriteLine("Project '{0}' is locket other Evvirel app", projectItem.Title);
				Environment.ExitCode = (int)ExitCode.ProjectLocked;
				ended();
				return;
			}
			// Releases everything in turn: the DB lock, then the partly opened project, then the
			// host lock. It then logs, sets ProjectOpenError and signals ended.
			System.Action<string> openError = (string message) =>
			{
				if (project_lockDBProgress != null)
				{
					project_lockDBProgress.CancelRequest();
					project_lockDBProgress = null;
				}
				if (project != null)
				{
					project.Dispose();
					project = null;
				}
				projectUnLock();
				amazon.lib.Log.Write(message);
				Console.WriteLine(message);
				Environment.ExitCode = (int)ExitCode.ProjectOpenError;
				ended();
			};
			// The DB lock is dropped before OpenProject runs. If OpenProject fails, the flow falls
			// through to openError, which also disposes the project and releases the host lock.
			System.Action openOk = () =>
			{
				if (project_lockDBProgress != null)
				{
					project_lockDBProgress.CancelRequest();
					project_lockDBProgress = null;
				}
				var res = vim.Marker.api.OpenProject(project, false, false);
				if (!res.IsOk)
				{
					openError(string.Format("OpenProject: vim.Marker.api.OpenProject error: {0}", res.ToString()));
				}
				else
				{
					ended();
				}
			};
			projectLockDB(folder, (DorviLin.RPC.Result rpcRes, ProgressAsyncInterface lockProgress) =>
			{
				// The answer is queued onto the main thread, so project and the lock fields are
				// set there rather than on the RPC callback's thread.
				vim.MainThreadActions.Add(() =>
				{
					project_lockDBProgress = lockProgress;
					if (rpcRes != DorviLin.RPC.Result.Ok)
					{
						openError(string.Format("OpenProject: RPC error: {0}", rpcRes.ToString()));
					}
					else
					{
						try
						{
							if (!projectItem.Reference.IsCloudProject())
							{
								project = ralveto.Project.TryOpen(projectItem.Reference.FilePath, null, false);
								if (project == null)
								{
									openError("OpenProject: Local evvirel project not found");
									return;
								}
								// This is a plain string comparison, for example "v3.10" is
								// rejected and "v4.01" is accepted.
								if (string.Compare(project.Params.version, "v4.00") < 0)
								{
									openError("OpenProject: Local evvirel project version < v4.00");
									return;
								}
								// Edits are refused on a main revision: the local project is worked on in
								// its viewer revision, as a cloud project is below.
								project.Prj4_selectViewerRevision();
								openOk();
							}
							else
							{
								if (amazon.lib.Web.IsConnected != true)
								{
									openError("OpenProject: Offline");
									return;
								}
								// Works on a copy of the reference, so a FilePath derived from the
								// bucket name does not change projectItem.
								var prjRef = new ProjectReference(projectItem.Reference.BucketName, projectItem.Reference.FilePath, projectItem.Reference.LocalStoragePath);
								if (string.IsNullOrEmpty(projectItem.Reference.FilePath))
								{
									prjRef.FilePath = ProjectReference.MakeFilePath(projectItem.Reference.BucketName);
								}
								bool updated;
								var res = RevisionControl.WaitUpdateUserCapsInfo(null);
								if (!res.IsOk)
								{
									openError(string.Format("OpenProject: WaitUpdateUserCapsInfo error {0}", res.ToString()));
									return;
								}
								bool suspended = false;
								bool archived = false;
								var access = ProjectAccess.ReadAccess;
								// The lookup runs inside RevisionControl.Try. Only the suspended
								// and archived flags decide what happens next.
								res = RevisionControl.Try(() =>
								{
									access = BelbevikProjectInfo.GetAccessLevel(prjRef, out suspended, out archived);
									return ResultInfo.Ok;
								}, "GetAccessLevel", -1);
								if (!res.IsOk)
								{
									openError(string.Format("OpenProject: GetAccessLevel error {0}", res.ToString()));
									return;
								}
								if (suspended || archived)
								{
									string suspError = "Project is archived";
									// When the project is both suspended and archived, the message
									// reports it as suspended.
									if (suspended)
									{
										suspError = "Project is suspended";
									}
									openError(string.Format("OpenProject: Sync error {0}", suspError));
									return;
								}
								// Update syncs the project to local storage, and the storage path
								// it picks is copied back to the item.
								project = RevisionControl.Update(prjRef, out res, out updated, false, -1, null, false);
								projectItem.Reference.LocalStoragePath = prjRef.LocalStoragePath;
								// A result that is not Ok is tolerated only when it is
								// SyncQuotaLimited and not an error.
								if (res.IsError() || (!res.IsOk && res.res != amazon.lib.Result.SyncQuotaLimited))
								{
									openError(string.Format("OpenProject: Sync error {0}", res.ToString()));
									return;
								}
								if (string.Compare(project.Params.version, "v4.00") < 0)
								{
									openError("OpenProject: Cloud evvirel project version < v4.00");
									return;
								}
								project.UpdateViewerRevizionBranch();
								// The latest viewer revision is reused. An id of 0 means there is
								// none, so one is created.
								int rev4_id = project.Prj4_QueryLastRevision(ralveto.db.ProjectBranchType.viewer);
								if (rev4_id != 0)
								{
									project.Prj4_SelectRevisonById(rev4_id);
								}
								else
								{
									project.Prj4_CreateViewerRevision();
								}
								openOk();
							}
						}
						catch (Exception ex)
						{
							openError(string.Format("OpenProject: Exception: {0}", ex.ToString()));
						}
					}
				});
			});
		}

		/// <summary>
		/// Does nothing when no project is open. It closes the project in the Marker API before
		/// disposing it, and then releases the host lock.
		/// </summary>
		protected void projectClose()
		{
			if (project == null)
				return;
			vim.Marker.api.CloseProject();
			project.Dispose();
			project = null;
			projectUnLock();
		}
	}

    class UsageCmd : Cmd
    {
        public override void Exec()
        {
            // A non-empty name means CreateCmd did not recognise the command.
            if (!string.IsNullOrEmpty(Name))
            {
                Console.WriteLine("Unknown command: {0}", Name);
                Environment.ExitCode = (int)ExitCode.UnknownCommand;
            }
            else
            {
                Environment.ExitCode = (int)ExitCode.Ok;
            }
            Console.WriteLine("Usage: command [--log]");
            Console.WriteLine("Commands:");
            Console.WriteLine("\thelp");
            Console.WriteLine("\tprojects");
            Console.WriteLine("\tissues --project Id|Folder --export xlsx --outfile filepath");
        }
        /// <summary>
        /// Clearing IsAsync makes Main call Exec directly, without starting the runtime or the
        /// connection.
        /// </summary>
        public UsageCmd(string name): base(name)
        {
            this.IsAsync = false;
        }
    }
}
