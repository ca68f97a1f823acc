/*
 * Supplies offline defaults for web requests and turns callback-based marker operations (comment
 * sync and attachment, snapshot and link downloads) into tasks that complete when their callback
 * fires. TaskExportFile builds on those wrappers. Its DoAsync starts one worker per marker, up to
 * a limit, and each worker fetches what the local cache lacks and reports to a single host loop
 * through a blocking queue. When a step fails, the worker posts a skip request and blocks on its
 * own queue until the host loop answers retry, skip or abort. After every worker ends, the markers
 * that finished well can be written to a file or BCF, and FilterPresetsAPI raises preset events
 * while logging handler exceptions instead of passing them on.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using amazon.lib;
using ralveto;

namespace vim
{
	using InnerCallback_ProjectTags = Action<ResultInfo, ProjectReference, List<string> >;
	using InnerCallback_ProcoreCreate = Action<ResultInfo, ProjectReference, string>;

	public partial class MarkerAPI
	{
		public partial class Web
		{
			/// <summary>
			/// Default implementation: no request is sent, and the callback, when given, is called
			/// at once with NoConnections and a null tag list.
			/// </summary>
			public virtual void Request_ProjectTags(ProjectReference projectReference, InnerCallback_ProjectTags answer)
			{
				if (answer != null)
				{
					answer(new ResultInfo(Result.NoConnections), projectReference, null);
				}
			}

			/// <summary>
			/// Like the other defaults, it answers NoConnections with a null string straight away
			/// and does not use subject, question, manager or the marker list.
			/// </summary>
			public virtual void Request_ProcoreCreate(ProjectReference projectReference, string subject, string question, string manager, List<string> marker_guids, InnerCallback_ProcoreCreate answer)
			{
				if (answer != null)
				{
					answer(new ResultInfo(Result.NoConnections), projectReference, null);
				}
			}

			/// <summary>
			/// Same immediate NoConnections answer with a null string; rfi_id and marker_guids are
			/// not used.
			/// </summary>
			public virtual void Request_ProcoreAttach(ProjectReference projectReference, string rfi_id, List<string> marker_guids, InnerCallback_ProcoreCreate answer)
			{
				if (answer != null)
				{
					answer(new ResultInfo(Result.NoConnections), projectReference, null);
				}
			}

			/// <summary>
			/// The listener is dropped, so this default never calls it.
			/// </summary>
			public virtual void AddWebBackgroundListener(Func<bool> listener)
			{
			}

			/// <summary>
			/// 64 * 1024 * 1024 = 67,108,864 bytes, that is 64 MiB.
			/// </summary>
			public virtual int MAX_UPLOAD_SIZE()
			{
				return 64*1024*1024;
			}
		}

		public class TaskSyncComments
		{
			MarkerAPI api;

			/// <summary>
			/// Completes only when the sync callback reports progress 100, and calls with any other
			/// value are ignored, so the task stays pending until that final report. With no open
			/// project it completes at once with UnexpectedError and no sync is started.
			/// </summary>
			public System.Threading.Tasks.Task<Res> DoAsync(Marker marker)
			{
				var tcs = new System.Threading.Tasks.TaskCompletionSource<Res>();
				if(api.projectReference == null)
				{
					tcs.SetResult(new Res() { api = api, resInfo = new ResultInfo(Result.UnexpectedError, "Project closed") });
				}
				else
				{
					api.SyncComments(marker, (ResultInfo resInfo, int pr, Marker m)=> {
						if (pr == 100)
						{
							tcs.SetResult(new Res() { api = api, resInfo = resInfo });
						}
					});
				}

				return tcs.Task;
			}

			public struct Res
			{
				public MarkerAPI api;
				public ResultInfo resInfo;
			}

			internal TaskSyncComments(MarkerAPI api) { this.api = api; }
		}

		public class TaskAttachmentDowload
		{
			MarkerAPI api;

			/// <summary>
			/// Completes with the result and local path handed to the attachment callback; small
			/// selects the reduced copy, and isCopyToTmp and progress are passed on unchanged.
			/// </summary>
			public System.Threading.Tasks.Task<Res> DoAsync(Marker marker, Marker.BaseAttachmentComment attachment, bool small, bool isCopyToTmp = false, ralveto.ProgressAsyncInterface progress = null)
			{
				var tcs = new System.Threading.Tasks.TaskCompletionSource<Res>();
				api.RequestAttachment(marker, attachment, small, (ResultInfo resInfo, string path)=> {
					tcs.SetResult(new Res() { api = api, resInfo = resInfo, path = path });
				}, isCopyToTmp, progress);

				return tcs.Task;
			}

			public struct Res
			{
				public MarkerAPI api;
				public ResultInfo resInfo;
				public string path;
			}

			internal TaskAttachmentDowload(MarkerAPI api) { this.api = api; }
		}

		public class TaskSnapshotDowload
		{
			MarkerAPI api;

			/// <summary>
			/// Task form of RequestSnapshot for the marker's own snapshot; the result carries the
			/// path plus the sub-markup text and type that the callback supplies.
			/// </summary>
			public System.Threading.Tasks.Task<Res> DoAsync(Marker marker, bool small, ralveto.ProgressAsyncInterface progress = null)
			{
				var tcs = new System.Threading.Tasks.TaskCompletionSource<Res>();
				api.RequestSnapshot(marker, small, (ResultInfo resInfo, string path, string sub_markup, int sub_markup_type) => {
					tcs.SetResult(new Res() { api = api, resInfo = resInfo, path = path, sub_markup = sub_markup, sub_markup_type = sub_markup_type });
				}, progress);

				return tcs.Task;
			}

			/// <summary>
			/// Same as the marker overload, but asks for the snapshot that belongs to the given
			/// comment.
			/// </summary>
			public System.Threading.Tasks.Task<Res> DoAsync(Marker marker, Marker.Comment comment, bool small, ralveto.ProgressAsyncInterface progress = null)
			{
				var tcs = new System.Threading.Tasks.TaskCompletionSource<Res>();
				api.RequestSnapshot(marker, comment, small, (ResultInfo resInfo, string path, string sub_markup, int sub_markup_type) => {
					tcs.SetResult(new Res() { api = api, resInfo = resInfo, path = path, sub_markup = sub_markup, sub_markup_type = sub_markup_type });
				}, progress);

				return tcs.Task;
			}

			/// <summary>
			/// Variant taking a cached SMarker.Snapshot; the export worker uses it for a diff
			/// comment's previous snapshot.
			/// </summary>
			internal System.Threading.Tasks.Task<Res> doAsync(Marker marker, SMarker.Snapshot snapshot, bool small, ralveto.ProgressAsyncInterface progress = null)
			{
				var tcs = new System.Threading.Tasks.TaskCompletionSource<Res>();
				api.requestSnapshot(marker, snapshot, small, (ResultInfo resInfo, string path, string sub_markup, int sub_markup_type) => {
					tcs.SetResult(new Res() { api = api, resInfo = resInfo, path = path, sub_markup = sub_markup, sub_markup_type = sub_markup_type });
				}, progress);

				return tcs.Task;
			}

			public struct Res
			{
				public MarkerAPI api;
				public ResultInfo resInfo;
				public string path;
				public string sub_markup;
				public int sub_markup_type;
			}

			internal TaskSnapshotDowload(MarkerAPI api) { this.api = api; }
		}

		internal class TaskZENROVEXLinkDowload
		{
			MarkerAPI api;

			/// <summary>
			/// max_size is passed on as given, with -1 as the default here; the export worker
			/// computes it in bytes.
			/// </summary>
			public System.Threading.Tasks.Task<Res> DoAsync(Marker.ZENROVEXLink link, ralveto.Project.ZENROVEXLink.FileDownloadSrc src, ralveto.ProgressAsyncInterface progress = null, long max_size = -1)
			{
				var tcs = new System.Threading.Tasks.TaskCompletionSource<Res>();
				api.RequestZENROVEXLink(link, src, (ResultInfo resInfo, string path, ralveto.Project.CDEsCache.FileExt fileExt) => {
					tcs.SetResult(new Res() { api = api, resInfo = resInfo, path = path, fileExt = fileExt });
				}, progress, max_size);

				return tcs.Task;
			}

			public struct Res
			{
				public MarkerAPI api;
				public ResultInfo resInfo;
				public string path;
				public ralveto.Project.CDEsCache.FileExt fileExt;
			}

			internal TaskZENROVEXLinkDowload(MarkerAPI api) { this.api = api; }
		}

		public class TaskExportFile
		{
			MarkerAPI api;
			/// <summary>
			/// Stays null unless DoAsync is called with loadFullCache. While it is null, closed
			/// markers are not skipped and no links are fetched.
			/// </summary>
			LoadFullCahceAndGCSettings loadFullCacheSettings = null;
			/// <summary>
			/// Caller-supplied prompt that receives the failed operation and its result, and
			/// answers through the given action: true to skip, null to retry, false to abort.
			/// </summary>
			Action<MarkerAPI, Operation, ResultInfo, Action<bool?>> requestSkip;
			ralveto.ProgressAsyncInterface progress;

			public struct Operation
			{
				public enum Code
				{
					SyncComments,
					Snapshot,
					SnapshotSmall,
					ZENROVEXLink,
					Attachment,
					AttachmentSmall,
				};
				public Code code;

				public Marker marker;
				public Marker.Comment comment;
				public Marker.ZENROVEXLink zenrovex_link;
			};

			/// <summary>
			/// Message passed between a worker and the host loop. src is the worker's private
			/// queue, where the host puts the answered RequestSkip item back.
			/// </summary>
			class QueueItem
			{
				public enum Op
				{
					End,
					UserCancel,
					RequestSkip,
					AnswerSkip
				};
				public Op op;

				public Operation operation;
				public ResultInfo resInfo;
				public bool? skip = null;

				public BlockingCollection<QueueItem> src;
			};

			/// <summary>
			/// Runs on a worker for one marker. It syncs comments when they are stale, then
			/// downloads the small and original snapshots, links and comment files that the cache
			/// lacks. Each exit path posts an End item to hostQueue, and that End is what lets the
			/// host loop count this worker as finished.
			/// </summary>
			private async System.Threading.Tasks.Task markerDownloadAsync(Marker m, BlockingCollection<QueueItem> hostQueue, ralveto.ProgressAsyncInterface progress)
			{
				using (BlockingCollection<QueueItem> queue = new BlockingCollection<QueueItem>())
				{
					// Polled before each download. On cancel it posts End with UserCancel and
					// returns false, so the caller returns at once. Otherwise it reports the stage
					// value: 0 for sync, 0.1 for the small snapshot, 0.2 for the original, 0.3 for
					// links, 0.6 for comment files and 1 when done.
					Func<float, bool> checkProgress = (value) =>
					{
						if (progress.isCancelRequest())
						{
							hostQueue.Add(new QueueItem() { op = QueueItem.Op.End, operation = new Operation() { marker = m }, resInfo = new ResultInfo(Result.UserCancel), src = queue });
							return false;
						}
						else
						{
							progress.set(value);
							return true;
						}
					};
					// Returns true on success. On failure it posts a RequestSkip and blocks this
					// thread on queue.Take until the host replies: null retries the step, true
					// skips it and goes on, and false aborts, with the same item reposted as End
					// carrying the failure.
					Func<Operation.Code, Marker.Comment, ResultInfo, Marker.ZENROVEXLink, bool?> check = (Operation.Code code, Marker.Comment comment, ResultInfo resInfo, Marker.ZENROVEXLink zenrovex_link) =>
					{
						if (!resInfo.IsOk)
						{
							var item = new QueueItem() { op = QueueItem.Op.RequestSkip, operation = new Operation() { code = code, marker = m, comment = comment, zenrovex_link = zenrovex_link }, resInfo = resInfo, src = queue };
							hostQueue.Add(item);
							var answer = queue.Take();
							if (answer.skip == false)
							{
								item.op = QueueItem.Op.End;
								hostQueue.Add(item);
								return false;
							}
							return answer.skip;
						}
						return true;
					};

					// Обновление комментариев в таре
					if (m.LastRequestOrderComments < m.LastOrderComments)
					{
						// Comments are synced only when the last requested order is behind the
						// marker's latest order, and the loop repeats while the host answers retry
						// (null).
						bool? skip = null;
						while (skip == null)
						{
							if (!checkProgress(0)) return;
							TaskSyncComments.Res res = await api.NewTaskSyncComments().DoAsync(m);
							skip = check(Operation.Code.SyncComments, null, res.resInfo, null);
							// check has already posted End when it returns false, so returning
							// here must not post another.
							if (skip != null && skip == false) return;
						}
					}

					// Closed markers skip all content when the full-cache settings exclude closed
					// issues, but they still get the comment sync and an Ok End.
					bool skipContent = false;
					if (loadFullCacheSettings != null
						&& !loadFullCacheSettings.LoadClosedIssuesContent
						&& m.Status == Marker.StatusEnum.Closed
						)
						skipContent = true;

					if (!skipContent)
					{
						// получить снэпшоты
						if (m.snapshot != null && !string.IsNullOrEmpty(m.snapshot.Links.Small))
						{
							bool? skip = null;
							SMarker s = api.getCache().Get(m.GUID);
							// Downloads only when the marker is missing from the cache or the
							// cache has no small snapshot file for it.
							if (s == null || !api.getCache().GetSnapshotFile(s, true, out string full_path))
							{
								while (skip == null)
								{
									if (!checkProgress(0.1f)) return;
									TaskSnapshotDowload.Res res = await api.NewTaskSnapshotDowload().DoAsync(m, true, progress);
									skip = check(Operation.Code.SnapshotSmall, null, res.resInfo, null);
									if (skip != null && skip == false) return;
								}
							}
						}
						if (m.snapshot != null && !string.IsNullOrEmpty(m.snapshot.Links.Original))
						{
							bool? skip = null;
							SMarker s = api.getCache().Get(m.GUID);
							// Same cache test, for the original-size snapshot.
							if (s == null || !api.getCache().GetSnapshotFile(s, false, out string full_path))
							{
								while (skip == null)
								{
									if (!checkProgress(0.2f)) return;
									TaskSnapshotDowload.Res res = await api.NewTaskSnapshotDowload().DoAsync(m, false, progress);
									skip = check(Operation.Code.Snapshot, null, res.resInfo, null);
									if (skip != null && skip == false) return;
								}
							}
						}

						// получить zenrovex-линки
						if (loadFullCacheSettings != null
							&& loadFullCacheSettings.zenrovex.IssueFilter != LoadFullCahceAndGCSettings.ZENROVEXSettings.Filter.None
							)
						{
							// OnlyOpenIssues limits link downloads to markers that are not closed;
							// any other filter except None downloads links for every marker.
							bool download_zenrovex = true;
							if (loadFullCacheSettings.zenrovex.IssueFilter == LoadFullCahceAndGCSettings.ZENROVEXSettings.Filter.OnlyOpenIssues)
								download_zenrovex = m.Status != Marker.StatusEnum.Closed;

							if (download_zenrovex
								&& m.zenrovex_links != null
								&& m.zenrovex_links.items != null
								&& m.zenrovex_links.items.Count > 0
								)
							{
								// Iterates over a copy, so changes to the marker's link list
								// during the awaits do not affect this loop.
								List<Marker.ZENROVEXLink> items = new List<Marker.ZENROVEXLink>(m.zenrovex_links.items);
								for (int i = 0; i < items.Count; i++)
								{
									bool? skip = null;
									while (skip == null)
									{
										if (!checkProgress(0.3f)) return;
										// The megabyte limit is widened to long before
										// multiplying, so large values do not overflow int. A
										// limit of 10 gives 10 * 1024 * 1024 = 10,485,760 bytes.
										TaskZENROVEXLinkDowload.Res res = await api.NewTaskZENROVEXLinkDowload().DoAsync(items[i], ralveto.Project.ZENROVEXLink.FileDownloadSrc.Sync, progress, loadFullCacheSettings.zenrovex.IssueMaxFileSizeMB * 1024L * 1024L);
										skip = check(Operation.Code.ZENROVEXLink, null, res.resInfo, items[i]);
										if (skip != null && skip == false) return;
									}
								}
							}
						}

						// получить фото и съемки комментариев
						if (m.orderComments != null && m.orderComments.Count > 0)
						{
							// Copy of the comment list, for the same reason as the link list
							// above.
							List<Marker.Comment> comments = new List<Marker.Comment>(m.orderComments);
							for (int i = 0; i < comments.Count; i++)
							{
								Marker.Comment c = comments[i];
								if (c is Marker.BaseAttachmentComment)
								{
									Marker.BaseAttachmentComment ac = (c as Marker.BaseAttachmentComment);
									if (!string.IsNullOrEmpty(ac.Links.Small))
									{
										bool? skip = null;
										SMarker s = api.getCache().Get(m.GUID);
										// ac.create() builds the cache form of the comment so the
										// cache can be asked whether this attachment's file
										// already exists.
										SMarker.Comment sc = ac.create();
										if (s == null || !api.getCache().GetAttachmentFile(s, sc, true, out string full_path))
										{
											while (skip == null)
											{
												if (!checkProgress(0.6f)) return;
												TaskAttachmentDowload.Res res = await api.NewTaskAttachmentDowload().DoAsync(m, ac, true, false, progress);
												skip = check(Operation.Code.AttachmentSmall, c, res.resInfo, null);
												if (skip != null && skip == false) return;
											}
										}
									}
									if (!string.IsNullOrEmpty(ac.Links.Original))
									{
										bool? skip = null;
										SMarker s = api.getCache().Get(m.GUID);
										SMarker.Comment sc = ac.create();
										if (s == null || !api.getCache().GetAttachmentFile(s, sc, false, out string full_path))
										{
											while (skip == null)
											{
												if (!checkProgress(0.6f)) return;
												TaskAttachmentDowload.Res res = await api.NewTaskAttachmentDowload().DoAsync(m, ac, false, false, progress);
												skip = check(Operation.Code.Attachment, c, res.resInfo, null);
												if (skip != null && skip == false) return;
											}
										}
									}
								}
								else
									if (c is Marker.DiffComment)
								{
									Marker.DiffComment dc = (c as Marker.DiffComment);
									// A diff comment needs the previous snapshot, small and then
									// original, and each is fetched only when the cache lacks it.
									if (dc.Prev != null && dc.Prev.snapshot != null)
									{
										bool? skip = null;
										SMarker s = Marker.api.getCache().Get(m.GUID);
										string full_path;
										if (s == null || !api.getCache().GetSnapshotFile(s, dc.Prev.snapshot.create(), true, out full_path))
										{
											while (skip == null)
											{
												if (!checkProgress(0.6f)) return;
												TaskSnapshotDowload.Res res = await api.NewTaskSnapshotDowload().doAsync(m, dc.Prev.snapshot.create(), true, progress);
												skip = check(Operation.Code.SnapshotSmall, c, res.resInfo, null);
												if (skip != null && skip == false) return;
											}
										}
										{
											// skip is reset so the original-size loop runs after
											// the small one has finished; s is reused from the
											// lookup above.
											skip = null;
											if (s == null || !api.getCache().GetSnapshotFile(s, dc.Prev.snapshot.create(), false, out full_path))
											{
												while (skip == null)
												{
													if (!checkProgress(0.6f)) return;
													TaskSnapshotDowload.Res res = await api.NewTaskSnapshotDowload().doAsync(m, dc.Prev.snapshot.create(), false, progress);
													skip = check(Operation.Code.Snapshot, c, res.resInfo, null);
													if (skip != null && skip == false) return;
												}
											}
										}
									}
								}
							}
						}
						// Final progress check: a cancel requested during the last step ends the
						// marker with UserCancel instead of Ok.
						if (!checkProgress(1)) return;
					}
					// Reached when the content is done or skipped. Markers whose failed steps were
					// skipped also end here with Ok, so they count as ok and still appear in
					// err_markers.
					hostQueue.Add(new QueueItem() { op = QueueItem.Op.End, operation = new Operation() { marker = m }, resInfo = ResultInfo.Ok });
				}
			}

			/// <summary>
			/// Finalises task_res. A failure while a cancel is requested is reported as UserCancel,
			/// and progress is marked ended and full. err_markers lists the markers with at least
			/// one skipped step, or is an empty list when there are none.
			/// </summary>
			void doAnswer(ResultInfo resInfo)
			{
				if (progress != null)
				{
					if (progress.isCancelRequest() && !resInfo.IsOk)
					{
						resInfo = new ResultInfo(Result.UserCancel);
					}
					progress.TaskEnded = true;
					progress.set(1);
				}
				task_res = new Res() { api = api, resInfo = resInfo };
				if (errMap.Count > 0)
				{
					List<Marker> markers = new List<Marker>(errMap.Count);
					foreach (var kvp in errMap)
						markers.Add(kvp.Value);
					task_res.err_markers = markers;
				}
				else
				{
					task_res.err_markers = new List<Marker>(0);
				}
			}

			Res task_res = new Res();
			List<Marker> markers_ok = new List<Marker>();
			/// <summary>
			/// Keyed by marker GUID, so a marker with several skipped steps is listed once in
			/// err_markers.
			/// </summary>
			Dictionary<Guid, Marker> errMap = new Dictionary<Guid, Marker>();

			public struct Res
			{
				public MarkerAPI api;
				public ResultInfo resInfo;
				public List<Marker> err_markers;
			}

			object tcs_access = new object();
			/// <summary>
			/// The skip prompt now waiting for an answer, guarded by tcs_access together with
			/// cancel_request.
			/// </summary>
			System.Threading.Tasks.TaskCompletionSource<bool?> tcs_current;
			bool cancel_request = false;

			/// <summary>
			/// Wraps requestSkip as a task, and after a cancel request it answers false at once.
			/// The answer callback completes the task only while it is still tcs_current, so a
			/// reply that arrives after the cancel has already completed it with false is dropped.
			/// </summary>
			System.Threading.Tasks.Task<bool?> requestSkipAsync(Operation operation, ResultInfo resInfo)
			{
				var tcs = new System.Threading.Tasks.TaskCompletionSource<bool?>();
				lock (tcs_access)
				{
					if (cancel_request)
					{
						tcs.SetResult(false);
						return tcs.Task;
					}
					tcs_current = tcs;
				}
				requestSkip(api, operation, resInfo, (bool? skip)=>
				{
					lock (tcs_access)
					{
						if (tcs_current == tcs)
						{
							tcs_current = null;
							tcs.TrySetResult(skip);
						}
					}
				});
				return tcs.Task;
			}

			/// <summary>
			/// Needs an enabled API with a current project, otherwise it returns UnexpectedError.
			/// With no markers given it uses all loaded ones, and an empty set returns Ok without
			/// work. Downloads happen only for cloud projects with marker web operations enabled;
			/// otherwise every marker counts as ok and goes straight to export.
			/// </summary>
			public async System.Threading.Tasks.Task<Res> DoAsync(List<Marker> markers = null, bool asBCF = false, bool asUpdateBCF = false, bool loadFullCache = false, string file_name = null, Action<MarkerAPI, Operation, ResultInfo, Action<bool?>> _requestSkip = null, ralveto.ProgressAsyncInterface _progress = null)
			{
				requestSkip = _requestSkip;
				progress = _progress;

				if ( !api.IsEnable() || api.CurrentProjectReference() == null )
				{
					doAnswer(new ResultInfo(Result.UnexpectedError));
					return task_res;
				}

				// The caller's list is copied so later changes to it do not affect this run.
				if (markers != null)
					markers = new List<Marker>(markers);
				else
					api.GetAllLoaded(out markers);

				if (markers.Count == 0)
				{
					doAnswer(ResultInfo.Ok);
					return task_res;
				}

				if (loadFullCache)
					loadFullCacheSettings = WorkingFolderDB.ReadLoadFullCahceAndGCSettings();

				task_res.resInfo = ResultInfo.Ok;

				if (api.CurrentProjectReference().IsCloudProject() && api.GetWebAPI().MarkerWebOperationEnabled())
				{
					// Half the default connection limit, never below 1. A limit of 10 allows 5
					// concurrent markers, while a limit of 1 gives 0, which is raised to 1.
					int maxItems = System.Net.ServicePointManager.DefaultConnectionLimit / 2;
					if (maxItems < 1) maxItems = 1;

					int active = 0;
					int processed = 0;
					int next = 0;

					bool ending = false;

					List<ProgressAsync> items_progress = new List<ProgressAsync>();
					// Stops new workers from starting and requests cancellation on each worker's
					// progress object. Running workers still post End, so the loop keeps draining
					// until active reaches 0.
					Action cancelAll = () => {
						ending = true;
						foreach (var pr in items_progress)
						{
							pr.CancelRequest();
						}
					};

					using (BlockingCollection<QueueItem> hostQueue = new BlockingCollection<QueueItem>())
					{
						if (progress != null)
						{
							// The listener sets cancel_request and completes any pending skip
							// prompt with false, so a blocked worker gets an abort. The Add is
							// wrapped because the listener may fire after hostQueue is disposed,
							// when Add throws.
							progress.AddCancelRequestListener(()=>
							{
								lock (tcs_access)
								{
									cancel_request = true;
									if (tcs_current != null)
									{
										tcs_current.TrySetResult(false);
										tcs_current = null;
									}
								}
								try
								{
									hostQueue.Add(new QueueItem() { op = QueueItem.Op.UserCancel });
								}
								catch { }
							});
							progress.set(0);
						}

						//запускаем задачи
						while (true)
						{
							// Tops up the running workers to maxItems before waiting for the next
							// message.
							while (!ending && active < maxItems && next < markers.Count)
							{
								ProgressAsync pr = new ProgressAsync(null, false);
								items_progress.Add(pr);
								{
									Marker m = markers[next]; // нужно, чтобы не попало в замыкание
									System.Threading.Tasks.Task.Run(async () => {
										try
										{
											await markerDownloadAsync(m, hostQueue, pr);
										}
										catch (Exception ex)
										{
											Log.Write("{0}", ex.ToString());
											hostQueue.Add(new QueueItem() { op = QueueItem.Op.End, operation = new Operation() { marker = m }, resInfo = new ResultInfo(Result.UnexpectedError) });
										}
									});
								}
								next++;
								active++;
							}

							// The only way out of the loop: no worker is running and none is left
							// to start, either because all markers were started or because ending
							// was set.
							if (active == 0)
							{
								break;
							}

							// Blocks this thread until a worker or the cancel listener posts a
							// message.
							var msg = hostQueue.Take();
							switch (msg.op)
							{
								case QueueItem.Op.End:
									active--;
									processed++;
									// Only the first failure is kept. It becomes the overall
									// result and cancels the rest, after which results are ignored
									// and markers_ok stops growing. Progress counts finished
									// markers, so 3 of 12 gives 0.25.
									if (task_res.resInfo.IsOk)
									{
										if (!msg.resInfo.IsOk)
										{
											task_res.resInfo = msg.resInfo;
											cancelAll();
										}
										else
										{
											markers_ok.Add(msg.operation.marker);
										}
									}
									if (progress != null)
										progress.set(1.0f * processed / markers.Count);
									break;
								case QueueItem.Op.UserCancel:
									// A cancel after an earlier failure keeps that failure as the
									// result.
									if (task_res.resInfo.IsOk)
									{
										task_res.resInfo = new ResultInfo(Result.UserCancel);
										cancelAll();
									}
									break;
								case QueueItem.Op.RequestSkip:
									{
										if (requestSkip != null)
										{
											// The host loop awaits the caller's answer here, so
											// other workers' messages wait in the queue meanwhile.
											// QueueItem is a class, so setting item.skip also sets
											// msg.skip.
											bool? skip = await requestSkipAsync(msg.operation, msg.resInfo);
											QueueItem item = msg;
											item.skip = skip;
										}
										else
										{
											// With no skip callback, missing or forbidden
											// snapshots and attachments are skipped, and every
											// other failure aborts the run.
											switch (msg.operation.code)
											{
												case Operation.Code.Snapshot:
												case Operation.Code.SnapshotSmall:
												case Operation.Code.Attachment:
												case Operation.Code.AttachmentSmall:
													{
														if(msg.resInfo.res == Result.MissingObject || msg.resInfo.res == Result.Forbidden)
														{
															msg.skip = true;
														}
														else
														{
															msg.skip = false;
														}
													}
													break;
												default:
													msg.skip = false;
													break;
											}
										}
										// Retry (null) and abort (false) are not recorded; only a
										// skipped step adds the marker.
										if (msg.skip ?? false)
										{
											if (!errMap.ContainsKey(msg.operation.marker.GUID))
												errMap.Add(msg.operation.marker.GUID, msg.operation.marker);
										}

										// Hands the answer back to the worker blocked in check.
										msg.src.Add(msg);
									}
									break;
							}
						}
					}
				}
				else
				{
					// Without downloads, every marker counts as ok for export.
					markers_ok = markers;
				}

				// запись в дамп
				if (task_res.resInfo.IsOk
					&& !string.IsNullOrEmpty(file_name)
					&& markers_ok.Count > 0
					)
				{
					// Export runs only on overall success with a target file and at least one ok
					// marker. A false return from either export becomes IOError.
					bool res;
					if (!string.IsNullOrEmpty(file_name))
					{
						if (asBCF)
							res = api.ExportToBCF(markers_ok, file_name, asUpdateBCF);
						else
							res = api.Export(markers_ok, file_name);
					}
					else
						res = true;
					if(!res)
						task_res.resInfo = new ResultInfo(Result.IOError);
				}

				// The final result goes through doAnswer, which also fills err_markers.
				doAnswer(task_res.resInfo);

				return task_res;
			}

			internal TaskExportFile(MarkerAPI api) { this.api = api; }
		}

		// Filter Presets
		public partial class FilterPresetsAPI
		{
			MarkerAPI THIS;

			public event Action OnSynced;
			public event Action<List<MarkerFilterPreset>> OnAdded;
			public event Action<List<MarkerFilterPreset>> OnDeleted;
			public event Action<List<MarkerFilterPresetChanges>> OnChanged;
			public event Action OnReordered;

			/// <summary>
			/// Raises OnSynced unless events are disabled on the owning API; handler exceptions are
			/// logged and swallowed.
			/// </summary>
			void sendSynced()
			{
				if (!THIS.enable_events || OnSynced == null)
					return;
				try
				{
					OnSynced();
				}
				catch (Exception ex)
				{
					Log.Write("{0}", ex.ToString());
				}
			}

			/// <summary>
			/// Delete codes go to OnDeleted and every other code goes to OnAdded. Like sendSynced,
			/// it respects enable_events and logs handler exceptions.
			/// </summary>
			void sendEvent(MarkerFilterPresetOperation.Code code, List<MarkerFilterPreset> list)
			{
				Action<List<MarkerFilterPreset>> to_call = OnAdded;
				if (code == MarkerFilterPresetOperation.Code.Delete)
					to_call = OnDeleted;
				if (!THIS.enable_events || to_call == null)
					return;
				try
				{
					to_call(list);
				}
				catch (Exception ex)
				{
					Log.Write("{0}", ex.ToString());
				}
			}

			bool syncList_execute = false;
			bool syncList_executed = false;
			List<MarkerFilterPresetOperation> cacheOpInExecSyncList;

			MarkerFilterPresetOperation upload_op = null;
		}
	}

}
