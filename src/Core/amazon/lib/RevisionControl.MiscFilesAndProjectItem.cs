/*
 * Runs cloud operations on a project's misc files (viewpoints, screenshots, tracks and sheets) and
 * keeps local lists and project metadata in step with the cloud. MiscFileOperationExec checks
 * login, connection and project access, then turns an SMiscFileOperation into web requests, writes
 * any results back into the operation's out fields and reports through the answer callback.
 * Work_GetMiscFilesList is a queued worker whose update steps fill the shared list for one file
 * type from loaded items, then poll an asynchronous cloud fetch and merge its new items.
 * ProjectItem keeps a project's cloud-side and cache-side metadata and merges updates from either
 * side, choosing title and preview link by whether they were edited locally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;
using amazon.lib.WebStorage;
using User = amazon.lib.WebStorage.User;
using vim;
using ralveto;
using ralveto.db;
using LitJson;
using ICSharpCode.SharpZipLib.Zip;
using System.Runtime.CompilerServices;


namespace amazon.lib
{
	public static partial class RevisionControl
	{
		public partial class MiscFilesWeb : vim.MiscFilesAPI.Web {
			/// <summary>
			/// The whole body runs inside Try, and answer gets only the resulting code plus op; any
			/// data the caller needs comes back through op.out_marker or op.out_items, which the
			/// branches below fill in. The callback is called on the same thread once Try returns.
			/// </summary>
			public override void MiscFileOperationExec (SMiscFileOperation op, Action<Result, SMiscFileOperation> answer)
			{
				var res = Try(() => {
					// Starts as ErrorUnknown, so a branch that neither makes a request nor sets
					// info.res reports an unknown error.
					var info = new ResultInfo(Result.ErrorUnknown);
					{
						// Code.None does nothing for every file type except viewpoints, where it
						// is handled like an edit further down.
						if (op.code == SMiscFileOperation.Code.None && op.fileType != Project.FileType.Viewpoint) {
							return new ResultInfo (Result.None);
						}

						// No bucket name means the project has no cloud counterpart, so the
						// operation counts as done and nothing is sent.
						if (String.IsNullOrEmpty(op.projectReference.BucketName)) {
							info.res = Result.None;

						} else if (!UserInfo.IsLogin) {
							info.res = Result.ErrorOffline;
						
						} else if (!Web.LastConnected || (!(op.project is BelbevikProject) && 
							(op.fileType == Project.FileType.Track || op.fileType == Project.FileType.Sheet 
							|| (op.fileType == Project.FileType.Screenshot && op.code == SMiscFileOperation.Code.SetHomeViewpoint))))
						{
							// Reached when there is no connection, or when a project that is not a
							// BelbevikProject asks for tracks, sheets or a home-view screenshot;
							// those cases report offline even while connected.
							info.res = Result.ErrorOffline;
						
						} else {
							//common checks is for online only
							BelbevikProjectInfo prpInfo;
							// The header is fetched first so that a failing request or lost access
							// stops every file type before any change is sent.
							info = BelbevikProject.GetHeader(op.projectReference, out prpInfo);
							
							if (info.res != Result.None)
								return info;
							
							if (prpInfo.accessLevel == UserHelper.NoAccessValue) {
								return new ResultInfo(Result.ErrorCloudLostAccess);//no access - no items
							}

							//let's parse files by type
							switch (op.fileType)
							{
							case Project.FileType.Viewpoint:
								{
									// New, batch-remove and batch-edit read op.in_items, so a null
									// list is rejected before any request is made.
									var is_null_data = (op.code == SMiscFileOperation.Code.ViewpointNew || op.code == SMiscFileOperation.Code.ViewpointRemoveBatch || op.code == SMiscFileOperation.Code.ViewpointEditBatch) && op.in_items == null;
									// Only the codes left after these exclusions (None,
									// ViewpointEdit and unexpected codes) need
									// in_marker.viewpoint, so a missing viewpoint fails only for
									// them.
									var _is_null = (op.in_marker == null || op.in_marker.viewpoint == null)
										&& op.code != SMiscFileOperation.Code.Request
										&& op.code != SMiscFileOperation.Code.ViewpointGetChanges
										&& op.code != SMiscFileOperation.Code.Remove
										&& op.code != SMiscFileOperation.Code.SetHomeViewpoint
										&& op.code != SMiscFileOperation.Code.ViewpointNew
										&& op.code != SMiscFileOperation.Code.ViewpointRemoveBatch
										&& op.code != SMiscFileOperation.Code.ViewpointEditBatch
										;
									
									if (_is_null || is_null_data) {
										Log.Write("FAILED : {0} : null data", op);
										info.res = Result.ErrorUnexpected;
										return info;//exit operation if data is invalid
									}

									switch (op.code) {
									case SMiscFileOperation.Code.None:
									case SMiscFileOperation.Code.ViewpointEdit:
									case SMiscFileOperation.Code.ViewpointNew:
									case SMiscFileOperation.Code.ViewpointEditBatch:
										// One helper covers single and batch add/edit; which one
										// happens depends on op.code inside addOrChangeViewpoint.
										info = addOrChangeViewpoint (op);
										break;

									case SMiscFileOperation.Code.ViewpointGetChanges: {
											// A negative belbevik_id means the viewpoint was never
											// stored in the cloud, so there are no server changes
											// to fetch.
											if (op.in_marker.belbevik_id >= 0) {
												JsonData js = Web.Request (Web.Methods.viewpointGetChanges, out info, 
													new[] { Web.VIEWPOINT_ID_TAG, "" + op.in_marker.belbevik_id }
												);
												if (info.res != Result.None)
													break;
												int id;
												// The id output of parseViewpoint is not used here;
												// only the parsed viewpoint is returned to the
												// caller in out_marker.
												SViewPoint point = parseViewpoint (js, out id);
												op.out_marker = new SMiscFileItem (){ type = SMiscFileItem.TypeEnum.Viewpoint, viewpoint = point };
											} else {
												// Unlike Remove, asking for changes of a viewpoint
												// that is not stored in the cloud counts as an
												// error.
												info.res = Result.ErrorUnknown;
											}
											break;
										}
									case SMiscFileOperation.Code.Remove: {
											// Removing a viewpoint that was never uploaded
											// (negative id) succeeds without contacting the
											// server.
											if (op.in_marker.belbevik_id >= 0)
												Web.Request (Web.Methods.viewpointRemove, out info, 
													new[] { Web.VIEWPOINT_ID_TAG, "" + op.in_marker.belbevik_id }
												);
											else info.res = Result.None;
											break;
										}
									case SMiscFileOperation.Code.ViewpointRemoveBatch: {
											//here we collects ids for removing
											JsonData ids = new JsonData();
											foreach (var item in op.in_items) {
												if (item.belbevik_id >= 0) {
													ids.Add (item.belbevik_id);
												}
											}											
											
											
											// A fresh JsonData has type None until the first Add
											// makes it an array, so the type is checked before
											// Count; with no uploadable ids the batch succeeds
											// without a request.
											if (ids.GetJsonType () != JsonType.None && ids.Count > 0) {
												JsonData js = Web.Request (Web.Methods.viewpointRemoveBatch, out info, 
													new[] { "project_id", op.projectReference.BucketName, "viewpoints",  JsonMapper.ToJson(ids) }
												);
											
												//parse items statuses
												if (info.res != Result.None)
													break;
												// The response holds one status per viewpoint;
												// parseViewpointBatchResult maps them back onto op
												// and gives the overall result.
												info = parseViewpointBatchResult(js, op);
											} else {
												info.res = Result.None;
											}
											break;
										}
									case SMiscFileOperation.Code.Request: {
											// Fills the viewpoint list, then reads the header
											// again; out_marker.belbevik_id here carries the
											// project's viewpoint counter from that header, not
											// the id of a viewpoint.
											JsonData js = Web.Request (Web.Methods.viewpointList, out info, 
												new[] { "project_id", op.projectReference.BucketName }
											);

											if (info.res != Result.None)
												break;
											//viewpoints list
											getViews (op, js);

											//we should got recent server changes count - let's get it
											BelbevikProjectInfo prj_info;
											info = BelbevikProject.GetHeader(op.projectReference, out prj_info);
											
											if (info.res != Result.None)
												break;

											op.out_marker = new SMiscFileItem{ belbevik_id = prj_info.viewpoint };
											break;
										}
									case SMiscFileOperation.Code.SetHomeViewpoint: {
											//if no viewpoint is created - create it, then set home viewpoint
											if (op.in_marker.belbevik_id < 0) {
												// A viewpoint that is neither uploaded nor given as
												// data cannot become the home view.
												if (op.in_marker.viewpoint == null) {
													info.res = Result.ErrorUnexpected;
												}

												// The assignment inside the condition runs only when
												// info is still None; addOrChangeViewpoint is
												// expected to fill in op.in_marker.belbevik_id, which
												// the next step uses.
												if (info.res != Result.None || (info = addOrChangeViewpoint (op)).res != Result.None) {
													Log.Write("FAILED Send SetHomeViewpoint : no belbevik_id ({0})", op.in_marker.Title);
													break;
												}
											}

											// At this point belbevik_id refers to a stored
											// viewpoint, either given by the caller or just
											// created above.
											info = RevisionControl.changeHomeViewpoint (op.projectReference, "" + op.in_marker.belbevik_id);
											break;
										}
									default:
										// ErrorMessage is set as well as the code so the caller
										// can show which operation was not understood.
										RevisionControl.ErrorMessage = string.Format ("Unexpected SMiscFileOperation.Code {0}", op);
										info.res = Result.ErrorUnexpected;
										break;
									}
									break;
								}
							case Project.FileType.Screenshot:
								{
									switch (op.code) {
									case SMiscFileOperation.Code.Remove: {
											// As with viewpoints, a screenshot with a negative id
											// was never uploaded and removing it is a no-op
											// success.
											if (op.in_marker.belbevik_id >= 0)
												Web.Request (Web.Methods.screenShotRemove, out info, new[] { Web.SCREENSHOT_ID_TAG, "" + op.in_marker.belbevik_id });
											else
												info.res = Result.None;
											break;
										}
									case SMiscFileOperation.Code.Request: {
											JsonData js = Web.Request (Web.Methods.screenShotList, out info, 
												new[] { Web.PROJECT_ID_TAG, op.projectReference.BucketName }
											);
											if (info.res == Result.None) {
												op.out_items = new List<SMiscFileItem> ();

												// Builds one item per server screenshot; the whole
												// list replaces op.out_items only when the request
												// succeeded.
												foreach(JsonData jd in js) {
													var title = (string) jd["title"];
													// Screenshots that serve as the project preview
													// image are not listed as user screenshots.
													if(BelbevikProject.isProjectPreviewTitle(title))
														continue;
													var urls = jd["url"];
													DateTime created = default(DateTime);
													JsonData jCreatd;
													
													// A missing "created" field leaves
													// default(DateTime).
													if(jd.TryGetValue("created", out jCreatd))
														created = getDate(jCreatd);
													// The Id is derived from a 64-bit hash of the
													// small-image URL, written low byte first into the
													// last eight bytes of a Guid whose other fields are
													// zero. For hash 0x0102030405060708 the bytes are
													// 08,07,…,01 and the Id is
													// "00000000-0000-0000-0807-060504030201", so the
													// same URL always gives the same Id.
													var ulongId = Hash.Long((string)urls["small"]);
													byte[] guidAsBytes = new byte[8];
													for(int i = 0; i < guidAsBytes.Length; ++i){
														guidAsBytes[i] = (byte)ulongId;
														ulongId >>= 8;
													}
													var guid = new Guid(0, 0, 0, guidAsBytes);
													var sms = new SMiscFileItem{
														Id = guid.ToString(),
														belbevik_id = jd["id"].GetInt(),
														Title = title,
														previewImageLink = (string)urls["small"],
														fullImageLink = (string)urls["original"],
														created = created
													};
													op.out_items.Add(sms);
												}
											}
											break;
										}case SMiscFileOperation.Code.SetHomeViewpoint: {
											// The offline check above guarantees this branch runs
											// only for a BelbevikProject, so serv is not null here.
											var serv = op.project as BelbevikProject;
											// Uploads a screenshot of the current scene as the
											// home view; the code it returns becomes the
											// operation's result.
											info.res = serv.putSceneScreenshot();
											break;
										}
									default:
										info.res = Result.ErrorUnexpected;
										break;
									}
									break;
								}
							case Project.FileType.Track:
							case Project.FileType.Sheet:
								{

									User user;
									// The user is looked up for this project's bucket; only
									// results ordered below Result.None abort, so other non-None
									// codes still go on.
									Result res = User.GetUser(null, out user, true, op.projectReference.BucketName);
									
									if (res < Result.None) {
										info.res = res;
										break;
									}
									Log.StartCounting ();
									// ProcessExisting runs the lambda for this user and project
									// with an S3 connection, and the ResultInfo the lambda returns
									// becomes info.
									info = ClientFactory.ProcessExisting (user, op.project as BelbevikProject, () => {
										switch (op.code) {
										case SMiscFileOperation.Code.Remove: {
												// Remove works for both tracks and sheets;
												// RemovePack below is accepted only for sheets, and
												// any other combination gives ErrorUncorrectData.
												if (op.fileType == Project.FileType.Track)
													return deleteTracks (op);
												if (op.fileType == Project.FileType.Sheet)
													return deleteSheets (op);
												return new ResultInfo (Result.ErrorUncorrectData);
											}
										case SMiscFileOperation.Code.RemovePack: {
												if (op.fileType == Project.FileType.Sheet)
													return deleteSheets (op);
												return new ResultInfo (Result.ErrorUncorrectData);
											}
										case SMiscFileOperation.Code.Request:
											// On failure the detail text from
											// TrackOrSheetsGetChanges is also published as
											// ErrorMessage.
											var res_inf = TrackOrSheetsGetChanges (op);
											if(res_inf.res != Result.None)
												RevisionControl.ErrorMessage = res_inf.info;
											return res_inf;
										default:
											RevisionControl.ErrorMessage = string.Format ("Unexpected SMiscFileOperation.Code {0}", op);
											return new ResultInfo (Result.ErrorUnexpected, RevisionControl.ErrorMessage);
										}
									}, ClientFactory.ProcessFlags.ConnectS3, true, null, op + "");
								}
								break;
							default:
								Log.Write("MiscFileOperationExec : unexpected op type: '{0}'", op);
								// An unknown file type is logged but reported as success.
								info.res = Result.None;
								break;
							}
						}					
					}
					return info;
				}, string.Format("MiscFileOperationExec : {0}", op));
				// answer is optional; when it is null the operation still runs and only its side
				// effects remain.
				if (answer != null) {
					answer (res.res, op);
				}
			}
		}	
		/// <summary>
		/// Queued worker that loads the misc-file list of one type. The queue calls update until it
		/// returns false, and each call runs one step: Init, Files, BeginCloud, Cloud (polled until
		/// the async call finishes), then Ended.
		/// </summary>
		internal class Work_GetMiscFilesList : vim.WorkersQueue.Work
		{
			public ralveto.Project project;
			public ralveto.Project.FileType fileType;
			/// <summary>
			/// Returns the list RevisionControl holds for fileType, so the items added below change
			/// that list directly.
			/// </summary>
			List<ralveto.Project.MiscFileItem> List
			{
				get
				{
					return RevisionControl.GetList(fileType);
				}
			}
			
			enum State{
				Init,
				Files,
				BeginCloud,
				Cloud,
				Ended,
			}
			State state = State.Init;
			Result res = Result.None;
			
			/// <summary>
			/// Each handler is removed before it is added, so starting the work again does not
			/// subscribe it twice. Viewpoint handlers are attached only for viewpoints and the
			/// sheet handler only for sheets; MiscFileItemChanged is attached for every type.
			/// </summary>
			public override bool start ()
			{
				if (fileType == Project.FileType.Viewpoint) {
					MiscFilesAPI.Instance.OnMiscFileAdded -= RevisionControl.AddVP;
					MiscFilesAPI.Instance.OnMiscFileAdded += RevisionControl.AddVP;
					MiscFilesAPI.Instance.OnMiscFileDeleted -= RevisionControl.DeleteVP;
					MiscFilesAPI.Instance.OnMiscFileDeleted += RevisionControl.DeleteVP;
					MiscFilesAPI.Instance.OnMiscFileChanged -= RevisionControl.ChangeVP;
					MiscFilesAPI.Instance.OnMiscFileChanged += RevisionControl.ChangeVP;
					MiscFilesAPI.Instance.OnChangeHomeViewpoint -= RevisionControl.ChangeHomeVP;
					MiscFilesAPI.Instance.OnChangeHomeViewpoint += RevisionControl.ChangeHomeVP;
				} else if (fileType == Project.FileType.Sheet) {
					MiscFilesAPI.Instance.OnSheetsUpdated -= RevisionControl.SheetsUpdated;
					MiscFilesAPI.Instance.OnSheetsUpdated += RevisionControl.SheetsUpdated;
				}

				MiscFilesAPI.Instance.OnMiscFileChanged -= RevisionControl.MiscFileItemChanged;
				MiscFilesAPI.Instance.OnMiscFileChanged += RevisionControl.MiscFileItemChanged;
				return true;
			}

			/// <summary>
			/// Listeners get a copy of the list, so later changes to it do not reach them; an empty
			/// list is not announced.
			/// </summary>
			void postAdded(List<ralveto.Project.MiscFileItem> list){
				if(OnMiscFilesListAdded != null && list.Count > 0) {
					OnMiscFilesListAdded(fileType, new List<ralveto.Project.MiscFileItem>(list));
				}
			}

			void postDeleted(List<ralveto.Project.MiscFileItem> list){
				if(OnMiscFilesListDeleted != null && list.Count > 0) {
					OnMiscFilesListDeleted(fileType, new List<ralveto.Project.MiscFileItem>(list));
				}
			}
			List<ralveto.Project.MiscFileItem> deleteList = new List<ralveto.Project.MiscFileItem>();

			/// <summary>
			/// Subscribed only while the cloud fetch runs, so the deletions seen during that time
			/// can be reported with the fetched additions.
			/// </summary>
			void OnItemDeleted(ralveto.Project.MiscFileItem m){
				if(m.type == fileType){
					deleteList.Add(m);
				}
			}

			/// <summary>
			/// Clears the cached lists of all four types, whatever fileType is, then refills this
			/// type's list from the items already loaded and announces them.
			/// </summary>
			void updateInit()
			{
				RevisionControl.screenshots.Clear ();
				RevisionControl.tracks.Clear ();
				RevisionControl.sheets.Clear ();
				RevisionControl.views.Clear ();
				var list = List;
				var loaded = new List<ralveto.Project.MiscFileItem>(MiscFilesAPI.Instance.GetAllLoaded(fileType));
				foreach(var item in loaded)
				{
					if(item.type == fileType)
						list.Add(item);
				}
				postAdded(list);
				state = State.Files;
			}

			void updateFiles(){
				// For sheets, OnSheetsUpdated is queued to run on the main thread instead of being
				// called from this worker.
				state = State.BeginCloud;

				if (fileType == Project.FileType.Sheet && OnSheetsUpdated != null) {
					vim.MainThreadActions.Add (()=>OnSheetsUpdated ());
				}
			}			

			/// <summary>
			/// Without a login, or for a project that is not a BelbevikProject, the work ends with
			/// only the locally loaded items.
			/// </summary>
			void updateBeginCloud(){
				deleteList.Clear ();
				if (!UserInfo.IsLogin || !(project is BelbevikProject)) {
					//skip if not an online project
					Log.Write ("{0} : MiscFilesList.updateBeginCloud : terminated ({1})", fileType, !UserInfo.IsLogin ? "No login" : "project is local");
					state = State.Ended;
					return;
				}
				MiscFilesAPI.Instance.OnMiscFileDeleted += OnItemDeleted;
				func = RevisionControl.updateMiscFiles;
				// The cloud sync runs asynchronously; iar is polled in updateCloud, and its
				// non-null value also tells end() that a call is still running.
				iar = func.BeginInvoke (project, fileType, out res, null, null);
				state = State.Cloud;
			}

			Delegate_SyncMiscFiles func;
			System.IAsyncResult iar = null;

			/// <summary>
			/// Does nothing until the async call is done; EndInvoke then gives the fetched list and
			/// its result code.
			/// </summary>
			void updateCloud(){
				if(!iar.IsCompleted)
					return;
				Result res;

				List<ralveto.Project.MiscFileItem> list = func.EndInvoke(out res, iar);
				state = State.Ended;

				iar = null;

				// On failure the error event is raised and the list built from loaded items is
				// kept as it is.
				if(res != Result.None){
					if(OnMiscFilesBelbeVikror != null)
						OnMiscFilesBelbeVikror(res);
					state = State.Ended;
					iar = null;					
					//in case of error, we use previous cache
					return;
				}

				//get new items from cloud, detect deleted items
				var addedList = new List<ralveto.Project.MiscFileItem> ();

				var currList = List;
				var keys = new Dictionary<string, ralveto.Project.MiscFileItem>();
				foreach(var item in list)
				{
					// Only items of this type whose key is not yet in the shared list are appended
					// and counted as added; known items are left as they are.
					int j = RevisionControl.MiscFilesListIndexOf(item.Key, fileType);
					if(item.type == fileType) {
						if(j < 0){
							currList.Add(item);
							addedList.Add(item);
						}
						if(!keys.ContainsKey(item.Key)) {
							keys.Add(item.Key, item);
						}
					}
				}

				postAdded(addedList);
				postDeleted(deleteList);

				MiscFilesAPI.Instance.OnMiscFileDeleted -= OnItemDeleted;
			}

			void updateEnded(){
				Log.Write("{1} : Request_GetMiscFilesList.updateEnded : {0}", List.Count, fileType);
				//nothing to do
			}

			/// <summary>
			/// progress is always 0; false is returned only after the Ended step, which tells the
			/// queue the work is finished.
			/// </summary>
			public override bool update (out float progress)
			{
				progress = 0f;
				switch (state)
				{
				case State.Init: updateInit();
					break;
				case State.Files: updateFiles();
					break;
				case State.BeginCloud: updateBeginCloud();
					break;
				case State.Cloud: updateCloud();
					break;
				case State.Ended: updateEnded();
					return false;
				}
				return true;
			}

			/// <summary>
			/// If the work is canceled while the cloud call is still running, the queue is asked to
			/// wait for it through endWaitCancel.
			/// </summary>
			public override void end (bool canceled)
			{
				if (canceled && iar != null) {
					 WorkersQueue.AddWaitCancel (this);
				}
			}
			/// <summary>
			/// Returns true while the async call is still running so the queue keeps waiting; once
			/// it completes, EndInvoke is called to finish it and its list is dropped.
			/// </summary>
			public override bool endWaitCancel ()
			{
				if(iar == null)
					return false;
				if(!iar.IsCompleted)
					return true;

				List<ralveto.Project.MiscFileItem> list = func.EndInvoke(out res, iar);

				iar = null;

				return false;
			}
		}	
		public partial class ProjectItem {

			public ralveto.ProjectReference Reference {
				get;
				protected internal set;
			}


			public bool IsCloud {
				get {
					return Reference.IsCloudProject ();
				}
			}

			public string BucketName {
				get {
					return Reference.BucketName;
				}
			}

			public string Uri {
				get {
					return Web.LastConnected && IsCloud ? Reference.BucketName : string.Format ("file://{0}", Reference.FilePath);
				}
			}

			public string Id {
				get {
					return IsCloud ? Reference.BucketName : Reference.FilePath;
				}
			}

			public bool HasCache {
				get {
					return !string.IsNullOrEmpty (Reference.FilePath);
				}
			}

			/// <summary>
			/// A cloud revision alone is not enough; the item counts as valid in the cloud only
			/// while connected.
			/// </summary>
			public bool IsValidCloud {
				get {
					return !string.IsNullOrEmpty(CloudRevizion) && Web.LastConnected;
				}
			}

			public bool IsValidCache {
				get {
					return !string.IsNullOrEmpty(CacheRevizion);
				}
			}



			public string Title { get; protected internal set; }

			protected internal string cloud_title { get; set; }
			protected internal string cache_title { get; set; }
			protected internal bool cache_title_changed { get; set; }


			public string Author { get; protected internal set; }

			public string CloudUUID { get; protected internal set; }

			public string CloudRevizion { get; protected internal set; }

			public DateTime CloudCreated { get; protected internal set; }

			public DateTime CloudModified { get; protected internal set; }
			
			public string SmallPreviewLink { get; protected internal set; }

			protected internal string cloud_trumb { get; set; }
			protected internal string cache_trumb { get; set; }
			protected internal bool cache_trumb_changed { get; set; }

			public ProjectAccess CloudAccess { get; protected internal set; }
			public bool CloudSuspended { get; protected internal set; }
			public bool CloudArchived { get; protected internal set; }
			public bool CloudEnableDelete { get; protected internal set; }
			public bool CloudEnableArchive { get; protected internal set; }
			public bool CloudEnableShare { get; protected internal set; }
			public bool CloudUpdated {get; protected internal set;}
			/// <summary>
			/// Offline the answer is false; connected but not yet refreshed from the cloud it is
			/// null; after a refresh it is true for a cloud project that has no cloud revision.
			/// </summary>
			public bool? CloudRemoved {get{
				if(Web.LastConnected){
					if(!CloudUpdated)
						return null;
					return IsCloud && !IsValidCloud;
				}
				else{
					return false;
				}
			}}

			public string CacheRevizion { get; protected internal set; }
			public DateTime CacheCreated { get; protected internal set; }
			public DateTime CacheModified { get; protected internal set; }

			public DateTime CacheLastLoadFull { get; protected internal set; }
			public DateTime CacheLastUpdateDB { get; protected internal set; }



			//DB driver paramaters
			public ralveto.ProjectParams Parameters { get; private set; }

			/// <summary>
			/// True for a local project whose parameters still hold the bucket name it had before
			/// detaching from the cloud.
			/// </summary>
			public bool HadBeenDetached {
				get{
					return !IsCloud && Parameters != null && !string.IsNullOrEmpty(Parameters.bucketNameBeforeDetaching);
				}
			}
			public string IdBeforeDetaching {
				get{
					if(IsCloud || Parameters == null)
						return string.Empty;
					return Parameters.bucketNameBeforeDetaching;
				}
			}
			public string RevisionBeforeDetaching {
				get{
					if(IsCloud || Parameters == null)
						return string.Empty;
					return Parameters.revisionBeforeDetaching;
				}
			}




			/// <summary>
			/// Copies the cache-side state from other and returns whether anything changed. If
			/// other has no valid cache, only CacheRevizion is cleared and the other cache fields
			/// keep their old values. Title follows cache_title when it was edited locally and
			/// cloud_title otherwise: cloud "A", cache "B", edited gives "B".
			/// </summary>
			protected internal bool changeFromCache(ProjectItem other) {
				bool ch = false;

				if(!object.Equals(Reference, other.Reference)) {
					Reference = other.Reference;
					ch = true;
				}
				
				if(CloudRevizion != null && !object.Equals(Title, other.Title)) {
					Title = other.Title;
					ch = true;
				}

				if(!other.IsValidCache) {
					CacheRevizion = null;
					return ch;
				}

				if(CloudRevizion != null && !object.Equals(Author, other.Author)) {
					Author = other.Author;
					ch = true;
				}
				
				if(!object.Equals(CacheRevizion, other.CacheRevizion)) {
					CacheRevizion = other.CacheRevizion;
					ch = true;
				}
				
				if(CacheCreated != other.CacheCreated) {
					CacheCreated = other.CacheCreated;
					ch = true;
				}
				
				if(CacheModified != other.CacheModified) {
					CacheModified = other.CacheModified;
					ch = true;
				}

				if(CacheLastLoadFull != other.CacheLastLoadFull) {
					CacheLastLoadFull = other.CacheLastLoadFull;
					ch = true;
				}

				if(CacheLastUpdateDB != other.CacheLastUpdateDB) {
					CacheLastUpdateDB = other.CacheLastUpdateDB;
					ch = true;
				}

				// Parameters are compared by reference, so a new parameters object counts as a
				// change even with equal content.
				if(Parameters != other.Parameters) {
					Parameters = other.Parameters;
					ch = true;
				}
				
				if(!String.Equals(cache_title, other.cache_title) || cache_title_changed != other.cache_title_changed) {
					cache_title = other.cache_title;
					cache_title_changed = other.cache_title_changed;
					var new_title = cloud_title;
					if(cache_title_changed)
						new_title = cache_title;
					if(!String.Equals(Title, new_title)) {
						Title = new_title;
						ch = true;
					}
				}
				
				if(!String.Equals(cache_trumb, other.cache_trumb) || cache_trumb_changed != other.cache_trumb_changed) {
					cache_trumb = other.cache_trumb;
					cache_trumb_changed = other.cache_trumb_changed;
					var new_trumb = cloud_trumb;
					if(cache_trumb_changed)
						new_trumb = cache_trumb;
					if(!String.Equals(SmallPreviewLink, new_trumb)) {
						SmallPreviewLink = new_trumb;
						ch = true;
					}
				}

				return ch;
			}

			/// <summary>
			/// Copies the cloud-side state from other and returns whether anything changed. A new
			/// cloud title or preview link replaces the shown one only when there is no local edit,
			/// and when it also differs from the cached copy it is written into the local project
			/// file.
			/// </summary>
			protected internal bool changeFromCloud(ProjectItem other) {
				bool ch = false;
				
				if(!object.Equals(Author, other.Author)) {
					Author = other.Author;
					ch = true;
				}
				
				if(!object.Equals(CloudUUID, other.CloudUUID)) {
					CloudUUID = other.CloudUUID;
					ch = true;
				}

				if(!object.Equals(CloudRevizion, other.CloudRevizion)) {
					CloudRevizion = other.CloudRevizion;
					ch = true;
				}
				
				if(CloudCreated != other.CloudCreated) {
					CloudCreated = other.CloudCreated;
					ch = true;
				}
				
				if(CloudModified != other.CloudModified) {
					CloudModified = other.CloudModified;
					ch = true;
				}
				
				if(CloudAccess != other.CloudAccess) {
					CloudAccess = other.CloudAccess;
					ch = true;
				}
				
				if(CloudArchived != other.CloudArchived) {
					CloudArchived = other.CloudArchived;
					ch = true;
				}
				
				if(CloudSuspended != other.CloudSuspended) {
					CloudSuspended = other.CloudSuspended;
					ch = true;
				}
				
				if(CloudEnableDelete != other.CloudEnableDelete) {
					CloudEnableDelete = other.CloudEnableDelete;
					ch = true;
				}
				
				if(CloudEnableArchive != other.CloudEnableArchive) {
					CloudEnableArchive = other.CloudEnableArchive;
					ch = true;
				}
				
				if(CloudEnableShare != other.CloudEnableShare) {
					CloudEnableShare = other.CloudEnableShare;
					ch = true;
				}

				bool title_changed = false;
				if(!String.Equals(cloud_title, other.cloud_title)) {
					cloud_title = other.cloud_title;
					if(!cache_title_changed && !String.Equals(Title, cloud_title)) {
						Title = cloud_title;
						title_changed = !String.Equals(cloud_title, cache_title);
						ch = true;
					}
				}
				
				bool trumb_changed = false;
				if(!String.Equals(cloud_trumb, other.cloud_trumb)) {
					cloud_trumb = other.cloud_trumb;
					if(!cache_trumb_changed && !String.Equals(SmallPreviewLink, cloud_trumb)) {
						SmallPreviewLink = cloud_trumb;
						trumb_changed = !String.Equals(cloud_trumb, cache_trumb);
						ch = true;
					}
				}

				// Only projects with a local cache have a file to update; errors while opening or
				// writing it are logged and do not stop the merge.
				if((title_changed || trumb_changed) && !String.IsNullOrEmpty(Reference.FilePath)) {
					try {
						var prj = ralveto.Project.TryOpen(Reference.FilePath);
						if(prj != null) {
							using(prj) {
								if(!prj.IsCleared) {
									// The viewer revision is selected before the title or
									// thumbnail URL is written.
									prj.Prj4_selectViewerRevision();
									if(title_changed)
										prj.Prj4_UpdateTitle(cloud_title);
									if(trumb_changed)
										prj.Prj4_UpdateTrumbUrl(cloud_trumb);
								}
							}
						}
					}
					catch(Exception e) {
						Log.Write("Work_GetProjectsList.changeFromCloud exception: {0}", e.ToString());	
					}
				}

				return ch;
			}

			/// <summary>
			/// Copies every property and backing value from other; stamp is not copied.
			/// </summary>
			public ProjectItem(ProjectItem other) {
				Reference = other.Reference;
				Author = other.Author;
				CloudUUID = other.CloudUUID;
				CloudRevizion = other.CloudRevizion;
				CloudCreated = other.CloudCreated;
				CloudModified = other.CloudModified;
				CloudAccess = other.CloudAccess;
				CloudArchived = other.CloudArchived;
				CloudSuspended = other.CloudSuspended;
				CloudUpdated = other.CloudUpdated;
				CloudEnableDelete = other.CloudEnableDelete;
				CloudEnableArchive = other.CloudEnableArchive;
				CloudEnableShare = other.CloudEnableShare;
				CacheRevizion = other.CacheRevizion;
				CacheCreated = other.CacheCreated;
				CacheModified = other.CacheModified;
				CacheLastLoadFull = other.CacheLastLoadFull;
				CacheLastUpdateDB = other.CacheLastUpdateDB;
				Parameters = other.Parameters;

				Title = other.Title;
				cloud_title = other.cloud_title;
				cache_title = other.cache_title;
				cache_title_changed = other.cache_title_changed;
				SmallPreviewLink = other.SmallPreviewLink;
				cloud_trumb = other.cloud_trumb;
				cache_trumb = other.cache_trumb;
				cache_trumb_changed = other.cache_trumb_changed;
			}

			protected internal object stamp;

			/// <summary>
			/// Builds an item from a project cached on disk. For a cleared project only reference
			/// and title are set, so CacheRevizion stays null and IsValidCache is false.
			/// </summary>
			protected internal ProjectItem(DirectoryInfo dir, ralveto.Project project) {
				Reference = project.GetProjectReference();
				cache_title = project.Title;
				Title = cache_title;
				
				if(project.IsCleared)
					return;

				cache_title_changed = project.Prj4_PropAsBool(ProjectPropType.MarkWasEdited);
				Author = project.Params.author;
				CacheRevizion = project.Params.revision;
				CacheCreated = dir.CreationTime;
				CacheModified = dir.LastWriteTime;
				CacheLastLoadFull = project.LastDateLoadFullCache;
				CacheLastUpdateDB = project.LastDateUpdateDB;
				Parameters = project.Params;
				
				//preview image link
				var trumb = project.Prj4_GetTrumb();
				
				if(trumb != null && trumb.IsLocalExist()) {
					cache_trumb = trumb.FullLocalPath();
					// A local thumbnail belonging to the current revision counts as a local edit;
					// otherwise a stored original thumbnail URL, if any, takes the place of the
					// local path.
					cache_trumb_changed = trumb.revision_id == project.currentProjectRev.id;
				}
				var uri = project.Prj4_PropAsString(ProjectPropType.TrumbImageOriginalUrl);
				if(!string.IsNullOrEmpty(uri) && !cache_trumb_changed)
					cache_trumb = uri;

				SmallPreviewLink = cache_trumb;
			}
		}		

	}
}
