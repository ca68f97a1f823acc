/*
 * Implements the v4 project operations of the RevisionControl partial class: syncing under a
 * cross-process lock, creating local or cloud projects in a unique working folder, uploading a
 * local project to the cloud, duplicating, exporting a standalone viewer package as a zip, and
 * forwarding content download requests. Most Request* methods do their work on the thread pool and
 * report through a callback, optionally queued to MainThreadActions. In Editor and Standalone
 * runtimes, SyncV4 needs the DorviLin service and an rpc lock keyed by project folder or bucket
 * before updating. Cloud commits report progress through the shared progressCallback event and
 * cancel through the static BelbevikProgressArgs.Canceled flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using vim;

using ralveto;
using ralveto.db;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Newtonsoft.Json;
using ICSharpCode.SharpZipLib.Zip;
using Ionic.Zlib;
using static vim.MarkerAPI.Cache;

using System.Runtime.InteropServices;
using static vim.MarkerAPI;
using DorviLin;
using System.Security.Cryptography;
using FolderStorage = vim.MarkerAPI.Cache.FolderStorage;

namespace amazon.lib
{
	public static partial class RevisionControl
	{
		/// <summary>
		/// Updates and commits the given project, or, when project is null, updates from
		/// projectReference at the requested revision. Results reach answer as (project, result,
		/// whether the local copy changed), usually from a thread-pool thread rather than the
		/// caller's.
		/// </summary>
		public static void SyncV4(Project project, ProjectReference projectReference, int revision, bool sendStats, Action<ralveto.Project, ResultInfo, bool> answer, ProgressAsyncInterface progress, bool alreadyLocked = false, bool checkPermissions = true)
		{
			if ((HostApp.runtime == HostApp.Runtime.Editor) || (HostApp.runtime == HostApp.Runtime.Standalone))
			{
				// Lock-based sync depends on the DorviLin service; if it cannot connect, the call
				// fails at once with LockAppUnavailable and neither the project nor the lock is
				// touched.
				bool lockAvailable = DorviLin.ServiceClient.Singleton.WaitConnect(30);
				if (!lockAvailable)
				{
					answer.Invoke(null, new ResultInfo(Result.LockAppUnavailable, "DorviLin is unavailable"), false);
					return;
				}
			}

			// Assigned only when a new rpc lock is requested below, so doAnswer cancels that
			// request just before answering; with alreadyLocked or in other runtimes it stays null
			// and no lock is cancelled.
			ProgressAsyncInterface lockProgress = null;
			var doAnswer = new Action<ralveto.Project, ResultInfo, bool>((prj, resultInfo, updated) =>
			{
				if (lockProgress != null)
				{
					lockProgress.CancelRequest();
					Log.Write("END LOCK SyncV4");
				}


				answer.Invoke(prj, resultInfo, updated);
			});
			// The sync body, run once the lock is granted or straight away when no lock is needed.
			// Any exception becomes a ComondLocal result passed through doAnswer, so the lock
			// request still gets cancelled.
			Action on_lock = delegate ()
			{
				try
				{
					if (lockProgress != null)
						Log.Write("BEGIN LOCK SyncV4");

					// User capabilities are refreshed first; on failure nothing is updated and the
					// caller gets back the project it passed in.
					var resInfo = WaitUpdateUserCapsInfo(progress);
					if (!resInfo.IsOk)
					{
						doAnswer.Invoke(project, resInfo, false);

						return;
					}

					if (project != null)
					{
						// An already open project is updated and then has its local changes
						// committed in one step.
						bool isUpdatedLocal = UpdateAndCommit(project, out resInfo, sendStats, progress, checkPermissions);
						doAnswer.Invoke(project, resInfo, isUpdatedLocal);
					}
					else
					{
						bool isUpdatedLocal;
						// No open project: the project is opened or fetched from the reference,
						// and isUpdatedLocal reports whether local data changed.
						var prj = Update(projectReference, out resInfo, out isUpdatedLocal, sendStats, revision, progress);
						// The update reports ProjectIsEmpty while a local file exists. If that
						// file opens as a BelbevikProject with data, sits on a building branch and
						// has CurrentProp equal to 0, its local content is committed instead of
						// returning the empty result.
						if (resInfo.res == Result.ProjectIsEmpty && !string.IsNullOrEmpty(projectReference.FilePath) && prj != null)
						{
							var tmpPrj = BelbevikProject.TryOpen(projectReference.FilePath);
							if (tmpPrj != null)
							{
								// tmpPrj is disposed when this block exits, including right after
								// doAnswer, so the caller can use it only inside the answer call.
								using (tmpPrj)
								{
                                    if (!tmpPrj.Prj4_IsEmpty() && tmpPrj.currentProjectRev.branch_type == ProjectBranchType.BranchTypeBuilding && tmpPrj.Prj4_PropAsInt(ProjectPropType.CurrentProp) == 0)
									{
										var cancelRequest = new Action(() =>
										{
											// Cancellation is a static flag, so it affects every
											// belbevik transfer running at the time, not just this
											// commit.
											BelbevikProgressArgs.Canceled = true;
										});
										BelbevikProgressArgs belbevik_progress = new BelbevikProgressArgs("Sync", null, 0, 1, 1);
										// The cancel listener is attached only for the duration of
										// this commit and removed right after it.
										progress.AddCancelRequestListener(cancelRequest);

                                        // Forwards transfer progress: byte counts from
                                        // ScoreCounter when it has data, then the fractional
                                        // progress value.
                                        EventHandler<BelbevikProgressArgs> t = (obj, args) =>
                                        {
                                            ScoreCounter.ScoreInfo info = ScoreCounter.GetScoreInfo();
                                            if (info != null)
                                                progress.setOperation((int)info.operation, info.transferredBytes, info.totalBytes);
                                            progress.set(args.Value);
                                        };
                                        // progressCallback is a shared event, so this handler is
                                        // attached only around the commit to keep it from
                                        // receiving other transfers' progress.
                                        progressCallback += t;
										resInfo = Commit(null, false, "", null, tmpPrj, null, belbevik_progress);
                                        progressCallback -= t;
										progress.RemCancelRequestListener(cancelRequest);
										// The updated flag is false because local data was
										// uploaded, not refreshed.
										doAnswer.Invoke(tmpPrj, resInfo, false);
										return;
									}
								}
							}
						}

						doAnswer.Invoke(prj, resInfo, isUpdatedLocal);
					}
				}
				catch (Exception ex)
				{
					Log.Write(ex.ToString());
					doAnswer.Invoke(null, new ResultInfo(Result.ComondLocal, ex.ToString()), false);
				}
			};


			if ((HostApp.runtime == HostApp.Runtime.Editor) || (HostApp.runtime == HostApp.Runtime.Standalone))
			{
				if (!alreadyLocked)
				{
					string arg;
					// Lock key: the folder name of FilePath whenever a file path exists or no
					// bucket is set; the bucket name only when there is a bucket but no file path.
					// Example: BucketName "b1" and empty FilePath give the key "b1".
					if (string.IsNullOrEmpty(projectReference.BucketName))
						arg = ralveto.ProjectReference.GetFolderName(projectReference.FilePath);
					else if (string.IsNullOrEmpty(projectReference.FilePath))
						arg = projectReference.BucketName;
					else
                        arg = ralveto.ProjectReference.GetFolderName(projectReference.FilePath);

					// On an rpc error the caller is answered directly and on_lock never runs; on
					// Ok the sync is queued to the thread pool instead of running inside the lock
					// callback.
					lockProgress = DorviLin.ServiceClient.Singleton.appMaster.appShare.rpc.requestLock("rpcLockHostDB", DorviLin.MsgArg.SerializeToBytes(new DorviLin.MsgArg() { asString = arg }), (DorviLin.RPC.Result res) =>
					{
						if (res != DorviLin.RPC.Result.Ok)
						{
							string errDescription = string.Format("DorviLin rpc.error {0}", res.ToString());
							answer.Invoke(null, new ResultInfo(Result.ErrorRpc, errDescription), false);
						}
						else
						{
							ThreadPool.QueueUserWorkItem((_state) =>
							{
								on_lock();
							});
						}
					});
				}
				else
				{
					// The caller already holds the lock, so only the work is queued.
					ThreadPool.QueueUserWorkItem((_state) =>
					{
						on_lock();
					});
				}
			}
			else
			{
				// Other runtimes take no cross-process lock.
				ThreadPool.QueueUserWorkItem((_state) =>
				{
					on_lock();
				});
			}
		}


		/// <summary>
		/// Builds "P_" plus a file-safe version of name, cuts it to 32 characters and trims
		/// trailing spaces, then adds _01, _02, … until no folder of that name exists in
		/// WorkingFolder. Example: "My Project" gives "P_My Project", or "P_My Project_01" if that
		/// folder exists. Only the folder name is returned, not the full path.
		/// </summary>
		static ResultInfo prj4_createProjectFolder(string name, out string folder_name)
		{
			folder_name = null;
			try
			{
				folder_name = "P_" + ralveto.Utils.GetValidFileName(name);
				if (folder_name.Length > 32)
					folder_name = folder_name.Substring(0, 32);
				folder_name = folder_name.TrimEnd();

				string dst_folder_path;
				if (Directory.Exists(Path.Combine(ralveto.Utils.GlobalConfig.WorkingFolder, folder_name)))
				{
					int num = 1;
					string folder_name_new;
					do
					{
						// D2 pads to two digits: 1 gives "01", 100 gives "100"; the suffix can
						// push the name past 32 characters.
						folder_name_new = string.Format("{0}_{1:D2}", folder_name, num++);
					} while (Directory.Exists(Path.Combine(ralveto.Utils.GlobalConfig.WorkingFolder, folder_name_new)));

					folder_name = folder_name_new;
					dst_folder_path = Path.Combine(ralveto.Utils.GlobalConfig.WorkingFolder, folder_name);
				}
				else
				{
					dst_folder_path = Path.Combine(ralveto.Utils.GlobalConfig.WorkingFolder, folder_name);
				}

				Directory.CreateDirectory(dst_folder_path);

				return ResultInfo.Ok;
			}
			catch (Exception ex)
			{
				Log.Write(ex.ToString());
				return new ResultInfo(Result.ComondLocal, "Don't create project cache folder", ex);
			}
		}

		/// <summary>
		/// Creates the folder, opens a project file in it and initialises a v4 revision. The cloud
		/// variant also checks user capabilities and commits with the license id; the local variant
		/// uses a plain Project with is_full_scene forced to true and no shared location. _project
		/// is set only when every step succeeds.
		/// </summary>
		static ResultInfo Prj4_CreateProject(CreateProjectParams prms, out Project _project)
		{
			_project = null;

			ResultInfo resInfo = ResultInfo.Ok;
			string folderPath = null;
			Project project = null;

			// Disposes the project before deleting its folder recursively, so the project's files
			// are released first; delete errors are ignored. Does nothing if no project was
			// opened.
			Action clearProject = delegate ()
			{
				if (project != null)
				{
					project.Dispose();
					project = null;

					if (!string.IsNullOrEmpty(folderPath))
					{
						try
						{
							Directory.Delete(folderPath, true);
						}
						catch
						{
						}
					}
				}
			};

			if (string.IsNullOrEmpty(prms.name))
			{
				return new ResultInfo(Result.InputError, "Project name is empty");
			}



			string folder_name;
			resInfo = prj4_createProjectFolder(prms.name, out folder_name);
			if (!resInfo.IsOk)
			{
				return resInfo;
			}
			else
			{
				folderPath = Path.Combine(ralveto.Utils.GlobalConfig.WorkingFolder, folder_name);
			}



			if (prms.is_cloud)
			{
				resInfo = WaitUpdateUserCapsInfo(null);
				if (!resInfo.IsOk)
				{
					clearProject();
					return resInfo;
				}

				try
				{
					project = BelbevikProject.OpenOrCreate(ProjectReference.MakeFilePath(folder_name), null);
				}
				catch (Exception ex)
				{
					Log.Write(ex.ToString());
					clearProject();
					return new ResultInfo(Result.CorruptedLocal, ex.Message, ex);
				}

				// A null revision means the project database could not be initialised.
				var localRevision = project.initProjectV4(prms.name, prms.is_full_scene, prms.shared_location_path);
				if (localRevision == null)
				{
					clearProject();
					return new ResultInfo(Result.ErrorEvvirelDB);
				}

				// The new revision must be selected and its params loaded before Commit reads
				// them.
				project.SelectRevisonById(localRevision.id, false);
				project.GetRevisionParamsLocal(null);

				// The license id is passed as a string; on failure the half-created project and
				// its folder are removed.
				resInfo = Commit(ProjectReference.MakeFilePath(folder_name), true, null, null, project as BelbevikProject, prms.license.id.ToString());
				if (!resInfo.IsOk)
				{
					clearProject();
					return resInfo;
				}
			}
			else
			{
				try
				{
					project = Project.OpenOrCreate(ProjectReference.MakeFilePath(folder_name), null);
				}
				catch (Exception ex)
				{
					Log.Write(ex.ToString());
					clearProject();
					return new ResultInfo(Result.CorruptedLocal, ex.Message, ex);
				}

                var localRevision = project.initProjectV4(prms.name, true, null);
                if (localRevision == null)
                {
                    clearProject();
                    return new ResultInfo(Result.ErrorEvvirelDB);
                }
                project.SelectRevisonById(localRevision.id, false);
                project.GetRevisionParamsLocal(null);
            }



			_project = project;
			return resInfo;
		}

		/// <summary>
		/// Creates a project on the thread pool. When answerInMainThread is false, answer runs on
		/// the pool thread; a null answer drops the result.
		/// </summary>
		public static void Prj4_RequestCreateProject(CreateProjectParams prms, Action<ResultInfo, Project> answer, bool answerInMainThread = true)
		{
			var ans = new Action<ResultInfo, Project>((res, prj) =>
			{
				if (answer != null)
					if (answerInMainThread == true)
						MainThreadActions.Add(() =>
						{
							answer.Invoke(res, prj);
						});
					else
						answer(res, prj);
			});

			ThreadPool.QueueUserWorkItem((_state) =>
			{
				try
				{
					Project project;
					var resInfo = Prj4_CreateProject(prms, out project);
					ans.Invoke(resInfo, project);
				}
				catch (Exception ex)
				{
					// An exception escaping creation is reported as a "CreateProject" failure with
					// no project.
					ans.Invoke(ResultInfo.FromException(ex, "CreateProject"), null);
				}
			});
		}

		/// <summary>
		/// Reopens a local v4 project as a BelbevikProject and commits it. On success the ref
		/// parameter is replaced by the cloud instance and the old one disposed; on failure the
		/// cloud instance is disposed and the original reverted with CloudToLocal.
		/// </summary>
		public static ResultInfo Prj4_UploadProject(CreateProjectParams prms, ref Project project, ProgressAsyncInterface progressAsync)
		{
			if (string.IsNullOrEmpty(prms.name))
				return new ResultInfo(Result.InputError, "Project name is empty");
			if (!prms.is_cloud)
				return new ResultInfo(Result.InputError, "Project params not cloud");
			if (!project.IsLocal)
				return new ResultInfo(Result.InputError, "Project is cloud project");
			// Plain string comparison: "v3.90" is rejected, while "v4.00" and "v4.10" pass.
			if (string.Compare(project.Params.version, "v4.00") < 0)
				return new ResultInfo(Result.InputError, "Project old version");

			BelbevikProject cProject;
			try
			{
				// A second instance is opened on the same path, so both are open until one is
				// disposed below.
				cProject = BelbevikProject.Open(project.ProjectPath);
			}
			catch (Exception ex)
			{
				Log.Write(ex.ToString());
				return new ResultInfo(Result.ComondLocal, ex.ToString(), ex);
			}

			// The cloud instance is prepared in this order: viewer revision selected, cloud flags
			// cleared, GUIDs renamed, then project metadata rewritten from prms before params are
			// reloaded.
			cProject.Prj4_selectViewerRevision();
			cProject.ClearCloudFlags();
			cProject.RenameGuids();

			cProject.updateProjectForUploadV4(prms.name, prms.is_full_scene, prms.shared_location_path);
            
            cProject.GetRevisionParamsLocal(null);

			Log.Write("Prj4_UploadProject.prms.license.id.ToString(): " + prms.license.id.ToString() );

			var cancelRequest = new Action(() =>
			{
				BelbevikProgressArgs.Canceled = true;
			});
			// The cancel flag is static and stays set after any earlier cancellation, so it is
			// cleared before this commit starts.
			BelbevikProgressArgs.Canceled = false;

			BelbevikProgressArgs belbevik_progress = new BelbevikProgressArgs("Sync", null, 0, 1, 1);
			EventHandler<BelbevikProgressArgs> f = (obj, args) =>
			{
				ScoreCounter.ScoreInfo info = ScoreCounter.GetScoreInfo();
				if (info != null)
					progressAsync.setOperation((int)info.operation, info.transferredBytes, info.totalBytes);
				progressAsync.set(args.Value);
			};
			progressCallback += f;
			progressAsync.AddCancelRequestListener(cancelRequest);

			var resInfo = Commit(cProject.ProjectPath, true, null, null, cProject, prms.license.id.ToString(), belbevik_progress);

			progressCallback -= f;
			progressAsync.RemCancelRequestListener(cancelRequest);

			if (resInfo.IsOk)
			{
				project.Dispose();
				project = cProject;
			}
			else
			{
				cProject.Dispose();
				project.CloudToLocal(-1);
			}

			return resInfo;
		}

		public static void Prj4_RequestUploadProject(CreateProjectParams prms, Project project, Action<ResultInfo, Project> answer, ProgressAsyncInterface progressAsync, bool answerInMainThread = true)
		{
			var ans = new Action<ResultInfo, Project>((res, prj) =>
			{
				if (answer != null)
					if (answerInMainThread == true)
						MainThreadActions.Add(() =>
						{
							answer.Invoke(res, prj);
						});
					else
						answer(res, prj);
			});

			ThreadPool.QueueUserWorkItem((_state) =>
			{
				// resPrj starts as the given project and becomes the cloud instance only if the
				// upload succeeds, so the answer always gets the instance that is still usable.
				Project resPrj = project;
				try
				{
					var resInfo = Prj4_UploadProject(prms, ref resPrj, progressAsync);
					ans.Invoke(resInfo, resPrj);
				}
				catch (Exception ex)
				{
					ans.Invoke(new ResultInfo(Result.ComondLocal, null, ex), resPrj);
				}
			});
		}

		/// <summary>
		/// The answer is sent when DoAsync completes; if the task fails, the caller is answered
		/// with a failed result and a null reference.
		/// </summary>
		public static void Prj4_RequestDublicate(ProjectReference srcRef, int revision, bool exclude_editor_content, Action<ResultInfo, ProjectReference> answer, ProgressAsyncInterface progressAsync, bool answerInMainThread = true, ITaskSheetsUnlinkFromZENROVEX taskSheetsUnlinkFromZENROVEX = null)
		{
			// The duplicate runs as a task; its continuation answers the caller once the task
			// completes.
			System.Threading.Tasks.Task.Run(() =>
			{
				var task = TaskDublicate.DoAsyncProjectV1(progressAsync, srcRef, taskSheetsUnlinkFromZENROVEX, revision, exclude_editor_content);
				task.ContinueWith((t) =>
				{
					try
					{
						// Reading Result rethrows a task failure as an exception. The catch
						// answers only when the task faulted or was cancelled, so an exception
						// thrown by answer itself on this thread is just logged.
						var res = t.Result;
						if (answer != null)
							if (answerInMainThread == true)
								MainThreadActions.Add(() =>
								{
									answer(res.resInfo, res.projectReference);
								});
							else
								answer(res.resInfo, res.projectReference);
					}
					catch (Exception ex)
					{
						Log.Write("{0}", ex.ToString());
						if (answer != null && (t.IsFaulted || t.IsCanceled))
						{
							var errInfo = new ResultInfo(Result.ComondLocal, null, ex);
							if (answerInMainThread == true)
								MainThreadActions.Add(() =>
								{
									answer(errInfo, null);
								});
							else
								answer(errInfo, null);
						}
					}
				});
			});
		}

		/// <summary>
		/// The registry lookup runs only on the first call in Editor or Standalone; the outcome is
		/// kept in isEditorAvailable and isEditorAvailableChecked. The current-user key is tried
		/// before the local-machine key, and a missing or failing lookup means unavailable. Other
		/// runtimes get the cached value without a check.
		/// </summary>
		public static bool IsEditorAvalable()
		{
			if ((HostApp.runtime == HostApp.Runtime.Editor) || (HostApp.runtime == HostApp.Runtime.Standalone))
			if (!isEditorAvailableChecked)
			{
					isEditorAvailableChecked = true;
					try
					{
						string exeLocation = ralveto.Utils.RegGetString(ralveto.Utils.HKEY_CURRENT_USER, "Software\\Daltalia LLC\\Evvirel4\\Editor", "Location");
						if (string.IsNullOrEmpty(exeLocation))
							exeLocation = ralveto.Utils.RegGetString(ralveto.Utils.HKEY_LOCAL_MACHINE, "Software\\Daltalia LLC\\Evvirel4\\Editor", "Location");

						isEditorAvailable = true;
						if (string.IsNullOrEmpty(exeLocation))
							isEditorAvailable = false;
					}
					catch
					{
						isEditorAvailable = false;
					}
			}

			return isEditorAvailable;
		}

		/// <summary>
		/// Builds a standalone viewer in a temp folder: copies the viewer template, copies the
		/// project folder under StreamingAssets/Project, adds the marker cache if asked, edits
		/// viewer.config to open that project, then zips the folder to zipPath. Progress moves 0,
		/// 0.1, 0.3, 0.5, 1. The temp folder is deleted on both success and failure.
		/// </summary>
		public static ResultInfo Prj4_ExportToEXE(ProjectReference projectReference, string zipPath, bool forOSX, bool exportIssues, ProgressAsyncInterface progressAsync)
		{
			string projectName = null;
			string editorRoot = null;
			string editorPath = null;
			string viewerPath = null;
			string toolsPath = null;
			string tmpPath = null;
			string dstPath = null;
			string dstPathAssets = null;
			string config_path = null;

			try
			{
				if (progressAsync != null)
					progressAsync.set(0);

				editorPath = ralveto.Utils.RegGetString(ralveto.Utils.HKEY_CURRENT_USER, "Software\\Daltalia LLC\\Evvirel4\\Editor", "Location");
				if (string.IsNullOrEmpty(editorPath))
					editorPath = ralveto.Utils.RegGetString(ralveto.Utils.HKEY_LOCAL_MACHINE, "Software\\Daltalia LLC\\Evvirel4\\Editor", "Location");
				if (string.IsNullOrEmpty(editorPath))
					return new ResultInfo(Result.ComondLocal, "Editor not found");

				// GetTempFileName creates an empty file with a unique name; the file is removed
				// and the name reused for a directory.
				tmpPath = Path.GetTempFileName();
				File.Delete(tmpPath);
				Directory.CreateDirectory(tmpPath);
				if (forOSX)
				{
					// The macOS package folder takes the zip's name without ".zip", matched
					// case-insensitively: "Demo.ZIP" gives "Demo". A name that is only ".zip"
					// (index 0) is kept as is.
					projectName = Path.GetFileName(zipPath);
					int index = projectName.LastIndexOf(".zip", StringComparison.InvariantCultureIgnoreCase);
					if (index > 0)
						projectName = projectName.Substring(0, index);

					dstPath = Path.Combine(tmpPath, projectName);
					viewerPath = Path.Combine(Path.GetDirectoryName(editorPath), "templates/mac");
				}
				else
				{
					viewerPath = ralveto.Utils.RegGetString(ralveto.Utils.HKEY_CURRENT_USER, "Software\\Daltalia LLC\\Evvirel4\\Viewer", "Location");
					if (string.IsNullOrEmpty(viewerPath))
						viewerPath = ralveto.Utils.RegGetString(ralveto.Utils.HKEY_LOCAL_MACHINE, "Software\\Daltalia LLC\\Evvirel4\\Viewer", "Location");
					if (string.IsNullOrEmpty(viewerPath))
						return new ResultInfo(Result.ComondLocal, "Viewer not found");
					// The registry holds the viewer executable path; its directory is the template
					// that gets copied.
					viewerPath = Path.GetDirectoryName(viewerPath);

					editorRoot = Path.GetDirectoryName(editorPath);
					toolsPath = Path.Combine(editorRoot, "tools");
				}

				// For macOS the package sits in a subfolder named after the zip; for Windows the
				// files sit at the temp root.
				string src_dir = forOSX ? dstPath : tmpPath;

				var resInfo = ralveto.Utils.DirectoryCopy(viewerPath, src_dir, true, null);
				if (!resInfo.IsOk)
					return resInfo;

				if (forOSX)
				{
					dstPathAssets = Path.Combine(src_dir, @"Contents\Resources\Data\StreamingAssets");
				}
				else
				{
					try
					{
						// Removes scene.vimproj from the template's StreamingAssets; a missing
						// path or other delete error is ignored.
						var c = Path.Combine(src_dir, @"Evvirel_Data\StreamingAssets\scene.vimproj");
						Directory.Delete(c, true);
					}
					catch { }


					// The two runtime DLLs are copied from the editor folder to the package root;
					// a missing file throws and fails the export.
					File.Copy(Path.Combine(editorRoot, "msvcp140.dll"), Path.Combine(tmpPath, "msvcp140.dll"));
					File.Copy(Path.Combine(editorRoot, "vcruntime140.dll"), Path.Combine(tmpPath, "vcruntime140.dll"));
					dstPathAssets = Path.Combine(src_dir, @"Evvirel_data\StreamingAssets");
				}

				if (progressAsync != null)
					progressAsync.set(0.1f);

				// The whole local project folder is copied into the package.
				resInfo = ralveto.Utils.DirectoryCopy(Path.Combine(ralveto.Utils.GlobalConfig.WorkingFolder, projectReference.FolderName), Path.Combine(dstPathAssets, @"Project"), true, null);
				if (!resInfo.IsOk)
					return resInfo;

				if (progressAsync != null)
					progressAsync.set(0.3f);

				if (exportIssues)
				{
					// Markers are copied only if the cache folder for this project exists.
					string srcMarkerCachePath = Path.Combine(FolderStorage.folder_path, projectReference.FolderName);
					if (Directory.Exists(srcMarkerCachePath))
					{
						resInfo = ralveto.Utils.DirectoryCopy(srcMarkerCachePath, Path.Combine(dstPathAssets, @".markers_cache\Project"), true, null);
						if (!resInfo.IsOk)
							return resInfo;
					}
				}

				if (progressAsync != null)
					progressAsync.set(0.5f);

				if (forOSX)
					config_path = Path.Combine(src_dir, @"Contents\Resources\Data\StreamingAssets\viewer.config");
				else
					config_path = Path.Combine(src_dir, @"Evvirel_data\StreamingAssets\viewer.config");

				string src_data;
				using (StreamReader srTmp = new StreamReader(config_path))
				src_data = srTmp.ReadToEnd();

                // ProjectToOpen may be written as an empty pair or a self-closing tag; if neither
                // is found, Replace below changes nothing.
                string conf_open_project_cmd = "<parameter name=\"ProjectToOpen\"></parameter>";
                int conf_open_project_cmd_index = src_data.IndexOf(conf_open_project_cmd);
                if (conf_open_project_cmd_index < 0)
                    conf_open_project_cmd = "<parameter name=\"ProjectToOpen\"/>";

                string conf_open_project_data;
                if (forOSX)
                    conf_open_project_data = src_data.Replace(conf_open_project_cmd, "<parameter name=\"ProjectToOpen\">${StreamingAssetsPath}/Project.vimproj</parameter>");
                else
                    conf_open_project_data = src_data.Replace(conf_open_project_cmd, "<parameter name=\"ProjectToOpen\">${CachePath}/Project.vimproj</parameter>");

                // The exported viewer config has IsBinaryConsolidated switched from false to true.
                conf_open_project_data = conf_open_project_data.Replace(@"<parameter name=""IsBinaryConsolidated"">false</parameter>", @"<parameter name=""IsBinaryConsolidated"">true</parameter>");
				File.WriteAllText(config_path, conf_open_project_data);
			}
			catch (Exception exp)
			{
				Log.Write(exp.ToString());
				try
				{
					Directory.Delete(tmpPath, true);
				}
				catch { }

				return new ResultInfo(Result.CorruptedLocal, null, exp);
			}

			try
			{
				FastZip z = new FastZip();
				// Recursive zip of the temp folder with no file filter, so the archive holds the
				// package contents without the temp folder name.
				z.CreateZip(zipPath, tmpPath, true, null);

				if (progressAsync != null)
					progressAsync.set(1);
			}
			catch (Exception exp)
			{
				Log.Write(exp.ToString());
				return new ResultInfo(Result.ComondLocal, null, exp);
			}
			finally
			{
				try
				{
					Directory.Delete(tmpPath, true);
				}
				catch { }
			}

			return ResultInfo.Ok;
		}

		/// <summary>
		/// Runs the export on the thread pool. If cancellation was requested but the export still
		/// returned Ok, the zip is deleted and the caller still receives Ok.
		/// </summary>
		public static void Prj4_RequestExportToEXE(ProjectReference projectReference, string zipPath, bool forOSX, bool exportIssues, Action<ResultInfo> answer, ProgressAsyncInterface progressAsync, bool answerInMainThread = true)
		{
			var ans = new Action<ResultInfo>((res) =>
			{
				if (answer != null)
					if (answerInMainThread == true)
						MainThreadActions.Add(() =>
						{
							answer(res);
						});
					else
						answer(res);
			});

			ThreadPool.QueueUserWorkItem((_state) =>
			{
				try
				{
					var resInfo = Prj4_ExportToEXE(projectReference, zipPath, forOSX, exportIssues, progressAsync);
					if (resInfo.IsOk && progressAsync != null && progressAsync.isCancelRequest())
					{
						try
						{
							File.Delete(zipPath);
						}
						catch { }
					}
					ans.Invoke(resInfo);
				}
				catch (Exception ex)
				{
					ans.Invoke(new ResultInfo(Result.ComondLocal, null, ex));
				}
			});
		}

		/// <summary>
		/// If the content is already on disk, answer runs at once on the calling thread with its
		/// path; cloud projects download it; local projects get an error. A null answer makes this
		/// a no-op.
		/// </summary>
		public static void Prj4_RequestContent(ralveto.Project.IContent content, ralveto.Project.ContentSubtype subtype, Action<ResultInfo, string> answer, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
		{
			if (answer == null) return;

			if (content.IsLocalExist(subtype))
			{
				string path = content.FullLocalPath(subtype);
				answer(ResultInfo.Ok, path);
			}
			else if (content.project is BelbevikProject)
				(content.project as BelbevikProject).RequestContent(content, subtype, answer, progress, numAttemps, priority);
			else
				answer(new ResultInfo(Result.ComondLocal, "RequestContent on local project"), null);
		}

		/// <summary>
		/// Checks in order: empty index is an error, then the default local path, then the local
		/// path with an empty-string second argument; only then does a cloud project request a
		/// download.
		/// </summary>
		public static void Prj4_RequestContentByIndex(ralveto.Project.IContent content, int indx, Action<ResultInfo, string> answer, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
		{
			if (answer == null) return;

            if (content.IsEmpty(indx))
            {
                answer(new ResultInfo(Result.ComondLocal, "RequestContentByIndex is empty"), null);
            }
            else if (content.IsLocalExistByIndex(indx))
			{
				string path = content.FullLocalPathByIndex(indx);
				answer(new ResultInfo(Result.NoError), path);
			}
            else if (content.IsLocalExistByIndex(indx, ""))
            {
                string path = content.FullLocalPathByIndex(indx, "");
                answer(new ResultInfo(Result.NoError), path);
            }
            else if (content.project is BelbevikProject)
                (content.project as BelbevikProject).RequestContent(content, indx, answer, progress, numAttemps, priority);
			else
				answer(new ResultInfo(Result.ComondLocal, "RequestContentByIndex on local project"), null);
		}

		/// <summary>
		/// An empty list answers Ok at once. Every item must belong to the same project instance
		/// (compared by reference), otherwise a ComondLocal error is returned without any request.
		/// </summary>
		public static void Prj4_RequestContent(List<ralveto.Project.IContent> contents, ralveto.Project.ContentSubtype subtype, Action<ResultInfo> answer, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1, Action<Project, Project.IContent, vim.ItemLocation, ResultInfo, Action<bool?>> skipRequest = null)
		{
			if (answer == null) return;

			if (contents.Count == 0)
			{
				answer(ResultInfo.Ok);
				return;
			}

			Project proj = contents[0].project;
			foreach (var content in contents)
				if (proj != content.project)
				{
					answer(new ResultInfo(Result.ComondLocal, null));
					return;
				}

			if (proj is BelbevikProject)
				(proj as BelbevikProject).RequestContent(contents, subtype, answer, progress, numAttemps, priority, skipRequest);
			else
				answer(new ResultInfo(Result.ComondLocal, null));
		}

        /// <summary>
        /// Only cloud projects can fetch all content; any other project gets a ComondLocal error.
        /// </summary>
        public static void Prj4_RequestAllContent(Project prj, Action<ResultInfo> answer, ProgressAsyncInterface progress = null, bool checkSkipCadBody = true, int numAttemps = -1, int priority = 1, Action<Project, Project.IContent, vim.ItemLocation, ResultInfo, Action<bool?>> skipRequest = null)
		{
			if (answer == null) return;

			if (prj is BelbevikProject)
				(prj as BelbevikProject).RequestAllContent(answer, progress, checkSkipCadBody, numAttemps, priority, skipRequest);
			else
				answer(new ResultInfo(Result.ComondLocal, null));
        }

        /// <summary>
        /// Same rule as above, limited to CAD content.
        /// </summary>
        public static void Prj4_RequestAllCadsContent(Project prj, Action<ResultInfo> answer, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
        {
            if (answer == null) return;

            if (prj is BelbevikProject)
                (prj as BelbevikProject).RequestAllCadsContent(answer, progress, numAttemps, priority);
            else
                answer(new ResultInfo(Result.ComondLocal, null));
        }

    }
}
