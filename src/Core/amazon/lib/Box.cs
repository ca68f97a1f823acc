/*
 * Connects the project to the Box cloud service. It covers login state, attaching Box folders to
 * the project as shortcuts, fetching folder, file and version metadata, downloading file content
 * and thumbnails into the project cache, bulk-downloading items flagged mao, and pruning that
 * cache. Metadata calls go through requestApi, which attaches a bearer token from the static Token
 * cache, retries on 401 and 429, and returns the raw response text. Successful metadata is stored
 * as JSON bodies in the project's cdesCache tables; on offline, permission or logged-out failures
 * the cached body is returned together with the failing result. Downloads are stored in the
 * cache's box subfolder under "fileid_versionid" names, the key that RequestFileDownloadInt,
 * TaskDownloadFilesMAO and GC share.
 */
using System;
using System.IO;
using System.Net;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Threading.Tasks;
using LitJson;
using ralveto;
using vim;
using Newtonsoft.Json;
namespace amazon.lib
{
	public static class Box
	{
		/// <summary>
		/// Used as the name of the cache subfolder holding downloads, as the provider string that
		/// RequestLinkDownload and GC match on links, and as the service name passed when the
		/// connection is deleted.
		/// </summary>
		public const string ExternalServiceName="box";
		public const string UsrRootFolderId = "0";
		/// <summary>
		/// Bearer token shared by every request in the process. Null means requestToken must ask
		/// the server for a new one. setLogged, updateExternalLinks and a failed token fetch all
		/// reset it.
		/// </summary>
		static private string Token;
		/// <summary>
		/// Upper bound on 429 retries inside one requestApi call. The counter is not reset between
		/// attempts, so five 429 answers in total end the retrying.
		/// </summary>
		const int RetryLimit=5;
		static public bool IsLoggedIn{get;private set;}
		static public event System.Action OnLoggedIn;
		static public event System.Action OnLoggedOut;
		static public string UserName{get;set;}
		static public string UserLogin{get;set;}
		/// <summary>
		/// Returns early when the state is unchanged, so the events do not fire twice and the name
		/// and login are not overwritten. Exceptions thrown by event handlers are logged and
		/// swallowed, so the token is cleared in every case.
		/// </summary>
		static internal void setLogged(bool In,string name,string login)
		{
			if(IsLoggedIn==In) return;
			IsLoggedIn=In;
			UserName=name;
			UserLogin=login;
			try{
				if(IsLoggedIn) { if(OnLoggedIn!=null) OnLoggedIn(); }
				else { if(OnLoggedOut!=null) OnLoggedOut(); }
			}
			catch(Exception ex)
			{
				Log.Write(ex.ToString());
			}
			// A token fetched under the previous login state must not be reused after a login or
			// logout.
			Token=null;
		}
		static public string LoggedInUrl()
		{
			// Builds an absolute address by prefixing Web.EvvirelDomain to the method string for
			// boxLoggedIn.
			return Web.EvvirelDomain + Web.MakeMethodString(Web.Methods.boxLoggedIn, true);
		}
		/// <summary>
		/// Only queues the server-side connection delete on the main thread. IsLoggedIn is not
		/// changed here; within Box, only setLogged changes it.
		/// </summary>
		static public void RequestLoggedOut(System.Action<ResultInfo> answer)
		{
			MainThreadActions.Add(()=>{AccountManager.RequestExternalServiceConnectionDelete(ExternalServiceName,answer);});
		}
		#region API
		/// <summary>
		/// Checked by requestApi before any token work. LoggedOutBox is one of the results that
		/// useCache treats as a reason to fall back to cached metadata.
		/// </summary>
		static private ResultInfo checkLogin()
		{
			if(IsLoggedIn) return ResultInfo.Ok;
			return new ResultInfo(Result.LoggedOutBox,"LoggedOut BOX");
		}
		/// <summary>
		/// Rebuilds the project's Box link entry from a server response and hands it to
		/// prj.onExternalLinksChanged. A null response means detach, so the box entry is removed. A
		/// response without a "shortcuts" key leaves the entry in place but sets its shortcut list
		/// to null.
		/// </summary>
		static private void updateExternalLinks(Project prj,JsonData response)
		{
			// The code works on the result of ProjectExternalLinks.Clone and not on
			// prj.Params.ExternalLinks directly. When there are no links yet, a new object is
			// created and tagged with the current user's email.
			ProjectExternalLinks links = ProjectExternalLinks.Clone(prj.Params.ExternalLinks);
			if(links==null) links=new ProjectExternalLinks{email=UserInfo.CurrentUserEMail}; 
			ProjectExternalLinks.Box v = links.box;
			if(response!=null)
			{
				if(v==null) v = new ProjectExternalLinks.Box();
				JsonData jd_shortcuts;
				if(response.TryGetValue("shortcuts",out jd_shortcuts)&&(jd_shortcuts!=null))
				{
					// Serializing the LitJson node back to a string lets JsonMapper map it into
					// the typed Shortcut list. The server's list replaces the old list outright;
					// nothing is merged.
					v.shortcuts = JsonMapper.ToObject<System.Collections.Generic.List<ProjectExternalLinks.Shortcut>>(jd_shortcuts.ToJson());
				}
				else v.shortcuts=null;
			}
			else v=null;
			links.box = v;
			prj.onExternalLinksChanged(links);
			// The token is dropped so that the next request, made after the linked folders
			// changed, fetches a fresh token.
			Token=null;
		}
		/// <summary>
		/// Validation, the request and the answer all run inside actions queued on the main thread.
		/// Only one shortcut is sent, as form fields indexed 0. On success the server response
		/// becomes the project's new shortcut list.
		/// </summary>
		static public void RequestAttachCurrentProjectToBox(ProjectExternalLinks.Shortcut shortcut,System.Action<ResultInfo> answer)
		{
			System.Action<ResultInfo> doAnswer=(_resInfo)=>
			{
				if(answer!=null) answer(_resInfo);
			};
			MainThreadActions.Add(()=>
			{
				Project prj=UserInfo.Project;
				// Local projects and projects without the box_attach_project operation are refused
				// before any network call. The NoPremissions answer is still delivered from the
				// queued main-thread action.
				if(prj==null||prj.IsLocal||(!prj.IsEnable(Marker.OP.box_attach_project)))
				{
					doAnswer(new ResultInfo(Result.NoPremissions));
					return;
				}
				if(shortcut==null)
				{
					doAnswer(new ResultInfo(Result.InvalidParameters));
					return;
				}
				// The RequestTry callback may arrive on another thread. The handling is therefore
				// queued back onto the main thread before it touches the project's links or
				// answers.
				Web.RequestTry(Web.Methods.projectAttachBox,(ResultInfo resInfo,JsonData response,bool CompletedSynchronously)=>
				{
					MainThreadActions.Add(()=>
					{
						if(resInfo.IsOk)
						{
							updateExternalLinks(prj,response);
						}
						doAnswer(resInfo);
					});
				},
				Web.PROJECT_ID_TAG,prj.GetProjectReference().BucketName,
				"shortcuts[0][name]",shortcut.name,
				"shortcuts[0][path_id]",shortcut.path_id
				);
			});
		}
		/// <summary>
		/// Detaches the current project from Box. On success, updateExternalLinks receives null,
		/// which removes the whole box entry from the project's links.
		/// </summary>
		static public void RequestDetachCurrentProjectToBox(System.Action<ResultInfo> answer)
		{
			System.Action<ResultInfo> doAnswer=(_resInfo)=>
			{
				if(answer!=null) answer(_resInfo);
			};
			MainThreadActions.Add(()=>
			{
				Project prj=UserInfo.Project;
				if(prj==null||prj.IsLocal||(!prj.IsEnable(Marker.OP.box_detach_project)))
				{
					doAnswer(new ResultInfo(Result.NoPremissions));
					return;
				}
				// Only the project's bucket name is sent; the server needs no shortcut data to
				// detach.
				Web.RequestTry(Web.Methods.projectDetachBox,(ResultInfo resInfo,JsonData response,bool CompletedSynchronously)=>
				{
					MainThreadActions.Add(()=>
					{
						if(resInfo.IsOk)
						{
							updateExternalLinks(prj,null);
						}
						doAnswer(resInfo);
					});
				},Web.PROJECT_ID_TAG,prj.GetProjectReference().BucketName);
			});
		}
		/// <summary>
		/// Shared body of the add and remove requests. The op string goes into the "action" form
		/// field, and the permission checked is box_change_shortcut_project for both operations.
		/// </summary>
		static private void requestChangeShortcutCurrentProjectToBox(ProjectExternalLinks.Shortcut shortcut,string op,System.Action<ResultInfo> answer)
		{
			System.Action<ResultInfo> doAnswer=(_resInfo)=>
			{
				if(answer!=null) answer(_resInfo);
			};
			MainThreadActions.Add(()=>
			{
				Project prj=UserInfo.Project;
				if(prj==null||prj.IsLocal||(!prj.IsEnable(Marker.OP.box_change_shortcut_project)))
				{
					doAnswer(new ResultInfo(Result.NoPremissions));
					return;
				}
				if(shortcut==null)
				{
					doAnswer(new ResultInfo(Result.InvalidParameters));
					return;
				}
				Web.RequestTry(Web.Methods.projectChangeShortcutsBox,(ResultInfo resInfo,JsonData response,bool CompletedSynchronously)=>
				{
					MainThreadActions.Add(()=>
					{
						if(resInfo.IsOk)
						{
							// As with attach, the shortcut list in the server's response replaces
							// the project's list as a whole.
							updateExternalLinks(prj,response);
						}
						doAnswer(resInfo);
					});
				},
				Web.PROJECT_ID_TAG,prj.GetProjectReference().BucketName,
				"shortcuts[0][name]",shortcut.name,
				"shortcuts[0][path_id]",shortcut.path_id,
				"action",op
				);
			});
		}
		static public void RequestAddShortcutCurrentProjectToBox(ProjectExternalLinks.Shortcut shortcut,System.Action<ResultInfo> answer)
		{
			requestChangeShortcutCurrentProjectToBox(shortcut,"add",answer);
		}
		static public void RequestRemoveShortcutCurrentProjectToBox(ProjectExternalLinks.Shortcut shortcut,System.Action<ResultInfo> answer)
		{
			requestChangeShortcutCurrentProjectToBox(shortcut,"remove",answer);
		}
		/// <summary>
		/// Returns the cached Token when it can. A non-empty prev_token means the caller was just
		/// rejected with that token, so the cache is bypassed and a new token is requested. When
		/// the network path is reached, the local token starts as null, so a failed fetch answers
		/// with a null token.
		/// </summary>
		static private void requestToken(string prev_token,System.Action<ResultInfo,string> answer)
		{
			string token=Token;
			if(!string.IsNullOrEmpty(prev_token)) token=null;
			if(token!=null) {
				answer(ResultInfo.Ok,token);
				return;
			}
			Web.RequestTry(Web.Methods.boxTokenInformation,(ResultInfo resInfo,JsonData response,bool CompletedSynchronously)=>
			{
				if(resInfo.IsOk) 
				{
					response.TryGetValue("token", out token);
					// If the server hands back the same token that was just rejected, retrying
					// would loop forever. Answering NoTokenBox ends requestApi's 401 retry chain.
					if(string.Equals(token,prev_token))
					{
						Token=null;
						answer(new ResultInfo(Result.NoTokenBox,"token invalid"),null);
						return;
					}
					// Only a token that differs from the rejected one is cached for later calls.
					Token=token;
				}
				else
				{
					// A failed fetch leaves no cached token, so the next call asks the server
					// again.
					Token=null;
				}
				answer(resInfo,token);
			});
		}
		/// <summary>
		/// Computes the exponential backoff with jitter used for 429 answers: ceil(2^(n-1) * 2 * r)
		/// with r drawn from [0.5, 1.5). For example, n=1 gives 1 to 3, n=3 gives 4 to 12 and n=5
		/// gives 16 to 48. The caller logs the value in seconds.
		/// </summary>
		static float GetRetryTimeout(int numRetries)
		{
			float inc=2.0f;
			double min_rnd=0.5d;
			double max_rnd=1.5d;
			var random = new Random();
			double rnd=random.NextDouble() * (max_rnd - min_rnd) + min_rnd;
			double t=Math.Pow(2, numRetries - 1);
			var timeout = Math.Ceiling(t * inc * rnd);
			return (float)timeout;
		}
		/// <summary>
		/// Shared pipeline for Box metadata calls. It checks the project, connectivity and login,
		/// gets a token, lets makeArgs fill in the request, sends it and maps HTTP failures to
		/// ResultInfo values. answer gets the raw response text on success and null on any failure.
		/// A null project skips only the project checks.
		/// </summary>
		static private void requestApi(Project project,Func<Web.SendRequestAsyncArgs,Web.SendRequestAsyncArgs> makeArgs,System.Action<ResultInfo,string> answer)
		{
			if(project!=null)
			{
				if(project.IsDisposed) {
					answer(new ResultInfo(Result.InvalidParameters,"Project disposed"),null);
					return;
				}
				if(project.IsLocal) {
					answer(new ResultInfo(Result.InvalidParameters,"Not cloud project"),null);
					return;
				}
			}
			// Fails fast on the last known connection state with NoNet, a result that useCache
			// turns into a cache fallback.
			if(!Web.LastConnected)
			{
				answer(new ResultInfo(Result.NoNet,null),null);
				return;
			}
			ResultInfo ri=checkLogin();
			if(!ri.IsOk)
			{
				answer(ri,null);
				return;
			}
			// One counter per requestApi call, shared by every attempt, including attempts started
			// by 401 refreshes.
			int retryCounter=0;
			System.Action<string> request=null;
			// The recursive lambda is declared as null first so it can call itself on retry. Its
			// argument is the rejected token, or null to use the cached token.
			request=(prev_token)=>
			{
				requestToken(prev_token,(resInfo,token)=>
				{
					if(!resInfo.IsOk)
					{
						answer(resInfo,null);
						return;
					}
					// The project can be disposed while the token request is in flight, so it is
					// checked again before building the request.
					if(project!=null&&project.IsDisposed)
					{
						answer(new ResultInfo(Result.InvalidResponseJson,"Project disposed"),null);
						return;
					}
					Web.SendRequestAsyncArgs args=new Web.SendRequestAsyncArgs();
					args.metadata=new NameValueCollection();
					// The Authorization header is added before makeArgs runs, so builders only set
					// requestString and keep the header.
					args.metadata.Add("Authorization",string.Format("Bearer {0}",token));
					args=makeArgs(args);
					// The stopwatch covers only the HTTP send, and its value appears in every log
					// line below.
					System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
					Web.SendRequestInvoke(args,(ex,wrap,asSync)=>
					{
						long ms=sw.ElapsedMilliseconds;
						// A project disposed during the send gets a failure answer instead of its
						// response.
						if(project!=null&&project.IsDisposed)
						{
							answer(new ResultInfo(Result.InvalidResponseJson,"Project disposed"),null);
							return;
						}
						if(ex!=null)
						{
							// A 401 means the token expired. Calling request with this token
							// forces requestToken to fetch a new one. This path is bounded by
							// requestToken's same-token check and not by retryCounter.
							if(wrap.Error==WebRequestWrapErrorEnum.WebException && wrap.ResponseStatusCode==HttpStatusCode.Unauthorized)
							{
								Log.Write("Box.ReTry : {0} {1}ms",args.requestString,ms);
								request(token);
								return;
							}
							if(wrap.Error==WebRequestWrapErrorEnum.WebException && wrap.ResponseStatusCode==(HttpStatusCode)429)
							{
								// After RetryLimit retries, a further 429 falls through to the
								// generic error handling below.
								if(retryCounter<RetryLimit)
								{
									retryCounter++;
									float timeout=GetRetryTimeout(retryCounter);
									Log.Write("Box.ReTry (429) : {0} after {1}s",args.requestString,timeout);
									// The retry is scheduled with the computed delay and passes
									// null, so it reuses whatever token is cached then.
									MainThreadActions.Add(timeout,()=>request(null));
									return;
								}
							}
							// A 304 answer is reported as IsNotModified rather than as an error.
							if(wrap.Error==WebRequestWrapErrorEnum.WebException && wrap.ResponseStatusCode==HttpStatusCode.NotModified)
							{
								Log.Write("Box.NotModified : {0} {1}ms",args.requestString,ms);
								answer(new ResultInfo(Result.IsNotModified),null);
								return;
							}
							// All other failures, including non-web exceptions, are turned into a
							// ResultInfo by RevisionControl.ProcessAsyncExceptonInfo.
							ResultInfo _exResInfo=RevisionControl.ProcessAsyncExceptonInfo(ex);
							Log.Write("Box.Error : {0} {1} {2}ms",args.requestString,string.IsNullOrEmpty(_exResInfo.info)?_exResInfo.res.ToString():_exResInfo.info,ms);
							answer(_exResInfo,null);
							return;
						}
						// The response body is passed on as text; each caller deserializes it into
						// its own type.
						answer(ResultInfo.Ok,wrap.Response);
					});
				});
			};
			request(null);
		}
		/// <summary>
		/// True for the four results that mean "could not reach Box or not allowed right now": no
		/// network, not connected, no permission, and logged out. Callers then serve cached bodies
		/// while keeping the failing result.
		/// </summary>
		static private bool useCache(ResultInfo resInfo)
		{
			return ((resInfo.res==Result.NoNet)||(resInfo.res==Result.NoConnected)||(resInfo.res==Result.NoPremissions)||(resInfo.res==Result.LoggedOutBox));
		}
		/// <summary>
		/// Makes a single folder GET that asks for up to 1000 children and an explicit field list.
		/// That list includes item_collection, which RequestFolderInfo uses to decide on paging,
		/// and path_collection, which the root checks and GC rely on.
		/// </summary>
		static private void requestFolderInfo(Project project,string folder_id,System.Action<ResultInfo,Folder> answer)
		{
			requestApi(project,(args)=>
			{
				args.requestString=string.Format("https://api.box.com/2.0/folders/{0}?limit=1000",folder_id);
				args.requestString+="&fields=description,size,created_at,modified_at,content_created_at,content_modified_at,created_by,modified_by,owned_by,path_collection,parent,item_collection,type,id,name,sha1,file_version";
				return args;
			},(resInfo,response)=>
			{
				if(resInfo.IsOk)
				{
					try
					{
						// A parse failure is answered as InvalidResponseJson carrying the
						// exception, and the raw response is logged for diagnosis.
						Folder folder=JsonConvert.DeserializeObject<Folder>(response);
						answer(resInfo,folder);
					}
					catch(Exception ex)
					{
						Log.Write("Box.RequestFolderInfo.Error: {0} parse response: {1}",ex.Message,response);
						answer(new ResultInfo(Result.InvalidResponseJson,"Box.RequestFolderInfo.Error parse response",ex),null);
					}
				}
				else answer(resInfo,null);
			});
		}
		#region Usr
		/// <summary>
		/// This class and the ones below mirror Box JSON objects. Their property names match the
		/// JSON keys exactly, so Newtonsoft deserializes them without attributes and serializes
		/// them back unchanged into cache bodies.
		/// </summary>
		public class Usr					//https://developer.box.com/reference/resources/user/
		{
			public string type{get;set;}
			public string id{get;set;}
			public string name{get;set;}
			public string login{get;set;}
		}
		#endregion
		#region FileVersionShort
		public class FileVersionShort			//https://developer.box.com/reference/resources/file-version/
		{
			public string type{get;set;}
			public string id{get;set;}
			public string sha1{get;set;}
		}
		#endregion
		#region ItemShort
		/// <summary>
		/// Minimal item shape that folder listings return. Its file_version.id is combined with id
		/// to form the download cache file name.
		/// </summary>
		public class ItemShort						//https://developer.box.com/en/reference/resources/file/
		{
			public string type{get;set;}
			public string id{get;set;}
			public string name{get;set;}
			public string sha1{get;set;}
			public FileVersionShort file_version{get;set;}
			public long size{get;set;}
			public string content_modified_at{get;set;}
			/// <summary>
			/// Returns null when the string is missing or does not parse. With DateTimeStyles.None,
			/// a timestamp that carries an offset is converted to local time.
			/// </summary>
			public DateTime? ContentModifiedAt
			{
				get
				{
					DateTime dt=DateTime.MinValue;
					if(DateTime.TryParse(content_modified_at, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None,out dt)) return dt;
					return null;
				}
			}
		}
		#endregion
		#region Order
		public class Order
		{
			public string by{get;set;}
			public string direction{get;set;}
		}
		#endregion
		#region ItemCollection
		/// <summary>
		/// Used for both children (item_collection) and ancestors (path_collection). total_count
		/// can exceed entries.Count when the server truncated the list, which is what triggers
		/// paging in RequestFolderInfo.
		/// </summary>
		public class ItemCollection
		{
			public long total_count{get;set;}
			public List<ItemShort> entries{get;set;}
			public long offset{get;set;}
			public long limit{get;set;}
			/// <summary>
			/// Continuation token for marker-based paging. An empty or null value marks the last
			/// page.
			/// </summary>
			public string next_marker{get;set;}					// https://developer.box.com/en/reference/resources/items/
		}
		#endregion
		#region Item
		/// <summary>
		/// Full item with authorship and location. path_collection lists the ancestor folders, and
		/// the root checks scan its entries to decide whether an item sits under a linked shortcut
		/// folder.
		/// </summary>
		public class Item : ItemShort					//https://developer.box.com/reference/resources/file-folder/
		{
			public string description{get;set;}
			public string created_at{get;set;}
			public string content_created_at{get;set;}
			public string modified_at{get;set;}
			public Usr created_by{get;set;}
			public Usr modified_by{get;set;}
			public Usr owned_by{get;set;}
			public ItemCollection path_collection{get;set;}
			public ItemShort parent{get;set;}
			public DateTime? CreatedAt
			{
				get
				{
					DateTime dt=DateTime.MinValue;
					if(DateTime.TryParse(created_at, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None,out dt)) return dt;
					return null;
				}
			}
			public DateTime? ContentCreatedAt
			{
				get
				{
					DateTime dt=DateTime.MinValue;
					if(DateTime.TryParse(content_created_at, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None,out dt)) return dt;
					return null;
				}
			}
			public DateTime? ModifiedAt
			{
				get
				{
					DateTime dt=DateTime.MinValue;
					if(DateTime.TryParse(modified_at, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None,out dt)) return dt;
					return null;
				}
			}
		}
		#endregion
		#region Folder
		/// <summary>
		/// item_collection holds the direct children. After RequestFolderInfo it contains every
		/// page and not just the first 1000 entries.
		/// </summary>
		public class Folder : Item		//https://developer.box.com/reference/resources/folder/
		{
			public ItemCollection item_collection{get;set;}
		}
		#endregion
		#region File
		/// <summary>
		/// Adds no members. It exists so that file metadata has its own deserialization and cache
		/// type.
		/// </summary>
		public class File : Item		//https://developer.box.com/reference/resources/file/
		{
		}
		#endregion
		#region FileVersion
		/// <summary>
		/// One entry of a file's version list. RequestFileDownload looks up the requested version
		/// here and uses its size for the max_size check.
		/// </summary>
		public class FileVersion : FileVersionShort		//https://developer.box.com/reference/resources/file-version/
		{
			public string name{get;set;}
			public long size{get;set;}
			public string created_at{get;set;}
			public string modified_at{get;set;}
			public Usr modified_by{get;set;}
			public DateTime? CreatedAt
			{
				get
				{
					DateTime dt=DateTime.MinValue;
					if(DateTime.TryParse(created_at, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None,out dt)) return dt;
					return null;
				}
			}
			public DateTime? ModifiedAt
			{
				get
				{
					DateTime dt=DateTime.MinValue;
					if(DateTime.TryParse(modified_at, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None,out dt)) return dt;
					return null;
				}
			}
		}
		#endregion
		#region VersionCollection
		/// <summary>
		/// Offset-paged version list. offset + limit is compared with total_count to decide whether
		/// another page is needed.
		/// </summary>
		public class VersionCollection
		{
			public long total_count{get;set;}
			public List<FileVersion> entries{get;set;}
			public long offset{get;set;}
			public long limit{get;set;}
		}
		#endregion
		/// <summary>
		/// Fetches a folder with all its children, caches the result, and falls back to the cached
		/// body on useCache failures. When the first response reports more children than it
		/// returned, the children are fetched again page by page through the marker-based items
		/// endpoint, and the folder is answered only after the last page. The answer goes through
		/// the main thread unless answerToMainThread is false.
		/// </summary>
		static public void RequestFolderInfo(Project project,string folder_id,System.Action<Project,ResultInfo,Folder> answer,bool answerToMainThread=true)
		{
			// A null callback means nothing is requested at all, not even the cache write.
			if(answer==null) return;
			System.Action<ResultInfo,Folder> doAnswer=(_resInfo,_folder)=>
			{
				// Cache reads and writes are skipped when there is no project or it is disposed;
				// the answer is still delivered.
				if(project!=null&&(!project.IsDisposed))
				{
					if(_resInfo.IsOk)
					{
						project.cdesCache.try_transaction_commit((dbc)=>
						{
							string _body=Newtonsoft.Json.JsonConvert.SerializeObject(_folder);
							// The row is keyed by the id inside the response, while the fallback
							// below looks up the folder_id that was requested.
							string _id=_folder.id;
							Project.CDEsCache.boxFolderInfo db=dbc.Table<Project.CDEsCache.boxFolderInfo>().Where(row=>row.folder_id==_id).FirstOrDefault();
							if(db!=null)
							{
								db.body = _body;
								db.updated_at = DateTime.UtcNow;
								dbc.Update(db);
							}
							else
							{
								db = new Project.CDEsCache.boxFolderInfo{folder_id=_id,body=_body,updated_at=DateTime.UtcNow};
								dbc.Insert(db);
							}
							return ResultInfo.Ok;
						});
					}
					else if(useCache(_resInfo)
						&&(!string.IsNullOrEmpty(folder_id)))
					{
						project.cdesCache.try_transaction_rollback((dbc)=>
						{
							string _id=folder_id;
							Project.CDEsCache.boxFolderInfo db=dbc.Table<Project.CDEsCache.boxFolderInfo>().Where(row=>row.folder_id==_id).FirstOrDefault();
							if((db!=null)&&(!string.IsNullOrEmpty(db.body)))
							{
								_folder = JsonConvert.DeserializeObject<Folder>(db.body);
							}
							return ResultInfo.Ok;
						});
					}
				}
				// Either path passes the project through, so the callback can tell which project
				// the answer belongs to.
				if(answerToMainThread) vim.MainThreadActions.Add(()=>{answer(project,_resInfo,_folder);});
				else answer(project,_resInfo,_folder);
			};
			// An empty id is answered directly through answer, not through doAnswer. The answer
			// comes on the calling thread, and the cache is not touched.
			if(string.IsNullOrEmpty(folder_id))
			{
				answer(project,new ResultInfo(Result.InvalidParameters,"Box.RequestFolderInfo.folder_id == null"),null);
				return;
			}
			System.Action<Folder,string> getFolderItems=null;
			// Fetches one page of children and recurses with next_marker until the server returns
			// none. Each page is appended to the same folder object, so the final folder carries
			// the full list.
			getFolderItems=(folder,marker)=>
			{
				requestApi(project,(args)=>
					{
						if(string.IsNullOrEmpty(marker))
						{
							// The first page is requested without a marker; later pages pass the
							// marker from the previous response.
							args.requestString=string.Format("https://api.box.com/2.0/folders/{0}/items?usemarker=true&limit=1000",folder_id);
						}
						else
						{
							args.requestString=string.Format("https://api.box.com/2.0/folders/{0}/items?usemarker=true&marker={1}&limit=1000",folder_id,marker);
						}
						// This field set matches ItemShort, so page entries deserialize into the
						// same type as the first response's entries.
						args.requestString+="&fields=type,id,name,sha1,file_version,content_modified_at,size";
						return args;
					},(resInfo,response)=>
					{
						if(resInfo.IsOk)
						{
							try
							{
								ItemCollection items=JsonConvert.DeserializeObject<ItemCollection>(response);
								foreach(var item in items.entries)
								{
									folder.item_collection.entries.Add(item);
								}
								// Example: a folder with 2500 children gives pages of 1000, 1000
								// and 500. The third response has no next_marker, so the folder is
								// answered with all 2500 entries.
								if(string.IsNullOrEmpty(items.next_marker))
								{
									doAnswer(resInfo,folder);
								}
								else
								{
									getFolderItems(folder,items.next_marker);
								}
							}
							catch(Exception ex)
							{
								Log.Write("Box.RequestFolderInfo.Error: {0} parse response: {1}",ex.Message,response);
								// A failure on any page discards the partial folder. doAnswer then
								// gets null and may substitute the cached body.
								doAnswer(new ResultInfo(Result.InvalidResponseJson,"Box.RequestFolderInfo.Error parse response",ex),null);
							}
						}
						else doAnswer(resInfo,null);
					});
			};
			requestFolderInfo(project,folder_id,(resInfo,_folder)=>
			{
				if(resInfo.IsOk)
				{
					// Example: total_count 1500 with 1000 entries returned. The entries are
					// cleared before paging, because paging starts again from the first child and
					// would otherwise add the first 1000 twice.
					if(_folder.item_collection.total_count>_folder.item_collection.entries.Count)
					{
						_folder.item_collection.entries.Clear();
						getFolderItems(_folder,null);
						return;
					}
					doAnswer(resInfo,_folder);
				}
				else
				{
					// The failing result goes through doAnswer so the cache fallback can apply.
					doAnswer(resInfo,_folder);
				}
				
			});
		}
		/// <summary>
		/// Fetches a file's metadata with the default field set, upserts it into the boxFileInfo
		/// cache keyed by the requested id, and falls back to the cached body on useCache failures.
		/// This cached body is what RequestFileDownloadInt and GC read to find a file's current
		/// version.
		/// </summary>
		static public void RequestFileInfo(Project project,string file_id,System.Action<Project,ResultInfo,File> answer,bool answerToMainThread=true)
		{
			if(answer==null) return;
			System.Action<ResultInfo,File> doAnswer=(_resInfo,_file)=>
			{
				if(project!=null&&(!project.IsDisposed))
				{
					if(_resInfo.IsOk)
					{
						project.cdesCache.try_transaction_commit((dbc)=>
						{
							string _body=JsonConvert.SerializeObject(_file);
							string _id=file_id;
							Project.CDEsCache.boxFileInfo db=dbc.Table<Project.CDEsCache.boxFileInfo>().Where(row=>row.file_id==_id).FirstOrDefault();
							if(db!=null)
							{
								db.body = _body;
								db.updated_at = DateTime.UtcNow;
								dbc.Update(db);
							}
							else
							{
								db = new Project.CDEsCache.boxFileInfo{file_id=_id,body=_body,updated_at=DateTime.UtcNow};
								dbc.Insert(db);
							}
							return ResultInfo.Ok;
						});
					}
					else if(useCache(_resInfo))
					{
						project.cdesCache.try_transaction_rollback((dbc)=>
						{
							string _id=file_id;
							Project.CDEsCache.boxFileInfo db=dbc.Table<Project.CDEsCache.boxFileInfo>().Where(row=>row.file_id==_id).FirstOrDefault();
							if((db!=null)&&(!string.IsNullOrEmpty(db.body)))
							{
								_file = JsonConvert.DeserializeObject<File>(db.body);
							}
							return ResultInfo.Ok;
						});
					}
				}
				if(answerToMainThread) vim.MainThreadActions.Add(()=>{answer(project,_resInfo,_file);});
				else answer(project,_resInfo,_file);
			};
			// An empty id is answered directly on the calling thread and skips both the cache and
			// main-thread delivery.
			if(string.IsNullOrEmpty(file_id))
			{
				answer(project,new ResultInfo(Result.InvalidParameters,"Box.RequestFileInfo.file_id == null"),null);
				return;
			}
			requestApi(project,(args)=>
			{
				args.requestString=string.Format("https://api.box.com/2.0/files/{0}",file_id);
				return args;
			},(resInfo,response)=>
			{
				if(resInfo.IsOk)
				{
					try
					{
						File file=JsonConvert.DeserializeObject<File>(response);
						doAnswer(resInfo,file);
					}
					catch(Exception ex)
					{
						Log.Write("Box.RequestFileInfo.Error: {0} parse response: {1}",ex.Message,response);
						doAnswer(new ResultInfo(Result.InvalidResponseJson,"Box.RequestFileInfo.Error parse response",ex),null);
					}
				}
				else doAnswer(resInfo,null);
			});
		}
		/// <summary>
		/// Collects the whole version list of a file through offset paging and caches it on
		/// success. Unlike folder and file info, a failure has no cache fallback: versions come
		/// back null.
		/// </summary>
		static public void RequestFileVersions(Project project,string file_id,System.Action<Project,ResultInfo,VersionCollection> answer,bool answerToMainThread=true)
		{
			if(answer==null) return;
			System.Action<ResultInfo,VersionCollection> doAnswer=(_resInfo,_file)=>
			{
				if(_resInfo.IsOk&&(project!=null)&&(!project.IsDisposed))
				{
					project.cdesCache.try_transaction_commit((dbc)=>
					{
						string _body=JsonConvert.SerializeObject(_file);
						Project.CDEsCache.boxFileVersions db=dbc.Table<Project.CDEsCache.boxFileVersions>().Where(row=>row.file_id==file_id).FirstOrDefault();
						if(db!=null)
						{
							db.body = _body;
							db.updated_at = DateTime.UtcNow;
							dbc.Update(db);
						}
						else
						{
							db = new Project.CDEsCache.boxFileVersions{file_id=file_id,body=_body,updated_at=DateTime.UtcNow};
							dbc.Insert(db);
						}
						return ResultInfo.Ok;
					});
				}
				if(answerToMainThread) vim.MainThreadActions.Add(()=>{answer(project,_resInfo,_file);});
				else answer(project,_resInfo,_file);
			};
			System.Action<VersionCollection,long> getFileVersions=null;
			if(string.IsNullOrEmpty(file_id))
			{
				answer(project,new ResultInfo(Result.InvalidParameters,"Box.RequestFileVersions.file_id == null"),null);
				return;
			}
			// The accumulator starts as null. The first page object becomes the collection, and
			// later pages are appended to its entries.
			getFileVersions=(collection,offset)=>
			{
				requestApi(project,(args)=>
				{
					args.requestString=string.Format("https://api.box.com/2.0/files/{0}/versions?offset={1}&limit=1000",file_id,offset);
					return args;
				},(resInfo,response)=>
				{
					if(resInfo.IsOk)
					{
						try
						{
							VersionCollection _items=JsonConvert.DeserializeObject<VersionCollection>(response);
							if(collection==null) collection=_items;
							else
							foreach(var item in _items.entries)
							{
								collection.entries.Add(item);
							}
							// Example: total_count 2500 with limit 1000. The pages start at
							// offsets 0, 1000 and 2000; after the third, 2000+1000 >= 2500, so the
							// list is answered.
							if((_items.offset+_items.limit)>=_items.total_count)
							{
								doAnswer(resInfo,collection);
							}
							else
							{
								getFileVersions(collection,(_items.offset+_items.limit));
							}
						}
						catch(Exception ex)
						{
							Log.Write("Box.RequestFileVersions.Error: {0} parse response: {1}",ex.Message,response);
							doAnswer(new ResultInfo(Result.InvalidResponseJson,"Box.RequestFileVersions.Error parse response",ex),null);
						}
					}
					else
					{
						doAnswer(resInfo,null);
					}
				});
			};
			getFileVersions(null,0);
		}
		/// <summary>
		/// Issues a search request through requestApi and writes the result and raw response to the
		/// log.
		/// </summary>
		static public void RequestSearch(Project project,string query,System.Action<Project,ResultInfo> answer,bool answerToMainThread=true)
		{
			requestApi(project,(args)=>
			{
				args.requestString=string.Format("https://api.box.com/2.0/search?query={0}",query);
				return args;
			},(resInfo,response)=>
			{
				Log.Write("Box.RequestSearch res: {0}, response: {1}",resInfo.ToString(),response);
			});
		}
		#endregion
		#region FileDownload
		/// <summary>
		/// Downloads one specific version of a file into
		/// "&lt;cache&gt;/box/&lt;fileid&gt;_&lt;versionid&gt;" and answers with the local path. An
		/// existing file with that name is returned without any network call. A new download is
		/// verified against the version's SHA1. On success, the cached metadata row is stamped with
		/// an open or sync time and returned as FileExt.
		/// </summary>
		static public void RequestFileDownloadInt(Project project,string file_short_id,FileVersionShort version_short,System.Action<Project,ResultInfo,string,Project.CDEsCache.FileExt> answer,
			Project.ZENROVEXLink.FileDownloadSrc src=Project.ZENROVEXLink.FileDownloadSrc.User,bool answerToMainThread=true,int timeout=0,ProgressAsyncInterface progress=null,
			int numAttemps=-1,int priority=1)
		{
			// doAnswer runs the cache bookkeeping before answering, so FileExt reflects the new
			// timestamps.
			System.Action<ResultInfo,string,bool> doAnswer=(_resInfo,_path,fromCache)=>
			{
				Project.CDEsCache.FileExt fileExt=null;
				if((project!=null)&&(!project.IsDisposed)&&_resInfo.IsOk)
				{
					project.cdesCache.try_transaction_commit((dbc)=>
					{
						string _id=file_short_id;
						Project.CDEsCache.boxFileInfo db=dbc.Table<Project.CDEsCache.boxFileInfo>().Where(row=>row.file_id==_id).FirstOrDefault();
						if((db!=null)&&(!string.IsNullOrEmpty(db.body)))
						{
							File file=Newtonsoft.Json.JsonConvert.DeserializeObject<File>(db.body);
							FileVersionShort file_version=file.file_version;
							// The timestamps are stamped only when the cached metadata's current
							// version equals the version just delivered. Otherwise fileExt stays
							// null, for example for older versions or for files without cached
							// info.
							if(string.Equals(file_version.id, version_short.id))
							{
								switch(src)
								{
									case Project.ZENROVEXLink.FileDownloadSrc.User:
									case Project.ZENROVEXLink.FileDownloadSrc.WebBrowser:
										// User and browser requests count as opens, and Idle
										// downloads (the mao batch) count as syncs. GC later
										// compares these dates with its retention settings.
										db.opened_at=DateTime.UtcNow;
										break;
									case Project.ZENROVEXLink.FileDownloadSrc.Idle:
										db.synced_at=DateTime.UtcNow;
										break;
								}
								dbc.Update(db);
								// Each timestamp is rebuilt from its ticks with DateTimeKind.Utc,
								// so callers compare them as UTC values.
								fileExt = new Project.CDEsCache.FileExt{mao=db.mao,updated_at=new DateTime(db.updated_at.Ticks, DateTimeKind.Utc),synced_at=new DateTime(db.synced_at.Ticks, DateTimeKind.Utc),opened_at=new DateTime(db.opened_at.Ticks, DateTimeKind.Utc)};
							}
						}
						return ResultInfo.Ok;
					});
				}
				if(answer==null) return;
				if(answerToMainThread) vim.MainThreadActions.Add(()=>
				{answer(project,_resInfo,_path,fileExt);});
				else answer(project,_resInfo,_path,fileExt);
			};
			if(project==null)
			{
				doAnswer(new ResultInfo(Result.InvalidParameters,"Project == null"),null,false);
				return;
			}
			if(project.IsDisposed)
			{
				doAnswer(new ResultInfo(Result.InvalidParameters,"Project disposed"),null,false);
				return;
			}
			if(project.IsLocal)
			{
				doAnswer(new ResultInfo(Result.InvalidParameters,"Not cloud project"),null,false);
				return;
			}
			if(file_short_id==null)
			{
				doAnswer(new ResultInfo(Result.InvalidParameters,"Box.RequestFileDownload.file == null"),null,false);
				return;
			}
			if(string.IsNullOrEmpty(file_short_id))
			{
				doAnswer(new ResultInfo(Result.InvalidParameters,"Box.RequestFileDownload.file.id == null"),null,false);
				return;
			}
			if(version_short==null)
			{
				doAnswer(new ResultInfo(Result.InvalidParameters,"Box.RequestFileDownload.version == null"),null,false);
				return;
			}
			if(string.IsNullOrEmpty(version_short.id))
			{
				doAnswer(new ResultInfo(Result.InvalidParameters,"Box.RequestFileDownload.version.id == null"),null,false);
				return;
			}
			if(string.IsNullOrEmpty(version_short.sha1))
			{
				doAnswer(new ResultInfo(Result.InvalidParameters,"Box.RequestFileDownload.version.sha1 == null"),null,false);
				return;
			}
			var cache=project.cdesCache;
			// Example: file "111" with version "222" is stored as "<cache folder>/box/111_222". GC
			// parses the same pattern back by splitting at the first underscore.
			string temp_path=string.Format("{0}_{1}",file_short_id,version_short.id);
			string temp_folder=System.IO.Path.Combine(cache.Folder, ExternalServiceName);
			string download_path=System.IO.Path.Combine(temp_folder, temp_path);
			try
			{
				// A freshly created directory cannot contain the file, so the existence check is
				// made only when the directory already existed. A cache hit is trusted without
				// re-hashing.
				if(!System.IO.Directory.Exists(temp_folder))
				{
					System.IO.Directory.CreateDirectory(temp_folder);
				}
				else
				if(System.IO.File.Exists(download_path))
				{
					doAnswer(ResultInfo.Ok, download_path,true);
					return;
				}
			}
			catch(System.Exception ex)
			{
				ResultInfo _exResInfo=RevisionControl.ProcessAsyncExceptonInfo(ex);
				doAnswer(_exResInfo,null,false);
				return;
			}
			// Connectivity is checked only after the cache lookup, so cached files are still
			// served when offline.
			if(!Web.LastConnected) 
			{
				doAnswer(new ResultInfo(Result.NoNet), null,true);
				return;
			}
			var download_args=Web.DownloadFileTryArgs();
			download_args.requestString=string.Format("https://api.box.com/2.0/files/{0}/content?version={1}",file_short_id,version_short.id);
			download_args.metadata=new NameValueCollection();
			// The token comes from requestToken directly rather than requestApi, so this path has
			// none of requestApi's 401 or 429 handling.
			requestToken(null,(resInfo,token)=>
			{
				if(resInfo.IsOk)
				{
					download_args.metadata.Add("Authorization",string.Format("Bearer {0}",token));
					// The sha1 required non-empty above is the expected hash for the downloaded
					// content.
					download_args.crcMethod=Web.SendRequestAsyncArgs.CrcEnum.Sha1;
					download_args.crc=version_short.sha1;
					download_args.timeout=0;
					download_args.progress=progress;
					download_args.numAttemps=numAttemps;
					download_args.priority=priority;
					Web.DownloadFileTry(download_args,download_path,(dresInfo,metadata,sync)=>
					{
						// The path is handed back only on success.
						doAnswer(dresInfo,(dresInfo.IsOk)?download_path:null,false);
					});
					return;
				}
				doAnswer(resInfo,null,false);
			});
		}
		/// <summary>
		/// Downloads a file's thumbnail in PNG or JPG into
		/// "&lt;cache&gt;/box/&lt;id&gt;_&lt;versionid&gt;_thumb". Any non-zero size bound is added
		/// as a query parameter. A zero-length result is retried with growing delays, because the
		/// service may not have the thumbnail ready yet.
		/// </summary>
		static public void RequestThumbnailDownload(Project project,ItemShort file_short,System.Action<Project,ResultInfo,string> answer,
			bool pngTrue_jpgFalse,int min_width=0,int max_width=0,int min_height=0,int max_height=0,
			Project.ZENROVEXLink.FileDownloadSrc src=Project.ZENROVEXLink.FileDownloadSrc.User,bool answerToMainThread=true,int timeout=0,ProgressAsyncInterface progress=null,
			int numAttemps=-1,int priority=1)
		{
			System.Action<ResultInfo,string> doAnswer=(_resInfo,_path)=>
			{
				if(answer==null) return;
				if(answerToMainThread) vim.MainThreadActions.Add(()=>
				{answer(project,_resInfo,_path);});
				else answer(project,_resInfo,_path);
			};
			if(project==null)
			{
				doAnswer(new ResultInfo(Result.InvalidParameters,"Project == null"),null);
				return;
			}
			if(project.IsDisposed)
			{
				doAnswer(new ResultInfo(Result.InvalidParameters,"Project disposed"),null);
				return;
			}
			if(project.IsLocal)
			{
				doAnswer(new ResultInfo(Result.InvalidParameters,"Not cloud project"),null);
				return;
			}
			if(file_short==null)
			{
				doAnswer(new ResultInfo(Result.InvalidParameters,"Box.RequestFileDownload.file == null"),null);
				return;
			}
			if(string.IsNullOrEmpty(file_short.id))
			{
				doAnswer(new ResultInfo(Result.InvalidParameters,"Box.RequestFileDownload.file.id == null"),null);
				return;
			}
			if(file_short.file_version==null)
			{
				doAnswer(new ResultInfo(Result.InvalidParameters,"Box.RequestFileDownload.file.version == null"),null);
				return;
			}
			var cache=project.cdesCache;
			// The "_thumb" suffix keeps the thumbnail apart from the content file with the same
			// ids.
			string temp_path=string.Format("{0}_{1}_thumb",file_short.id,file_short.file_version.id);
			string temp_folder=System.IO.Path.Combine(cache.Folder, ExternalServiceName);
			string download_path=System.IO.Path.Combine(temp_folder, temp_path);
			try
			{
				if(!System.IO.Directory.Exists(temp_folder))
				{
					System.IO.Directory.CreateDirectory(temp_folder);
				}
				else
					if(System.IO.File.Exists(download_path))
				{
					// A cached thumbnail counts only when it is non-empty. An empty one is
					// deleted, ignoring any error, and downloaded again.
					long file_size=(new System.IO.FileInfo(download_path)).Length;
					if(file_size>0)
					{
						doAnswer(ResultInfo.Ok, download_path);
						return;
					}
					else
					{
						try
						{
							System.IO.File.Delete(download_path);
						}
						catch
						{
						}
					}
				}
			}
			catch(System.Exception ex)
			{
				ResultInfo _exResInfo=RevisionControl.ProcessAsyncExceptonInfo(ex);
				doAnswer(_exResInfo,null);
				return;
			}
			if(!Web.LastConnected) 
			{
				doAnswer(new ResultInfo(Result.NoNet), null);
				return;
			}
			var download_args=Web.DownloadFileTryArgs();
			System.Text.StringBuilder request_str=new System.Text.StringBuilder();
			request_str.Append(string.Format("https://api.box.com/2.0/files/{0}/thumbnail.",file_short.id));
			if(pngTrue_jpgFalse) request_str.Append("png");
			else request_str.Append("jpg");
			// Example: pngTrue_jpgFalse true with max_width=64 and max_height=64 appends
			// "png?max_width=64&max_height=64". The first flag decides which parameter needs no
			// leading "&".
			if((min_width!=0)||(max_width!=0)||(min_height!=0)||(max_height!=0))
			{
				request_str.Append("?");
				bool first=true;
				if(min_width!=0) { if(!first) request_str.Append("&"); request_str.Append("min_width="); request_str.Append(min_width.ToString()); first=false; }
				if(max_width!=0) { if(!first) request_str.Append("&"); request_str.Append("max_width="); request_str.Append(max_width.ToString()); first=false; }
				if(min_height!=0) { if(!first) request_str.Append("&"); request_str.Append("min_height="); request_str.Append(min_height.ToString()); first=false; }
				if(max_height!=0) { if(!first) request_str.Append("&"); request_str.Append("max_height="); request_str.Append(max_height.ToString()); first=false; }
				
			} 
			download_args.requestString=request_str.ToString();
			download_args.metadata=new NameValueCollection();
			requestToken(null,(resInfo,token)=>
			{
				if(resInfo.IsOk)
				{
					download_args.metadata.Add("Authorization",string.Format("Bearer {0}",token));
					System.Action<int> download=null;
					download=(retry)=>
					{
						Web.DownloadFileTry(download_args,download_path,(dresInfo,metadata,sync)=>
						{
							// An OK download whose file has zero length is retried after a delay
							// of 3, 6 and then 9 (the same MainThreadActions.Add overload as the
							// 429 path). On the fourth attempt (retry 3), the result is answered
							// whatever its size.
							if(dresInfo.IsOk&&(retry<3))
							{
								// Starts at 1, so a failure to read the file length counts as
								// non-empty and does not trigger a retry.
								long length=1;
								try
								{
									length=(new System.IO.FileInfo(download_path)).Length;
								}
								catch
								{
								}
								if(length==0)
								{
									MainThreadActions.Add((retry + 1) * 3,()=>
									{
										Log.Write("Box.RequestThumbnailDownload retry:{0}",retry+1);
										download(retry+1);
									});
									return;
								}
							}
							doAnswer(dresInfo,(dresInfo.IsOk)?download_path:null);
						});
					};
					download(0);
					return;
				}
				doAnswer(resInfo,null);
			});
		}
		/// <summary>
		/// Downloads a file by id, either the version named by version_id or the current one when
		/// version_id is empty. The answer carries the local path, the file id, the version and
		/// FileExt. A non-negative max_size makes larger files answer Ok with every value null,
		/// meaning "skipped".
		/// </summary>
		static public void RequestFileDownload(Project project,string file_id,string version_id,System.Action<Project,ResultInfo,string,string,FileVersionShort,Project.CDEsCache.FileExt> answer,
			Project.ZENROVEXLink.FileDownloadSrc src=Project.ZENROVEXLink.FileDownloadSrc.User,bool answerToMainThread=true,int timeout=0,ProgressAsyncInterface progress=null,
			int numAttemps=-1,int priority=1,long max_size=-1)
		{
			System.Action<ResultInfo,string,string,FileVersionShort,Project.CDEsCache.FileExt> doAnswer=(resInfo,path,file,file_version,fileExt)=>
			{
				if(answer!=null)
				{
					if(answerToMainThread) vim.MainThreadActions.Add(()=>
					{answer(project,resInfo,path,file,file_version,fileExt);});
					else answer(project,resInfo,path,file,file_version,fileExt);
				}
			};
			// Example: max_size 10000000 with file_size 12000000 answers Ok with a null path
			// instead of downloading. The default max_size of -1 disables the check.
			System.Action<FileVersionShort,long,string,ResultInfo> doDownload=(file_version,file_size,file_id1,parentResInfo)=>
			{
				if((max_size>=0)&&(file_size>max_size))
				{
					doAnswer(ResultInfo.Ok,null,null,null,null);
					return;
				}
				RequestFileDownloadInt(project,file_id1,file_version,(_prj,_resInfo1,path,fileExt)=>
				{
					// When metadata came from the cache after a useCache failure, the download can
					// succeed while parentResInfo is not Ok. The non-Ok result is passed on so the
					// caller knows the metadata may be stale.
					if(_resInfo1.IsOk&&(!parentResInfo.IsOk))
					{
						_resInfo1=parentResInfo;
					}
					doAnswer(_resInfo1,path,file_id1,file_version,fileExt);
				},src,false,timeout,progress,numAttemps,priority);
			};
			// Re-reads the file info and downloads the file's current version. A non-null
			// checked_version_id must equal that current version id, or the call fails with
			// callerResInfo when given and NoVersion otherwise.
			System.Action<string,ResultInfo?> doInfoAndDownload=(checked_version_id,callerResInfo)=>
			{
				RequestFileInfo(project,file_id,(prj,resInfo,file)=>
				{
					if(!resInfo.IsOk)
					{
						// A failure is fatal unless it is a useCache case and a cached file came
						// back. In that case the cached file is used and its failing result
						// travels on as parentResInfo.
						if((file==null)||(!useCache(resInfo)))
						{
							doAnswer(resInfo,null,null,null,null);
							return;
						}
					}
					FileVersionShort file_version=file.file_version;
					if(file_version==null)
					{
						string err=string.Format("File '{0}': description not contain versions info",file_id);
						doAnswer(new ResultInfo(Result.InvalidResponseJson,err),null,null,null,null);
						return;
					}
					if((checked_version_id!=null)&&(!string.Equals(checked_version_id,file_version.id)))
					{//если checked_version_id!=null то проверяем что запрошенная при вызове версия соответствуе версии полученной при повторном запросе info
						//если различаются значит запрошенная версия была удалена - отменяем
						Log.Write("RequestFileDownload : version_id != file_version.id");
						ResultInfo _resInfo=(callerResInfo.HasValue)?callerResInfo.Value:new ResultInfo(Result.NoVersion,"unknown version_id");
						doAnswer(_resInfo,null,null,null,null);
						return;
					}
					// file.id from the response, not the requested id, names the cache file and is
					// returned to the caller.
					doDownload(file_version,file.size,file.id,resInfo);
				},false);
			};
			// With no version requested, the version list is not fetched at all.
			if(string.IsNullOrEmpty(version_id))
			{
				doInfoAndDownload(null,null);
				return;
			}
			RequestFileVersions(project,file_id,(prj,resInfo,versions)=>
			{
				if(!resInfo.IsOk)
				{
					// A ProjectError from the version list is not final: the file info is re-read,
					// and the download goes ahead only if the requested id turns out to be the
					// current version.
					if((versions==null)||(!useCache(resInfo)))
					{
						if(resInfo.res==Result.ProjectError)
						{//если version_id!=null и сервер не знает про такую версию - возможно она не была сразу зарегистрированна в strongbox - значит пробуем перезапросить еще раз информацию о файле и ее версии
							doInfoAndDownload(version_id,resInfo);
							return;
						}
						doAnswer(resInfo,null,null,null,null);
						return;
					}
				}
				// Covers a useCache failure where versions is non-null but carries no entries.
				if((versions==null)||(versions.entries==null))
				{
					doAnswer(new ResultInfo(Result.InvalidResponseJson,"No versions"),null,null,null,null);
					return;
				}
				FileVersion version=versions.entries.Find(ver=>(ver.id==version_id));
				if(version==null)
				{//если version_id!=null и сервер не знает про такую версию - возможно она не была сразу зарегистрированна в strongbox - значит пробуем перезапросить еще раз информацию о файле и ее версии
					doInfoAndDownload(version_id,null);
					return;
				}
				// The FileVersion found supplies both the version identity for the cache name and
				// the size for the max_size check.
				doDownload((FileVersionShort)version,version.size,file_id,resInfo);
			},false);
		}
		/// <summary>
		/// Checks that a link belongs to the Box provider and has a file id, then delegates to
		/// RequestFileDownload with the link's FileId and VersionId.
		/// </summary>
		static public void RequestLinkDownload(Project project,Marker.ZENROVEXLink link,System.Action<Project,ResultInfo,string,string,FileVersionShort,Project.CDEsCache.FileExt> answer,
			Project.ZENROVEXLink.FileDownloadSrc src=Project.ZENROVEXLink.FileDownloadSrc.User,bool answerToMainThread=true,int timeout=0,ProgressAsyncInterface progress=null,
			int numAttemps=-1,int priority=1,long max_size=-1)
		{
			// The _project argument is ignored and the captured project is answered instead.
			// Marshalling to the main thread happens here, once.
			System.Action<Project,ResultInfo,string,string,FileVersionShort,Project.CDEsCache.FileExt> doAnswer=(_project,resInfo,path,file,file_version,fileExt)=>
			{
				if(answer!=null)
				{
					if(answerToMainThread) vim.MainThreadActions.Add(()=>
					{answer(project,resInfo,path,file,file_version,fileExt);});
					else answer(project,resInfo,path,file,file_version,fileExt);
				}
			};
			if(!string.Equals(link.Provider,ExternalServiceName))
			{
				string err=string.Format("Link provider '{0}' != '{1}'",link.Provider, ExternalServiceName);
				doAnswer(project,new ResultInfo(Result.InvalidParameters,err),null,null,null,null);
				return;
			}
			if(string.IsNullOrEmpty(link.FileId))
			{
				string err=string.Format("File id is empty");
				doAnswer(project,new ResultInfo(Result.InvalidParameters,err),null,null,null,null);
				return;
			}
			// false is passed so the inner call answers directly and only doAnswer above decides
			// the thread.
			RequestFileDownload(project,link.FileId,link.VersionId,doAnswer,src,false,timeout,progress,numAttemps,priority,max_size);
		}

		#endregion
		#region CDEsCache
		/// <summary>
		/// Shared precondition of the mao helpers: a live cloud project.
		/// </summary>
		static private bool isProjectOk(Project project)
		{
			return ((project!=null)&&(!project.IsDisposed)&&(!project.IsLocal));
		}
		/// <summary>
		/// Sets or clears the mao flag on the given folder and file ids in one committed
		/// transaction. Unknown ids get a new row holding only the id and the flag. Null lists are
		/// skipped.
		/// </summary>
		static public void SetMAO(Project project,List<string> folders,List<string> files,bool value)
		{
			if(!isProjectOk(project)) return;
			project.cdesCache.try_transaction_commit((dbc)=>
			{
				if(folders!=null)
				{
					foreach(var folder_id in folders)
					{
						string _id=folder_id;
						Project.CDEsCache.boxFolderInfo db=dbc.Table<Project.CDEsCache.boxFolderInfo>().Where(row=>row.folder_id==_id).FirstOrDefault();
						if(db!=null)
						{
							db.mao=value;
							dbc.Update(db);
						}
						else
						{
							// A row inserted here has no body. Cache readers that need metadata
							// ignore it until a later info request fills the body in.
							db=new Project.CDEsCache.boxFolderInfo{folder_id=_id,mao=value};
							dbc.Insert(db);
						}
					}
				}
				if(files!=null)
				{
					foreach(var file_id in files)
					{
						string _id=file_id;
						Project.CDEsCache.boxFileInfo db=dbc.Table<Project.CDEsCache.boxFileInfo>().Where(row=>row.file_id==_id).FirstOrDefault();
						if(db!=null)
						{
							db.mao=value;
							dbc.Update(db);
						}
						else
						{
							db=new Project.CDEsCache.boxFileInfo{file_id=_id,mao=value};
							dbc.Insert(db);
						}
					}
				}
				return ResultInfo.Ok;
			});
		}
		/// <summary>
		/// Reads the flag from the cache only. Returns false for an unknown folder or an unusable
		/// project.
		/// </summary>
		static public bool IsFolderMAO(Project project,string folder_id)
		{
			bool mao=false;
			if(isProjectOk(project))
			{
				project.cdesCache.try_transaction_rollback((dbc)=>
				{
					string _id=folder_id;
					Project.CDEsCache.boxFolderInfo db=dbc.Table<Project.CDEsCache.boxFolderInfo>().Where(row=>row.folder_id==_id).FirstOrDefault();
					if(db!=null)
					{
						mao=db.mao;
					}
					return ResultInfo.Ok;
				});
			}
			return mao;
		}
		/// <summary>
		/// Same lookup for files; false when there is no row.
		/// </summary>
		static public bool IsFileMAO(Project project,string file_id)
		{
			bool mao=false;
			if(isProjectOk(project))
			{
				project.cdesCache.try_transaction_rollback((dbc)=>
				{
					string _id=file_id;
					Project.CDEsCache.boxFileInfo db=dbc.Table<Project.CDEsCache.boxFileInfo>().Where(row=>row.file_id==_id).FirstOrDefault();
					if(db!=null)
					{
						mao=db.mao;
					}
					return ResultInfo.Ok;
				});
			}
			return mao;
		}
		
		
		/// <summary>
		/// Download all MAO files
		/// </summary>
		static public void RequestDownloadFilesMAO(Project project,System.Action<Project,ResultInfo> answer,System.Action<Project,ItemShort,FileVersionShort,ResultInfo,System.Action<bool?>> requestSkip=null,ProgressAsyncInterface progress=null)
		{
			// A null answer skips the whole run. The work runs on a thread-pool task because
			// TaskDownloadFilesMAO.DoAsync blocks on its message queue while downloads finish.
			if(answer==null) return;
			System.Threading.Tasks.Task.Run((System.Action)(()=>
			{
				var task = new Box.TaskDownloadFilesMAO().DoAsync(project,requestSkip,progress);
				task.ContinueWith((t)=>
				{
					try
					{
						// Result rethrows a faulted task's exception, which the catch turns into a
						// ResultInfo through the base exception. An exception thrown by answer
						// itself is only logged.
						Box.TaskDownloadFilesMAO.Res task_res=t.Result;
						answer(task_res.project,task_res.resInfo);
					}
					catch(Exception ex)
					{
						Log.Write("{0}",ex.ToString());
						if(t.IsFaulted) answer(project,RevisionControl.ProcessAsyncExceptonInfo(t.Exception.GetBaseException()));
					}
				});
			}));
		}
		#endregion
		#region TaskDownloadFilesMAO
		/// <summary>
		/// Adapts RequestFolderInfo to a Task. With from_cache, it reads only the cached folder
		/// body, synchronously and without network.
		/// </summary>
		public class TaskFolderInfo
		{
			public struct Res
			{
				public Project project;
				public ResultInfo resInfo;
				public Box.Folder folder;
			}
			public Task<Res> DoAsync(Project project,string folder_id,bool from_cache=false)
			{
				TaskCompletionSource<Res> tcs=new TaskCompletionSource<Res>();
				// The cache path answers Ok with a null folder when no row or body exists.
				// checkAndRegister treats that as Skip.
				if(from_cache)
				{
					Box.Folder folder=null;
					ResultInfo resInfo=ResultInfo.Ok;
					if(project==null)
					{
						resInfo=new ResultInfo(Result.InvalidParameters,"Project == null");
					}
					else
					if(project.IsLocal)
					{
						resInfo=new ResultInfo(Result.InvalidParameters,"Not cloud project");
					}else
					if(project.IsDisposed)
					{
						resInfo=new ResultInfo(Result.InvalidParameters,"Project disposed");
					}
					else
					{
						var cache=project.cdesCache;
						// resInfo becomes the transaction's own result, so a cache error surfaces
						// here.
						resInfo=cache.try_transaction_rollback((dbc)=>
						{
							string _id=folder_id;
							Project.CDEsCache.boxFolderInfo fi=dbc.Table<Project.CDEsCache.boxFolderInfo>().Where(row=>row.folder_id==_id).FirstOrDefault();
							if((fi!=null)&&(!string.IsNullOrEmpty(fi.body)))
							{
								folder = (Newtonsoft.Json.JsonConvert.DeserializeObject<Folder>(fi.body));
							}
							return ResultInfo.Ok;
						});
					}
					tcs.SetResult(new Res{project=project,resInfo=resInfo,folder=folder});
				}
				else
				{						
					// false makes the callback run on the request's thread, which lets the
					// TaskCompletionSource complete without a main-thread hop.
					Box.RequestFolderInfo(project,folder_id,(prj,resInfo,folder)=>
					{
						tcs.SetResult(new Res{project=prj,resInfo=resInfo,folder=folder});
					},false);
				}
				return tcs.Task;
			}
		}
		/// <summary>
		/// Task form of RequestFileInfo, with the same synchronous cache-only mode as
		/// TaskFolderInfo.
		/// </summary>
		public class TaskFileInfo
		{
			public struct Res
			{
				public Project project;
				public ResultInfo resInfo;
				public Box.File file;
			}
			public Task<Res> DoAsync(Project project,string file_id,bool from_cache=false)
			{
				TaskCompletionSource<Res> tcs=new TaskCompletionSource<Res>();
				if(from_cache)
				{
					Box.File file=null;
					ResultInfo resInfo=ResultInfo.Ok;
					if(project==null)
					{
						resInfo=new ResultInfo(Result.InvalidParameters,"Project == null");
					}
					else
					if(project.IsLocal)
					{
						resInfo=new ResultInfo(Result.InvalidParameters,"Not cloud project");
					}else
					if(project.IsDisposed)
					{
						resInfo=new ResultInfo(Result.InvalidParameters,"Project disposed");
					}
					else
					{
						var cache=project.cdesCache;
						resInfo=cache.try_transaction_rollback((dbc)=>
						{
							string _id=file_id;
							Project.CDEsCache.boxFileInfo fi=dbc.Table<Project.CDEsCache.boxFileInfo>().Where(row=>row.file_id==_id).FirstOrDefault();
							if((fi!=null)&&(!string.IsNullOrEmpty(fi.body)))
							{
								file = (Newtonsoft.Json.JsonConvert.DeserializeObject<File>(fi.body));
							}
							return ResultInfo.Ok;
						});
					}
					tcs.SetResult(new Res{project=project,resInfo=resInfo,file=file});
				}
				else Box.RequestFileInfo(project,file_id,(prj,resInfo,file)=>
				{tcs.SetResult(new Res{project=prj,resInfo=resInfo,file=file});},false);
				return tcs.Task;
			}
		}
		/// <summary>
		/// Task form of RequestFileDownloadInt for one file and version. It answers off the main
		/// thread.
		/// </summary>
		public class TaskFileDowload
		{
			public struct Res
			{
				public Project project;
				public ResultInfo resInfo;
				public string path;
				public Project.CDEsCache.FileExt fileExt;
			}
			public Task<Res> DoAsync(Project project,ItemShort file_short,FileVersionShort version_short,
				Project.ZENROVEXLink.FileDownloadSrc src=Project.ZENROVEXLink.FileDownloadSrc.User,int timeout=0,ProgressAsyncInterface progress=null,
				int numAttemps=-1,int priority=1)
			{
				TaskCompletionSource<Res> tcs=new TaskCompletionSource<Res>();
				Box.RequestFileDownloadInt(project,file_short.id, version_short,(prj,resInfo,path,fileExt)=>
				{
					tcs.SetResult(new Res{project=prj,resInfo=resInfo,path=path,fileExt=fileExt});
				}, src,false,timeout,progress,numAttemps,priority);
				return tcs.Task;
			}
		}
		/// <summary>
		/// Downloads every file that should be kept locally for the project. These are the files
		/// under folders flagged mao and the files flagged mao themselves, limited to items that
		/// lie under one of the project's Box shortcut folders. Flags on items outside the
		/// shortcuts, or on items that a skipped fetch reports as gone or inaccessible, are
		/// cleared. An instance keeps per-run state, so each run uses a new instance.
		/// </summary>
		public class TaskDownloadFilesMAO
		{
			/// <summary>
			/// Messages sent from download callbacks and the cancel listener to the single loop at
			/// the end of DoAsync, which handles them one at a time.
			/// </summary>
			private class QueueItem
			{
				public enum Op{Progress,UserCancel,End};
				public Op op;
				public ResultInfo resInfo;
				public int indx=-1;
			}
			/// <summary>
			/// Per-file download state. ended turns true when a final End message arrives and is
			/// reset when a download is restarted.
			/// </summary>
			private class ListItem
			{
				public ItemShort file;
				public ProgressAsync progress;
				public bool ended;
			}
			private Project project;
			/// <summary>
			/// Ids of the shortcut folders that resolved. An item is valid only if it is one of
			/// these or has one of them among its ancestors.
			/// </summary>
			private Dictionary<string,ItemShort> root_folder_ids=new Dictionary<string,ItemShort>();
			/// <summary>
			/// Files to download, keyed by id so that a file reached through several mao folders or
			/// flags is downloaded once.
			/// </summary>
			private Dictionary<string,ItemShort> mao_files=new Dictionary<string,ItemShort>();
			/// <summary>
			/// Folders already fetched from the server in this run. Later fetches of the same id
			/// read the freshly written cache instead.
			/// </summary>
			private HashSet<string> processed_folders=new HashSet<string>();
			/// <summary>
			/// mao folders already walked. It stops repeated walks when folders are reached more
			/// than once.
			/// </summary>
			private HashSet<string> processed_mao_folder_ids=new HashSet<string>();
			/// <summary>
			/// Guards cancel_request and tcs_current, which both the cancel listener and
			/// requestSkipAsync change.
			/// </summary>
			private object tcs_access=new object();
			private bool cancel_request;
			private TaskCompletionSource<bool?> tcs_current;
			
			public struct Res
			{
				public Project project;
				public ResultInfo resInfo;
			}
			private Res task_res;
			private System.Action<Project,ItemShort,FileVersionShort,ResultInfo,System.Action<bool?>> requestSkip;
			private ProgressAsyncInterface progress;
			/// <summary>
			/// Records the final result. If the user asked to cancel, a failure is reported as
			/// UserCanceled. The progress object is marked ended and full.
			/// </summary>
			private void doAnswer(ResultInfo resInfo)
			{
				if(progress!=null)
				{
					if((progress.isCancelRequest())&&(!resInfo.IsOk))
					{
						resInfo=new ResultInfo(Result.UserCanceled);
					}
					progress.TaskEnded=true;
					progress.set(1);
				}
				task_res=new Res{project=project,resInfo=resInfo};
			}
			/// <summary>
			/// Records a failure as the final result and reports whether processing may continue.
			/// </summary>
			private bool check(ResultInfo resInfo)
			{
				if(resInfo.IsOk) return true;
				doAnswer(resInfo);
				return false;
			}
			private enum ResCheck{Ok,Exit,Skip,Retry};
			/// <summary>
			/// Turns a folder fetch result into the next step. Cancellation exits at once. Other
			/// failures ask requestSkip when one is given: null means retry, true means skip, and
			/// false falls through so the failure ends the run. Without requestSkip, every failure
			/// ends the run. A null folder on success is skipped.
			/// </summary>
			private async Task<ResCheck> checkAndRegister(ItemShort item_short,Box.TaskFolderInfo.Res res)
			{
				if(res.resInfo.res==Result.UserCanceled)
				{
					check(res.resInfo);
					return ResCheck.Exit;
				}
				if((!res.resInfo.IsOk)&&(requestSkip!=null))
				{
					var skip=await requestSkipAsync(item_short,null,res.resInfo);
					if(skip==null) return ResCheck.Retry;
					if(skip==true) return ResCheck.Skip;
				}
				if(!check(res.resInfo)) return ResCheck.Exit;
				if(res.folder==null) return ResCheck.Skip;
				// Records the folder as fetched, so later lookups of it read the cache.
				if(!processed_folders.Contains(res.folder.id)) processed_folders.Add(res.folder.id);
				return ResCheck.Ok;
			}
			/// <summary>
			/// Same decision for a file fetch, without registering anything.
			/// </summary>
			private async Task<ResCheck> check(ItemShort item_short,Box.TaskFileInfo.Res res)
			{
				if(res.resInfo.res==Result.UserCanceled)
				{
					check(res.resInfo);
					return ResCheck.Exit;
				}
				if((!res.resInfo.IsOk)&&(requestSkip!=null))
				{
					var skip=await requestSkipAsync(item_short,null,res.resInfo);
					if(skip==null) return ResCheck.Retry;
					if(skip==true) return ResCheck.Skip;
				}
				if(!check(res.resInfo)) return ResCheck.Exit;
				return ResCheck.Ok;
			}
			/// <summary>
			/// Checks for cancellation and advances the overall progress. Passing 0 only checks for
			/// cancellation.
			/// </summary>
			private bool checkProgress(float inc)
			{
				if(progress==null) return true;
				if(progress.isCancelRequest())
				{
					doAnswer(new ResultInfo(Result.UserCanceled));
					return false;
				}
				if(inc!=0)
				{
					progress.inc(inc);
				}
				return true;
			}
			/// <summary>
			/// True when the folder itself is a shortcut root or any ancestor in its
			/// path_collection is one.
			/// </summary>
			private bool checkFolder(Box.Folder folder)
			{
				if(root_folder_ids.ContainsKey(folder.id)) return true;
				var arr=folder.path_collection;
				if((arr!=null)&&(arr.entries!=null))
				{
					foreach(var e in arr.entries)
					{
						if(root_folder_ids.ContainsKey(e.id)) return true;
					}
				}
				return false;
			
			}
			/// <summary>
			/// Files can only lie under a root, so only the ancestors are compared.
			/// </summary>
			private bool checkFile(Box.File file)
			{
				var arr=file.path_collection;
				if((arr!=null)&&(arr.entries!=null))
				{
					foreach(var e in arr.entries)
					{
						if(root_folder_ids.ContainsKey(e.id)) return true;
					}
				}
				return false;
			
			}
			/// <summary>
			/// Walks a mao folder depth-first. Every child file whose info fetch is not skipped is
			/// added to mao_files, and subfolders are walked recursively. Returns false only when
			/// the run must end.
			/// </summary>
			private async Task<bool> processMAOFolderAsync(ItemShort mao_folder)
			{
				if(processed_mao_folder_ids.Contains(mao_folder.id)) return true;
				Box.TaskFolderInfo.Res resFolder=new Box.TaskFolderInfo.Res();
				ResCheck resCheck=ResCheck.Retry;
				while(resCheck==ResCheck.Retry)
				{
					// The folder is read from the cache when this run already fetched it live, for
					// example as a shortcut root or as a listed mao folder.
					resFolder=await new Box.TaskFolderInfo().DoAsync(project,mao_folder.id,processed_folders.Contains(mao_folder.id));
					resCheck=await checkAndRegister(mao_folder,resFolder);
					switch(resCheck)
					{
						case ResCheck.Skip: return true;
						case ResCheck.Exit: return false; 
						case ResCheck.Ok: break;
						case ResCheck.Retry: break;
					}
				}
				// The folder is marked walked before recursing into its children.
				processed_mao_folder_ids.Add(mao_folder.id);
				var items = resFolder.folder.item_collection;
				if((items!=null)&&(items.entries!=null))
				{
					foreach(var item in items.entries)
					{
						if(item.type=="file")
						{
							if(!mao_files.ContainsKey(item.id))
							{
								Box.TaskFileInfo.Res resFile=new Box.TaskFileInfo.Res();
								resCheck=ResCheck.Retry;
								while(resCheck==ResCheck.Retry)
								{
									// Each child file's info is fetched live, which also refreshes
									// its cached body that RequestFileDownloadInt later uses for
									// the timestamp stamping.
									var task=await new Box.TaskFileInfo().DoAsync(project,item.id,false);
									resFile=task;
									resCheck=await check(item,resFile);
									switch(resCheck)
									{
										case ResCheck.Exit: return false; 
										case ResCheck.Ok: break;
										case ResCheck.Skip: break;
										case ResCheck.Retry: break;
									}
								}
								// A skipped file is left out of the download set but keeps its
								// flag here.
								if(resCheck!=ResCheck.Skip) mao_files.Add(item.id,item);
							}
						}
						else
						if(item.type=="folder")
						{
							var res=await processMAOFolderAsync(item);
							if(!res) return false;
						}
					}
				}
				return true;
			}
			/// <summary>
			/// Asks requestSkip and waits for its callback, or resolves as false at once when a
			/// cancel is already pending. Only the request that is still current in tcs_current
			/// completes from the callback, so a late reply after a cancel is dropped.
			/// </summary>
			private Task<bool?> requestSkipAsync(ItemShort item_short,FileVersionShort file_version,ResultInfo resInfo)
			{
				// RunContinuationsAsynchronously keeps the awaiting loop from resuming inline
				// inside the lock or on the thread that invokes the skip callback.
				TaskCompletionSource<bool?> tcs=new TaskCompletionSource<bool?>(TaskCreationOptions.RunContinuationsAsynchronously);
				lock(tcs_access)
				{
					if(cancel_request)
					{
						tcs.SetResult(false);
						return tcs.Task;
					}
					tcs_current=tcs;
				}
				requestSkip(project,item_short,file_version,resInfo,(skip)=>
				{
					lock(tcs_access)
					{
						if(tcs_current==tcs)
						{
							tcs_current=null;
							tcs.TrySetResult(skip);
						}
					}
				});
				return tcs.Task;
			}
			/// <summary>
			/// Failures that suggest the item is no longer valid for the project. Skipping after
			/// one of these also clears the item's mao flag.
			/// </summary>
			private bool IsSkipCleanMAO(ResultInfo resInfo)
			{
				return ((resInfo.res==Result.NoPremissions)||(resInfo.res==Result.NoVersion)||(resInfo.res==Result.ProjectError));
			}
			/// <summary>
			/// Runs the steps in order: resolve the shortcut roots, validate and walk the mao
			/// folders, validate the mao files, then download everything collected and wait for all
			/// downloads. Progress is 5% after the folders, 10% after the files, and the remaining
			/// 90% is spread over the downloads.
			/// </summary>
			public async Task<Res> DoAsync(Project project, System.Action<Project,ItemShort,FileVersionShort, ResultInfo,System.Action<bool?>> _requestSkip=null,ProgressAsyncInterface _progress=null)
			{
				this.project = project;
				requestSkip = _requestSkip;
				progress = _progress;
				if((project==null)||project.IsLocal)
				{
					doAnswer(new ResultInfo(Result.InvalidParameters,"Not cloud project"));
					return task_res;
				}
				if(project.IsDisposed)
				{
					doAnswer(new ResultInfo(Result.InvalidParameters,"Project disposed"));
					return task_res;
				}
				// A project without Box shortcuts has nothing to keep locally, so it succeeds at
				// once.
				if((project.Params.ExternalLinks==null)||(project.Params.ExternalLinks.box==null)||(project.Params.ExternalLinks.box.shortcuts==null)||(project.Params.ExternalLinks.box.shortcuts.Count==0))
				{
					doAnswer(new ResultInfo(Result.OK));
					return task_res;
				}
				Box.TaskFolderInfo.Res resFolder=new Box.TaskFolderInfo.Res();
				ResCheck resCheck=ResCheck.Retry;
				foreach(var shortcut in project.Params.ExternalLinks.box.shortcuts)
				{
					// The shortcut is wrapped as an ItemShort so requestSkip can show its name.
					var item_short=new ItemShort{type="folder",name=shortcut.name,id=shortcut.path_id};
					resCheck=ResCheck.Retry;
					while(resCheck==ResCheck.Retry)
					{
						resFolder=await new Box.TaskFolderInfo().DoAsync(project,shortcut.path_id,false);
						resCheck=await checkAndRegister(item_short,resFolder);
						switch(resCheck)
						{
							case ResCheck.Exit: return task_res; 
							case ResCheck.Ok: break;
							case ResCheck.Skip: break;
							case ResCheck.Retry: break;
						}
					}
					// Skipped shortcuts do not become roots.
					if(resCheck==ResCheck.Ok)
					{
						if(!root_folder_ids.ContainsKey(resFolder.folder.id))
							root_folder_ids.Add(resFolder.folder.id,resFolder.folder);
					}
				}
				// With no resolvable roots, no item could pass the root checks, so the run ends as
				// Ok without clearing any flags.
				if(root_folder_ids.Count==0)
				{
					doAnswer(new ResultInfo(Result.OK));
					return task_res;
				}
				if(!checkProgress(0))
				{
					return task_res;
				}
				if(project.IsDisposed)
				{
					doAnswer(new ResultInfo(Result.InvalidResponseJson,"Project disposed"));
					return task_res;
				}
				var cache=project.cdesCache;
				List<Project.CDEsCache.boxFolderInfo> mao_folders=null;
				var cacheResInfo=cache.try_transaction_rollback((dbc)=>
				{
					// Reads only the id and body of every flagged folder row.
					mao_folders=dbc.Query<Project.CDEsCache.boxFolderInfo>("SELECT folder_info.folder_id AS folder_id, folder_info.body AS body FROM boxFolderInfo folder_info WHERE folder_info.mao == ?",true);
					return ResultInfo.Ok;
				});
				if(!cacheResInfo.IsOk)
				{
					doAnswer(cacheResInfo);
					return task_res;
				}
				if((mao_folders!=null)&&(mao_folders.Count>0))
				{
					Dictionary<string,ItemShort> valid_mao_folders=new Dictionary<string,ItemShort>();
					foreach(var mao_folder in mao_folders)
					{
						// The name comes from the cached body, when one parses, so a skip prompt
						// can show it; parse errors are ignored.
						var item_short=new ItemShort{type="folder",id=mao_folder.folder_id};
						if(!string.IsNullOrEmpty(mao_folder.body))
						{
							try
							{
								Box.Folder folder=Newtonsoft.Json.JsonConvert.DeserializeObject<Box.Folder>(mao_folder.body);
								item_short.name=folder.name;
							}
							catch{}
						}
						resCheck=ResCheck.Retry;
						while(resCheck==ResCheck.Retry)
						{
							resFolder=await new Box.TaskFolderInfo().DoAsync(project,mao_folder.folder_id,processed_folders.Contains(mao_folder.folder_id));
							resCheck=await checkAndRegister(item_short,resFolder);
							switch(resCheck)
							{
								case ResCheck.Exit: return task_res; 
								case ResCheck.Ok: break;
								case ResCheck.Skip: break;
								case ResCheck.Retry: break;
							}
						}
						// A skipped folder loses its flag only for the failures listed in
						// IsSkipCleanMAO, so a transient network failure keeps it.
						if(resCheck==ResCheck.Skip)
						{
							if(IsSkipCleanMAO(resFolder.resInfo))
							{
								SetMAO(project,new List<string>{mao_folder.folder_id},null,false);
							}
						}
						else
						{
							var folder=resFolder.folder;
							if(!valid_mao_folders.ContainsKey(folder.id))
							{
								// A flagged folder that is not under any shortcut root has its
								// flag cleared instead of being walked.
								if(checkFolder(resFolder.folder))
								{
									valid_mao_folders.Add(folder.id,folder);
								}
								else
								{
									SetMAO(project,new List<string>{mao_folder.folder_id},null,false);
								}
							}
						}
					}
					if(valid_mao_folders.Count>0)
					{
						foreach(var mao_root_folder in valid_mao_folders)
						{
							var res=await processMAOFolderAsync(mao_root_folder.Value);
							
							if(!res)
							{
								return task_res;
							}
						}
					}
				}
				//+5%
				if(!checkProgress(0.05f))
				{
					return task_res;
				}
				if(project.IsDisposed)
				{
					doAnswer(new ResultInfo(Result.InvalidResponseJson,"Project disposed"));
					return task_res;
				}
				//check marked files (exit on interrupt)
				List<Project.CDEsCache.boxFileInfo> mao_files_db=null;
				cacheResInfo=cache.try_transaction_rollback((dbc)=>
				{
					// Reads every flagged file row; files already collected through folders are
					// passed over below.
					mao_files_db=dbc.Query<Project.CDEsCache.boxFileInfo>("SELECT file_info.file_id AS file_id, file_info.body AS body FROM boxFileInfo file_info WHERE file_info.mao == ?",true);
					return ResultInfo.Ok;
				});
				if(!cacheResInfo.IsOk)
				{
					doAnswer(cacheResInfo);
					return task_res;
				}
				if(mao_files_db!=null)
				{
					foreach(var mao_file in mao_files_db)
					{
						if(!mao_files.ContainsKey(mao_file.file_id))
						{
							var item_short=new ItemShort{type="file",id=mao_file.file_id};
							if(!string.IsNullOrEmpty(mao_file.body))
							{
								try
								{
									Box.File file=Newtonsoft.Json.JsonConvert.DeserializeObject<Box.File>(mao_file.body);
									item_short.name=file.name;
								}
								catch{}
							}
							Box.TaskFileInfo.Res resFile=new Box.TaskFileInfo.Res();
							resCheck=ResCheck.Retry;
							while(resCheck==ResCheck.Retry)
							{
								resFile=await new Box.TaskFileInfo().DoAsync(project,mao_file.file_id,false);
								resCheck=await check(item_short,resFile);
								switch(resCheck)
								{
									case ResCheck.Exit: return task_res; 
									case ResCheck.Ok: break;
									case ResCheck.Skip: break;
									case ResCheck.Retry: break;
								}
							}
							if(resCheck==ResCheck.Skip)
							{
								if(IsSkipCleanMAO(resFile.resInfo))
								{
									SetMAO(project,null,new List<string>{mao_file.file_id},false);
								}
							}
							else
							{
								// Same root rule for directly flagged files: outside every
								// shortcut, the flag is cleared.
								if(!checkFile(resFile.file))
								{
									SetMAO(project,null,new List<string>{mao_file.file_id},false);
								}
								else
								{
									mao_files.Add(mao_file.file_id,resFile.file);
									resFile=new Box.TaskFileInfo.Res();
								}
							}
						}
					}
				}
				if(!checkProgress(0.05f))
				{
					return task_res;
				}
				// The overall result starts as Ok, and the first final failure during downloading
				// replaces it.
				task_res=new Res{resInfo=ResultInfo.Ok};
				if(mao_files.Count>0)
				{
					int count=mao_files.Count;
					// Example: with 4 files, scale is 0.225. If their progress values are 1, 1,
					// 0.5 and 0, the total is 2.5*0.225 + 0.1 = 0.6625.
					float scale=0.9f/count;
					List<ListItem> items=new List<ListItem>(count);
					using(var queue=new System.Collections.Concurrent.BlockingCollection<QueueItem>())
					{
						if(progress!=null)
						{
							// The cancel listener resolves any pending skip prompt as "do not
							// skip" and posts UserCancel to the loop. The queue add is wrapped
							// because the queue may already be disposed when cancel comes after
							// the loop.
							progress.AddCancelRequestListener(()=>
							{
								lock(tcs_access)
								{
									cancel_request=true;
									if(tcs_current!=null)
									{
										tcs_current.TrySetResult(false);
										tcs_current=null;
									}
								}
								try{queue.Add(new QueueItem{op=QueueItem.Op.UserCancel});}catch{}
							});
						}
						int cx=0;
						foreach(var kvp in mao_files)
						{
							int indx=cx;
							// Each item's progress callback posts its index, so aggregation
							// happens only on the loop thread.
							items.Add(new ListItem{file=kvp.Value,progress=new ProgressAsync((pr)=>
							{
								queue.Add(new QueueItem{op=QueueItem.Op.Progress,indx=indx});
							},false)});
							cx++;
						}
						for(int i=0;i<items.Count;i++)
						{
							int indx=i;
							var item=items[indx];
							// All downloads are requested up front with the Idle source, which
							// makes RequestFileDownloadInt stamp synced_at. Each reports
							// completion as an End message.
							RequestFileDownloadInt(project,item.file.id,item.file.file_version,(prj,_resInfo,path,fileExt)=>
							{
								queue.Add(new QueueItem{op=QueueItem.Op.End,indx=indx,resInfo=_resInfo});
							}, Marker.ZENROVEXLink.FileDownloadSrc.Idle,false,0,item.progress,-1,1);
						}
						bool go=true;
						while(go)
						{
							// Take blocks this thread until a message arrives, which is why the
							// caller runs the task off the main thread.
							var msg=queue.Take();
							switch(msg.op)
							{
								case QueueItem.Op.End:
								{
									items[msg.indx].ended=true;
									if(!msg.resInfo.IsOk)
									{
										if((msg.resInfo.res!=Result.UserCanceled)&&(requestSkip!=null))
										{
											// When the skip answer is true, the failure counts as
											// success, and the flag is cleared for IsSkipCleanMAO
											// failures. When it is null, the download restarts and
											// the item is not ended. When it is false, the failure
											// stays.
											var skip=await requestSkipAsync(items[msg.indx].file,items[msg.indx].file.file_version,msg.resInfo);
											if(skip==true)
											{
												if(IsSkipCleanMAO(msg.resInfo))
												{
													SetMAO(project,null,new List<string>{items[msg.indx].file.id},false);
												}
												msg.resInfo=ResultInfo.Ok;
												items[msg.indx].progress.set(1);
											}
											else
											if(skip==null)
											{
												// The restarted download reuses the item's progress
												// object, reset to 0 and not ended, so the loop
												// keeps waiting for it.
												int indx=msg.indx;
												var item=items[indx];
												item.ended=false;
												item.progress.set(0);
												item.progress.TaskEnded=false;
												RequestFileDownloadInt(project,item.file.id,item.file.file_version,(prj,_resInfo,path,fileExt)=>
												{
													queue.Add(new QueueItem{op=QueueItem.Op.End,indx=indx,resInfo=_resInfo});
												}, Marker.ZENROVEXLink.FileDownloadSrc.Idle,false,0,item.progress,-1,1);
											}
										}
										// The first final failure becomes the overall result and
										// cancels every other download. Those downloads still
										// report End, which lets the loop finish.
										if(items[msg.indx].ended&&task_res.resInfo.IsOk)
										{
											task_res.resInfo=msg.resInfo;
											if(!task_res.resInfo.IsOk)
											{
												foreach(var item in items)
												{
													item.progress.CancelRequest();
												}
											}
										}
									}
									else
									{
										items[msg.indx].progress.set(1);
									}
									// The loop ends only when every item has a final End; a
									// restarted item is not counted until its new End arrives.
									int ends=0;
									foreach(var item in items)
									{
										if(item.ended) ends++;
									}
									if(ends==items.Count)
									{
										go=false;
									}
								}
								break;
								case QueueItem.Op.Progress:
								{
									// Progress aggregation is skipped once the run has failed. The
									// reported operation index is the one from the last item
									// scanned.
									if(task_res.resInfo.IsOk&&(progress!=null))
									{
										float new_progress=0;
										long bytes=0,total_size=0;
										int queue_indx=0;
										foreach(var item in items)
										{
											new_progress+=item.progress.Get();
											long item_bytes,item_total_size;
											queue_indx=item.progress.GetOperation(out item_bytes,out item_total_size);
											bytes+=item_bytes;
											total_size+=item_total_size;
										}
										new_progress*=scale;
										new_progress+=0.1f;
										// The overall progress is updated only when it moves by
										// more than 0.01, which limits how often listeners run.
										if(Math.Abs(progress.Get()-new_progress)>0.01f)
										{
											progress.setOperation(queue_indx,bytes,total_size);
											progress.set(new_progress);
										}
									}
								}
								break;
								case QueueItem.Op.UserCancel:
								{
									// Only the first cancel matters. It marks the run as
									// UserCanceled and cancels every item's download.
									if(task_res.resInfo.IsOk)
									{
										task_res.resInfo=new ResultInfo(Result.UserCanceled);
										foreach(var item in items)
										{
											item.progress.CancelRequest();
										}
									}
								}
								break;
							}
						}
					}
				}
				// doAnswer stores the final result with the project and, when cancelled, maps
				// failures to UserCanceled.
				doAnswer(task_res.resInfo);
				return task_res;
			}
		}
		#endregion
		#region GC
		/// <summary>
		/// One downloaded cache file, with its id and version taken from the file name.
		/// </summary>
		class GCItem
		{
			public System.IO.FileInfo file;
			public string file_id;
			public string version_id;
		}

		/// <summary>
		/// Prunes the Box cache. First it deletes cached folder rows that no longer lie under a
		/// shortcut. Then it lists the downloaded files and removes from the candidate set every
		/// file still in use: current versions referenced by content or marker links, files under
		/// flagged folders, and flagged files listed in any cached folder. What remains is deleted
		/// when stale or oversized. The survivors come back with their open time for size-based
		/// trimming. Any exception stops the pass and returns what was gathered so far.
		/// </summary>
		static public List<Project.GCLastOpenFile> GC(Project project,MarkerAPI marker_api,LoadFullCahceAndGCSettings settings,List<Project.IContent> all_content)
		{
			List<Project.GCLastOpenFile> res=new List<Project.GCLastOpenFile>();
			try
			{
				var cache=project.cdesCache;
				cache.try_transaction_commit((dbc)=>
				{
					// The ids of the shortcut roots; a cached folder is kept if it is one of them
					// or descends from one.
					HashSet<string> root_path_ids=new HashSet<string>();
					if((project.Params.ExternalLinks!=null)&&(project.Params.ExternalLinks.box!=null)&&(project.Params.ExternalLinks.box.shortcuts!=null)&&(project.Params.ExternalLinks.box.shortcuts.Count>0))
					{
						foreach(var shortcut in project.Params.ExternalLinks.box.shortcuts)
						{
							if(!root_path_ids.Contains(shortcut.path_id))
							{
								root_path_ids.Add(shortcut.path_id);
							}
						}
					}
					List<string> res_delete_folders=new List<string>();
					// Rows without a body, such as those created by SetMAO, are not examined and
					// therefore stay.
					foreach(var folder_cache in dbc.Table<Project.CDEsCache.boxFolderInfo>().Deferred())
					{
						if(folder_cache.body!=null)
						{
							Folder folder=JsonConvert.DeserializeObject<Folder>(folder_cache.body);
							if(!root_path_ids.Contains(folder.id)) 
							{
								bool need_del=false;
								if((folder.path_collection!=null)&&(folder.path_collection.entries!=null))
								{
									foreach(ItemShort p in folder.path_collection.entries)
									{
										if(root_path_ids.Contains(p.id))
										{
											need_del=true;
											break;
										}
									}
								}
								// need_del is set when an ancestor is a root, and only folders
								// without such an ancestor are collected for deletion.
								if(!need_del) res_delete_folders.Add(folder_cache.folder_id);
							}
						}
					}
					foreach(string id in res_delete_folders)
					{
						dbc.Delete<Project.CDEsCache.boxFolderInfo>(id);
					}
					// IsNotModified is returned when no row was deleted.
					if(res_delete_folders.Count<=0)
					{
						return new ResultInfo(Result.IsNotModified);
					}
					return ResultInfo.Ok;
				});
				string temp_folder=System.IO.Path.Combine(cache.Folder, ExternalServiceName);
				if(!System.IO.Directory.Exists(temp_folder)) return res;
				System.IO.FileInfo[] files=(new System.IO.DirectoryInfo(temp_folder)).GetFiles();
				if(files==null) return res;
				Dictionary<string,GCItem> fileMap=new Dictionary<string, GCItem>();
				foreach(var file in files)
				{
					string name=file.Name;
					if(("."==name)||(".."==name)) continue;
					// Example: "123_456" gives file_id "123" and version_id "456". A name with no
					// underscore, or one ending in an underscore, cannot be matched to metadata
					// and is deleted at once.
					int pos=name.IndexOf('_');
					if((pos<0)
						||(pos==(name.Length-1))
						)
					{
						try{file.Delete();}catch(Exception ex){Log.Write(ex.ToString());}continue;
					}
					string file_id=name.Substring(0, pos);
					string version_id=name.Substring(pos+1, name.Length-pos-1);
					fileMap.Add(name,new GCItem{file=file,file_id=file_id,version_id=version_id});
				}
				// The file currently referenced by any Box link in the supplied content is kept,
				// but only in its current cached version; older versions stay candidates.
				if(all_content!=null)
				{
					cache.try_transaction_rollback((dbc)=>
					{
						foreach(var content in all_content)
						{
							int pathes=content.Pathes();
							for(int indx=0;indx<pathes;indx++)
							{
								if(content.IsEmpty(indx)) continue;
								Project.ZENROVEXLink link=content.GetZENROVEXLinkByIndex(indx);
								if((link==null)||(link.Provider!=ExternalServiceName)) continue;
								string file_id=link.FileId;
								var db=dbc.Table<Project.CDEsCache.boxFileInfo>().Where(row=>row.file_id==file_id).FirstOrDefault();
								if((db==null)||(string.IsNullOrEmpty(db.body))) continue;
								var file=JsonConvert.DeserializeObject<File>(db.body);
								// The key uses the current version from cached metadata, so an
								// older downloaded version does not match and stays a candidate.
								string temp_path=string.Format("{0}_{1}",file.id,file.file_version.id);
								if(fileMap.ContainsKey(temp_path))
								{
									fileMap.Remove(temp_path);
								}
							}
						}
						return ResultInfo.Ok;
					});
				}
				// Marker links keep their files as well, except that content of closed markers is
				// deleted at once when UnloadClosedIssuesContent is set.
				if((marker_api!=null)&&marker_api.IsOpen())
				{
					List<Marker> markers;
					marker_api.GetAllLoaded(out markers);			
					cache.try_transaction_rollback((dbc)=>
					{
						foreach(var marker in markers)
						{
							Marker.ZENROVEXLinks links=marker.zenrovex_links;
							if((links!=null)&&(links.items!=null))
							{
								foreach(var link in links.items)
								{
									if(link==null||link.Provider!=ExternalServiceName) continue;
									string file_id=link.FileId;
									var db=dbc.Table<Project.CDEsCache.boxFileInfo>().Where(row=>row.file_id==file_id).FirstOrDefault();
									if((db==null)||(string.IsNullOrEmpty(db.body))) continue;
									var file=JsonConvert.DeserializeObject<File>(db.body);
									string temp_path=string.Format("{0}_{1}",file.id,file.file_version.id);
									if(fileMap.ContainsKey(temp_path))
									{
										if(settings.UnloadClosedIssuesContent&&marker.Status==Marker.StatusEnum.Closed)
										{
											var item=fileMap[temp_path];
											try{item.file.Delete();}catch(Exception ex){Log.Write(ex.ToString());}
										}
										// Once removed from the map, a file is not looked at again
										// by later steps, whether it was kept or deleted here.
										fileMap.Remove(temp_path);
									}
								}
							}
						}
						return ResultInfo.Ok;
					});
				}
				//не удалять файлы которые отмечены MAO
				cache.try_transaction_rollback((dbc)=>
				{
					// Files in flagged folders and in all their cached subfolders are kept at
					// their listed version.
					List<Project.CDEsCache.boxFolderInfo> res_query=dbc.Query<Project.CDEsCache.boxFolderInfo>("SELECT folder_info.folder_id AS folder_id FROM boxFolderInfo folder_info WHERE folder_info.mao == ?",true);
					if((res_query!=null)&&(res_query.Count>0))
					{
						HashSet<string> checked_folder_ids=new HashSet<string>();
						Action<string> checkFolder=null;
						checkFolder=(folder_id)=>
						{
							// The visited set stops a folder from being walked twice when it is
							// reached by more than one path.
							if(checked_folder_ids.Contains(folder_id)) return;
							checked_folder_ids.Add(folder_id);
							var db=dbc.Table<Project.CDEsCache.boxFolderInfo>().Where(row=>row.folder_id==folder_id).FirstOrDefault();
							if((db!=null)&&(!string.IsNullOrEmpty(db.body)))
							{
								Folder folder=JsonConvert.DeserializeObject<Folder>(db.body);
								if(folder.item_collection!=null&&folder.item_collection.entries!=null)
								{
									foreach(ItemShort item in folder.item_collection.entries)
									{
										if(item.type=="file")
										{
											string temp_path=string.Format("{0}_{1}",item.id,item.file_version.id);
											if(fileMap.ContainsKey(temp_path))
											{
												fileMap.Remove(temp_path);
											}
										}
										else
										if(item.type=="folder")
										{
											checkFolder(item.id);
										}
									}
								}
							}
						};
						foreach(var item in res_query)
						{
							checkFolder(item.folder_id);
						}
					}
					return ResultInfo.Ok;
				});
				cache.try_transaction_rollback((dbc)=>
				{
					// A flagged file is kept when it appears, at its listed version, in the
					// children of any unflagged cached folder. Files inside flagged folders were
					// already handled above.
					List<Project.CDEsCache.boxFileInfo> res_query=dbc.Query<Project.CDEsCache.boxFileInfo>("SELECT file_info.file_id AS file_id FROM boxFileInfo file_info WHERE file_info.mao == ?",true);
					if((res_query!=null)&&(res_query.Count>0))
					{
						List<Project.CDEsCache.boxFolderInfo> non_mao_folder_ids=dbc.Query<Project.CDEsCache.boxFolderInfo>("SELECT folder_info.folder_id AS folder_id FROM boxFolderInfo folder_info WHERE folder_info.mao == ?",false);		//корни не-mao папок
						if((non_mao_folder_ids!=null)&&(non_mao_folder_ids.Count>0))
						{
							HashSet<string> mao_files=new HashSet<string>();
							foreach(var item in res_query)
							{
								mao_files.Add(item.file_id);
							}
							Action<string> checkFile=(folder_id)=>
							{
								var db=dbc.Table<Project.CDEsCache.boxFolderInfo>().Where(row=>row.folder_id==folder_id).FirstOrDefault();
								if((db!=null)&&(!string.IsNullOrEmpty(db.body)))
								{
									Folder folder=JsonConvert.DeserializeObject<Folder>(db.body);
									if((folder.item_collection!=null)&&(folder.item_collection.entries!=null))
									{
										foreach(ItemShort item in folder.item_collection.entries)
										{
											if((item.type=="file")&&(mao_files.Contains(item.id)))
											{
												string temp_path=string.Format("{0}_{1}",item.id,item.file_version.id);
												if(fileMap.ContainsKey(temp_path))
												{
													fileMap.Remove(temp_path);
												}
											}
										}
									}
								}
							};
							
							foreach(var item in non_mao_folder_ids)
							{
								checkFile(item.folder_id);
							}
						}
					}
					return ResultInfo.Ok;
				});
				
				//если закончилась версия файла или файл не существует или размер больше допустимого размера то удалить
				//если прошло время после синхронизации или открытия без синхронизации то удалить
				cache.try_transaction_rollback((dbc)=>
				{
					// Every file still in the map is referenced by nothing that must be kept, so
					// only its metadata and the retention settings decide.
					foreach(var kvp in fileMap)
					{
						var file_temp_path=kvp.Value;

						bool need_delete=false;

						var file_info=dbc.Table<Project.CDEsCache.boxFileInfo>().Where(row=>row.file_id==file_temp_path.file_id).FirstOrDefault();
						// A file with no cached metadata cannot be tied to a version and is
						// deleted.
						if((file_info==null)||(file_info.body==null))
						{
							need_delete=true;
						}
						else
						{
							var file_json=JsonConvert.DeserializeObject<File>(file_info.body);
							// A file whose name carries a version other than the current cached
							// one is an outdated download.
							if(file_json.file_version.id!=file_temp_path.version_id)
							{
								need_delete=true;
							}
							else
							if(settings.zenrovex.EnableMaxFileSize&&(file_temp_path.file.Length>settings.zenrovex.MaxFileSizeMB*1024*1024))
							{
								// Example: MaxFileSizeMB 50 gives a limit of 52,428,800 bytes.
								need_delete=true;
							}
							else
							if(settings.zenrovex.EnableRemoveBySyncOpenDate)
							{
								DateTime dt=DateTime.MinValue;
								// Setting 1 measures age from the last open only. Any other value
								// uses the later of the open and sync times, so Idle syncs also
								// keep a file alive.
								if(settings.zenrovex.RemoveBySyncOpenDate==1)
								{
									dt=file_info.opened_at;
								}
								else dt=file_info.opened_at>file_info.synced_at?file_info.opened_at:file_info.synced_at;
								// Example: RemoveBySyncOpenDateDays 30 deletes a file last opened
								// or synced 31 days ago.
								if((DateTime.UtcNow-dt).TotalDays>settings.zenrovex.RemoveBySyncOpenDateDays)
								{
									need_delete=true;
								}
							}
						}
						if(need_delete)
						{
							try{file_temp_path.file.Delete();}catch(Exception ex){Log.Write(ex.ToString());}
							continue;
						}
						// The surviving files are returned with their last open time only when
						// temp size trimming is enabled, so the caller can remove the oldest
						// first.
						if(settings.zenrovex.EnableMaxTempSize)
						{
							res.Add(new Project.GCLastOpenFile{last_open=file_info.opened_at,file=file_temp_path.file});
						}
					}
					return ResultInfo.Ok;
				});
			}
			catch(Exception ex)
			{
				// Any exception is logged and the list gathered so far is returned.
				Log.Write(ex.ToString());
			}
			return res;
		}
		#endregion
		#region Cached DB
		/// <summary>
		/// Scans every cached folder body and returns the first folder whose children list the
		/// file. The result is null for an empty id or when no cached folder holds it.
		/// </summary>
		static public Folder GetCachedFolderByFileId(Project project,string file_id)
		{
			if(string.IsNullOrEmpty(file_id)) return null;
			Folder res=null;
			project.cdesCache.try_transaction_rollback((dbc)=>
			{
				foreach(var folder_cache in dbc.Table<Project.CDEsCache.boxFolderInfo>().Deferred())
				{
					if(folder_cache.body!=null)
					{
						Folder folder=JsonConvert.DeserializeObject<Folder>(folder_cache.body);
						if((folder.item_collection!=null)&&(folder.item_collection.entries!=null))
						{
							foreach(ItemShort p in folder.item_collection.entries)
							{
								if((p.type=="file")&&(p.id==file_id))
								{
									res=folder;
									break;
								}
							}
						}
					}
					// Stops the scan at the first match.
					if(res!=null) break;
				}
				return ResultInfo.Ok;
			});
			return res;
		}
		#endregion
	}
}
