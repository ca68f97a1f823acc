/*
 * Keeps a project's files in one of two storage backends and gives callers one interface for
 * reading, writing, enumerating and closing them. The backends are a folder holding a `.db` SQLite
 * database, or a zip archive. Static factories build the object from a path, then open, create or
 * raw-open the storage. Folder opens may migrate the database schema before `getProjectParams` and
 * `DB` are loaded. Most members act on the shared `storage` field, and many throw
 * `NotImplementedException` unless it is a `ZipStorage`. `ItemsInfo` maps each `FileType` to a
 * directory and extensions; the path helpers, thumbnail-name helpers and misc-item lookups build
 * on that map. Edited parameters live in `localParams`: `FlushAndSave` snapshots them into
 * `localParamsCopy`, `AbortChanges` restores that snapshot, and `Dispose` notifies listeners
 * before closing the cache and storage.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;

using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Checksum;

using SQLite;
using LitJson;

using vim;

using amazon.lib;

using ralveto.db;

namespace ralveto
{
	//--------------------------------------
	//
	public partial class Project : IEnumerable<ProjectEntry>, IDisposable
	{	
#region ZENROVEX content

		CDEsCache _cdesCache = null;
		/// <summary>
		/// Created on first access and reused until `Dispose` closes it and sets the field back to
		/// null, so a later access would create a new cache.
		/// </summary>
		public CDEsCache cdesCache { get { if (_cdesCache == null) { _cdesCache = new CDEsCache(this); } return _cdesCache; } }

		/// <summary>
		/// The base implementation answers at once, on the caller's thread, with `AccessDenied`, a
		/// null path and a null extension, whatever the other arguments are. Nothing happens when
		/// `answer` is null. Subclasses override this to fetch content.
		/// </summary>
		public virtual void RequestContent(ZENROVEXLink link, ZENROVEXLink.FileDownloadSrc src, int timeout, Action<ResultInfo, string, CDEsCache.FileExt> answer, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1, long max_size = -1)
		{
			if (answer != null)
				answer( new ResultInfo( Result.AccessDenied, "Not cloud project", null ), null, null );
		}
		/// <summary>
		/// Convenience overload that forwards every argument and uses a timeout of 0.
		/// </summary>
		public void RequestContent(ZENROVEXLink link, ZENROVEXLink.FileDownloadSrc src, Action<ResultInfo, string, CDEsCache.FileExt> answer, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1, long max_size = -1)
		{
			RequestContent( link, src, 0, answer, progress, numAttemps, priority, max_size );
		}

		// Gets the cache file 
		public virtual string GetCacheFilePath(ZENROVEXLink link)
		{
			// The base implementation has no cache location for any link and returns null.
			return null;
		}


#endregion

		public string Name { get; private set;}
		public string ProjectPath { get; private set;}

		public string Title
		{
			// Falls back to `Name` when there are no parameters or the stored title is null or
			// empty. For example, an empty title on a project named `house` reads back as `house`.
			get { return (Params != null && !String.IsNullOrEmpty( Params.title )) ? Params.title : Name; }
			set
			{
				// The constructor calls this setter before any storage is opened. `localParams` is
				// therefore created here when `Params` is still null.
				if (Params == null)
					localParams = new ProjectParams();
				Params.title = value;
			}
		}

		public const string VimedSceneName = "scene.vimed";

		protected const string CustomPropsFileName = "objectcustomprops";
		protected const string SettingsFileName = "settings";

		///<summary>Custom properties file name. It is stored in the project directory</summary>
		public const string CustomPropsFilePath = ".jalrinex/" + CustomPropsFileName;

		///<summary>Settings file name. It is stored in the project directory</summary>
		public const string SettingsFilePath = ".jalrinex/" + SettingsFileName;

		///<summary>Table files directory</summary>
		public const string VimTablesDir = ".vims/";

		///<summary>Project files extension</summary>
		public const string Extension = ".vimproj";



		///<summary>Project thumbnail extension</summary>
		public const string ScreenshotExtension = ".jpg";

		/// <summary>
		/// secord thumb suffix for videos
		/// </summary>
		public const string THUMB_SUFFIX = "_thumb";
		public const string THUMB_CLOUD_SUFFIX = "_small";

		/// <summary>
		/// Builds a relative scene path. With `isProject` set, only the file part of `key` is used:
		/// key `a/b.x` and revision `_3` give `.project/b.x_3`. Otherwise the defaults give
		/// `.scene/viewer/`, with the empty revision leaving a trailing slash.
		/// </summary>
		public static string getCloudScenePath(string key = "viewer", string revisionStr = "", bool isProject = false)
		{
			if (isProject)
			{
				return string.Format(".{0}/{1}{2}", ProjectFolder, Path.GetFileName(key), revisionStr);
			}
			else return string.Format(".scene/{0}/{1}", key, revisionStr);
		}


		///<summary>Scene file name</summary>
		public const string SceneName = "scene";

		///<summary>Sky file name</summary>
		public const string SkyName = ".sky/panorama";

		///<summary>Water mark file name</summary>
		public const string WatermarkName = "watermark";

		///<summary>Project file name</summary>
		public const string ProjectFolder = "project";


		/// <summary>
		/// Callback to show released project reference
		/// </summary>
		public static Action<ProjectReference> ProjectClosed;

		///<summary>If true this object has been disposed</summary>
		protected bool _disposed;

		///<summary>Changes flags to be updaated</summary>
		ChangesFlags updateFlags;

		///<summary>Project reference instance. Initialized at the first call of GetProjectReference()</summary>
		protected ProjectReference projectReference;

		///<summary>Actually the project database</summary>
		protected DB data;

		///<summary>Last project modification date</summary>
		DateTime? date;

		private MemDB _memDB = null;
		/// <summary>
		/// Two lazily created in-memory databases share this project and differ only in the flag
		/// passed to `MemDB`. Each is built once, on first use.
		/// </summary>
		MemDB memDB { get { if (_memDB == null) _memDB = new MemDB( this, false ); return _memDB; } }

		private MemDB _memDB2 = null;
		MemDB memDB2 { get { if (_memDB2 == null) _memDB2 = new MemDB( this, true ); return _memDB2; } }

		public bool IsDisposed { get { return _disposed; } }


		public const string ThumbnailDir = ".thumbnails";
		protected const string LocalCopyDir = ".localcopy/";

		public static ItemNewGuidDelegate ItemNewGuidFunc;

		/// <summary>
		/// Raised by `FlushAndSave` with the flags collected since the last save or abort.
		/// </summary>
		public event Action<ChangesFlags> ProjectChanged;

		private ProjectParams localParams;
		/// <summary>
		/// Snapshot taken at the end of each `FlushAndSave`. `AbortChanges` clones it back into
		/// `localParams`.
		/// </summary>
		private ProjectParams localParamsCopy;

		/// <summary>
		/// be called when viewerBranch changed
		/// </summary>
		public static Action<bool> OnViewerBranchChanged;
		public static Action<ProjectExternalLinks> OnExternalLinksChanged;


		ProjectRev __currentProjectRev;
		bool _currentProjectRev_isSelected = false;

		private bool documentsCacheSleep = false;
		private Dictionary<string, IDocument> documents_cache = new Dictionary<string, IDocument>();

		public static Action OnEditorSettingsChanged;
		public static Action OnViewerSceneChanged;
		public static Action OnTrumbChanged;
		public static Action<ViewPoint> OnHomeViewPointChanged;

		public static Action<List<IDocument>> OnDocumentListAdded;
		public static Action<List<IDocument>> OnDocumentListRemoved;
		public static Action<List<DocumentChange>> OnDocumentListChanged;
		public static Action<List<IDocument>> OnDocumentListClosed;

		public static Action<Project> OnLastDateLoadFullCache;
		public static Action<Project> OnLastDateUpdateDB;

		/// <summary>
		/// sheetId -> linkId
		/// </summary>
		Dictionary<string, string> mapSheet2ZENROVEXLink = new Dictionary<string, string>();
		/// <summary>
		/// By its type, the inverse of the map above: one key to a set of values.
		/// </summary>
		Dictionary<string, HashSet<string>> mapZENROVEXLink2Sheets = new Dictionary<string, HashSet<string>>();

		bool documents_cache_enabled = true;
		bool _editorSettingsChanged = false;
		bool _viewerSceneChanged = false;
		bool _trumbChanged = false;
		bool _documentsCacheHomeViewPointChanged = false;

		List<IDocument> _documentsCacheAdded = null;
		List<IDocument> _documentsCacheRemoved = null;
		List<DocumentChange> _documentsCacheChanged = null;
		Action doDocumentsCacheAction;
		bool viewer_branch_changed_enable = true;

		readonly Dictionary<int,LinkLocation> linkLocationsByContentId = new Dictionary<int, LinkLocation>();

		Dictionary<ulong, VimedTreeNode> bind3dmap;


		//------Oldest-prj4-------

		SceneDesc oldestSceneDesc = null;




		private ViewerSceneProps prj4_viewerSceneProps = null;


		/// <summary>
		/// Standard dispose pattern. `Dispose(true)` releases everything and the finalizer call is
		/// suppressed.
		/// </summary>
		public void Dispose()
		{
			Dispose( true );
			GC.SuppressFinalize( this );
		}

		protected virtual void doDispose()
		{
		}

		/// <summary>
		/// Order matters here. The `doDispose` hook runs first. `ProjectClosed` is raised while
		/// `storage` is still set, because `IsOpened` checks it and `GetProjectReference` reads
		/// `Params`; a listener exception is logged and does not stop cleanup. The CDE cache and
		/// viewer scene properties are released next, and storage is closed last. A repeat call
		/// returns at once.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (_disposed)
				return;

			if (disposing)
			{
				doDispose();

				// The listener is only told about projects whose storage is still open.
				if (ProjectClosed != null && IsOpened)
				{
					try
					{
						ProjectClosed.Invoke( GetProjectReference() );
					}
					catch (Exception ex)
					{
						Log.Write( "Exception at ProjectClosed: [{0}]", ex.Message );
					}
				}

				if (_cdesCache != null)
				{
					_cdesCache.Close();
					_cdesCache = null;
				}

				ViewerSceneDisposeProps();

				if (storage != null)
				{
					storage.Close();
					storage = null;
				}

				_disposed = true;
			}
		}

		/// <summary>
		/// Used by members that must fail on a closed project. It throws with the runtime type
		/// name.
		/// </summary>
		protected void ThrowIfDisposed()
		{
			if (_disposed)
				throw new ObjectDisposedException( GetType().FullName );
		}

		public virtual bool IsLocal { get { return true; } }

		/// <summary>
		/// The reference is built once, from the bucket name, path and local storage path of
		/// `Params` at the time of the first call. Later calls return that same instance even if
		/// the parameters change.
		/// </summary>
		public ProjectReference GetProjectReference()
		{
			if (projectReference == null)
				projectReference = new ProjectReference( Params.bucketName, ProjectPath, Params.GetLocalStoragePath() );
			return projectReference;
		}


#region Static constructors

		/// <summary>
		/// `Name` is the file name without its extension: `C:/p/house.vimproj` gives `house`.
		/// Assigning `Title` goes through its setter, which creates `localParams` when needed.
		/// </summary>
		protected Project(string path)
		{
			Name = Path.GetFileNameWithoutExtension(path);
			ProjectPath = path;
			Title = Name;
		}

		/// <summary>
		/// Looks in `sqlite_master` for a table named `CloudFileFingerprint`. The column is aliased
		/// to `author` so the row maps onto `Responce`. Returns true when at least one row comes
		/// back.
		/// </summary>
		public static bool isExistTableCloudFileFingerprint(SQLiteConnection dbc)
		{
			List<Responce> ret = dbc.Query<Responce>(
				"SELECT name AS author FROM sqlite_master WHERE type='table' AND name='CloudFileFingerprint'"
			 );
			return ret != null && ret.Count > 0;
		}
		

		/// <summary>
		/// Migrates a folder database in one committed transaction and returns the result. A
		/// cleared project is skipped and reported as success.
		/// </summary>
		ResultInfo checkSchemaDB()
		{
			if (IsCleared)
				return ResultInfo.Ok;

			// For every location whose `cloud_flags` has the bit with value 2 set, the lowercased
			// cloud path is hashed into a fingerprint. Matching `CloudContent` and
			// `CloudFileFingerprint` rows are inserted only when no `CloudContent` row has that
			// hash yet. Repeated paths are therefore inserted once, because the second lookup
			// finds the first insert. Null content or an empty cloud path adds nothing.
			Action<SQLiteConnection,IContent> checkContent =
				delegate(SQLiteConnection dbc, IContent content)
				{
					if (content == null)
						return;

					int n = content.Pathes();
					for (int i = 0; i < n; ++i)
					{
						vim.ItemLocation loc = content.GetLocation( i );
						if (loc != null && (loc.cloud_flags & 2) != 0)
						{
							string cloud_path = content.CloudPathByIndex( i );
							string lpath = cloud_path?.ToLowerInvariant();
							// The hash is computed before the emptiness check below; a null path
							// reaches `vim.Hash.Long` as null but its result is then not used.
							long cloud_fingerprint = (long)vim.Hash.Long( lpath );
							if (!String.IsNullOrEmpty( cloud_path ))
							{
								CloudContent cc_array = dbc.Table<CloudContent>().Where(row => row.hash == cloud_fingerprint).FirstOrDefault();
								if (cc_array == null)
								{
									vim.ItemLocation cc_loc = new vim.ItemLocation
									{
										file_name = cloud_path,
										cloud_flags = loc.cloud_flags,
										cloud_hash = loc.cloud_hash,
										cloud_size = loc.cloud_size,
										hash = loc.hash,
										size = loc.size
									};
									CloudContent cc = new CloudContent
									{
										hash = cloud_fingerprint,
										location = vim.ItemLocation.SerializeToBytes( cc_loc )
									};
									dbc.Insert( cc );

									CloudFileFingerprint cff = new CloudFileFingerprint { hash = cloud_fingerprint };
									dbc.Insert( cff );
								}
							}
						}
					}
				};

			ResultInfo rc = try_transaction_commit(
				delegate(SQLiteConnection dbc)
				{
							List<ProjectInfo> ps = dbc.Query<ProjectInfo>("SELECT * FROM ProjectInfo");
							if (ps != null && ps.Count == 1)
							{
								// scheme prj db updated to 2.0.0
								ProjectInfo pi = ps[0];
								// Only a database with exactly one `ProjectInfo` row, version 200
								// and no packed content is converted. Any other database passes
								// through unchanged as `Ok`.
								if (pi.version == 200 && pi.packed_memdb_content == null)
								{
									IProjectScheme.v200 ischeme = createPacker_v200( dbc, pi );
									dbc.RunInTransaction( delegate
									{
										dbc.CreateTable<LenReceivedAmazonItem>();

										db.CloudContent.__fill_002( dbc );

										IProjectScheme.__convert_200_to_211( dbc, pi, ischeme );
									} );

									// These calls run after the inner transaction that created the
									// tables and converted the scheme, but still inside the outer
									// transaction. Each content group is therefore checked against
									// the converted data.
									checkContent( dbc, ischeme.getCameraContent() );
									checkContent( dbc, ischeme.getDataContent() );
									checkContent( dbc, ischeme.getScreenshotContent() );
									checkContent( dbc, ischeme.getSceneContent() );
									checkContent( dbc, ischeme.getVimPacketContent() );
									checkContent( dbc, ischeme.getVimtableContent() );
								}
							}
							return ResultInfo.Ok;
				}
			);

			// A failure is logged, and the result is returned so callers decide whether to close
			// storage or throw.
			if (!rc.IsSucceeded)
				Log.Write( "checkSchemaDB error: {0}", rc.ToString() );

			return rc;
		}



		// Folder


		protected void openOrCreateFolderStorage(string bucketName)
		{
			// Any storage already open is closed first, so the project never holds two backends.
			if (storage != null)
			{
				storage.Close();
				storage = null;
			}

			// The storage folder sits beside the project file and shares its name without the
			// extension. For example, `/p/house.vimproj` uses folder `/p/house` and database
			// `/p/house/.db`.
			string path = Path.Combine( Path.GetDirectoryName( ProjectPath ), Path.GetFileNameWithoutExtension( ProjectPath ) );
			String db_path = Path.Combine( path, ".db" );

			// An existing database is reopened and migrated. If the migration fails, the storage
			// is closed and control falls through to create new storage at the same path, rather
			// than throwing.
			if (File.Exists( db_path ))
			{
				// reOpen
				storage = FolderStorage.Open( path );

				ResultInfo ri = checkSchemaDB();
				if (!ri.IsSucceeded)
				{
					storage.Close();
					storage = null;
				}
				else
				{
					getProjectParams( bucketName );
					data = new DB( this );
					return;
				}
			}

			// create NEW


			storage = FolderStorage.Create( path );

			// Reached when there is no database, or when the schema check above failed. Parameters
			// and the `DB` wrapper are loaded only after storage exists.
			getProjectParams( bucketName );
			data = new DB( this );
		}

		/// <summary>
		/// Unlike the open-or-create variant, a missing database throws `DBNotFoundException`. A
		/// failed schema check closes storage and throws, with the check's exception as the inner
		/// exception. `readOnly` skips the schema check, and with it any migration writes.
		/// </summary>
		protected void openFolderStorage(string bucketName, bool readOnly = false)
		{
			if (storage != null)
			{
				storage.Close();
				storage = null;
			}

			string path = Path.Combine( Path.GetDirectoryName( ProjectPath ), Path.GetFileNameWithoutExtension( ProjectPath ) );

			String db_path = Path.Combine( path, ".db" );
			if (!File.Exists( db_path ))
			{
				throw new DBNotFoundException( string.Format( "FolderStorage: file not found [{0}]", db_path ) );
			}

			storage = FolderStorage.Open( path );

			if (!readOnly)
			{
				ResultInfo ri = checkSchemaDB();
				if (!ri.IsSucceeded)
				{
					storage.Close();
					storage = null;
					throw new Exception( string.Format( "FolderStorage: error check scheme db [{0}]", db_path ), ri.ex );
				}
			}


			getProjectParams( bucketName );
			data = new DB( this );
		}


		/// <summary>
		/// Opens the folder without a schema check, parameters or `DB` wrapper. When there is no
		/// database, `storage` is left as it was, which for a newly built project means null and
		/// `IsOpened` false.
		/// </summary>
		protected void openRawFolderStorage()
		{
			string path = Path.Combine( Path.GetDirectoryName( ProjectPath ), Path.GetFileNameWithoutExtension( ProjectPath ) );
			String db_path = Path.Combine( path, ".db" );
			if (File.Exists( db_path ))
			{
				storage = FolderStorage.Open( path );
			}
		}

		#endregion


#region Static factories

		/// <summary>
		/// Never throws for a missing database, because one is created instead.
		/// </summary>
		public static Project OpenOrCreate(string pathOrName, string bucketName = null)
		{
			Project prj = new Project( pathOrName );
			prj.openOrCreateFolderStorage( bucketName );
			return prj;
		}

		/// <summary>
		/// Same as `Open`, but any exception is logged and turned into a null result.
		/// </summary>
		public static Project TryOpen(string pathOrName, string bucketName = null, bool readOnly = false)
		{
			try
			{
				Project prj = new Project( pathOrName );
				prj.openFolderStorage( bucketName, readOnly );
				return prj;
			}
			catch (Exception ex)
			{
				Log.Write( "{0}", ex.ToString() );
				return null;
			}
		}

		/// <summary>
		/// Exceptions from a missing database or a failed schema check reach the caller.
		/// </summary>
		public static Project Open(string pathOrName, string bucketName = null, bool readOnly = false)
		{
			Project prj = new Project( pathOrName );
			prj.openFolderStorage( bucketName, readOnly );
			return prj;
		}

		public static Project OpenRawFolderStorage(string pathOrName)
		{
			Project prj = new Project( pathOrName );
			prj.openRawFolderStorage();
			return prj;
		}

		/// <summary>
		/// The given path becomes the zip destination, stamped with the current time.
		/// </summary>
		public static Project CreateZIP(string pathOrName)
		{
			Project prj = new Project( pathOrName );
			prj.createZIPStorage( pathOrName, DateTime.Now );
			return prj;
		}

		public static Project OpenZIP(string pathOrName)
		{
			Project prj = new Project( pathOrName );
			prj.openZIPStorage();
			return prj;
		}

		#endregion


		/// <summary>
		/// Only looks at the first character: `{"guid":"a"}` counts as JSON, while ` {` and an
		/// empty string do not.
		/// </summary>
		protected bool IsJsonString(string str)
		{
			return !string.IsNullOrEmpty( str ) && str[ 0 ] == '{';
		}


		/// <summary>
		/// The path is captured before `Dispose` so the file can be deleted once storage is closed.
		/// Without `disposeEnabled`, only the pending changes are dropped.
		/// </summary>
		public void RevertOrDispose(bool disposeEnabled, bool deleteFile = false)
		{
			if (disposeEnabled)
			{
				string pp = ProjectPath;
				Dispose();
				if (deleteFile)
					Utils.TryDeleteFile( pp );
			}
			else AbortChanges();
		}

		/// <summary>
		/// Restores the parameters saved by the last `FlushAndSave`. Before any save there is no
		/// snapshot, so the current `localParams` are kept. The change flags are always cleared.
		/// </summary>
		public void AbortChanges()
		{
			if (localParamsCopy != null)
				localParams = (ProjectParams)localParamsCopy.Clone();
			updateFlags = ChangesFlags.NONE;
		}


		/// <summary>
		/// Parameters are written only when their flag is set, then storage commits. Listeners get
		/// the flags before they are reset, so they can see what changed. The snapshot for
		/// `AbortChanges` is taken last and needs `localParams` to be non-null.
		/// </summary>
		public void FlushAndSave()
		{
			if ((updateFlags & ChangesFlags.PARAMS) != 0)
				writeRevisionParamsLocal( DateTime.Now, false, true );

			CommitUpdates();

			Log.Write( "FlushAndSave: {0}", updateFlags );

			if (ProjectChanged != null)
				ProjectChanged.Invoke( updateFlags );

			updateFlags = ChangesFlags.NONE;
			localParamsCopy = (ProjectParams)localParams.Clone();
		}



		public bool ReplaceFileInZIP(string entryName, Stream stream, DateTime? date, bool disposeStream = false, Action<Stream> writeFunc = null, Func<long> getLength = null)
		{
			return storage.ReplaceFileInZIP( entryName, stream, date, disposeStream, writeFunc, getLength );
		}


		/// <summary>
		/// True from a successful open or create until `Dispose` clears `storage`.
		/// </summary>
		public bool IsOpened { get { return storage != null; } }

		/// <summary>
		/// Only folder storage carries the cleared property; zip storage and a closed project
		/// report false.
		/// </summary>
		public bool IsCleared
		{
			get
			{
				if (storage != null && storage is FolderStorage)
					return Prj4_PropAsBool( ralveto.db.ProjectPropType.project_cleared );

				return false;
			}
		}

		public bool IsEntryExist(string entryName)
		{
			if (storage == null)
				return false;
			return storage.IsEntryExist( entryName );
		}


		/// <summary>
		/// `date` is always the current time, not the entry's time, and it is set even when null is
		/// returned.
		/// </summary>
		public Stream GetFileStream(string fileName, out DateTime date, bool bOnlyDate = false, long? zcrc = null /* in */)
		{
			date = DateTime.Now;
			if (storage == null)
				return null;
			// A missing entry is null, as in a zip (a folder's OpenEntry throws for a missing file).
			if (storage is FolderStorage && !File.Exists( (storage as FolderStorage).EntryFullFileName( fileName ) ))
				return null;

			return storage.OpenEntry( fileName );
		}



	#region Delete, Create, Add, ZipManager ( ONLY ZipStorage)

		/// <summary>
		/// Delete file from ZIP (IMPLEMENTED ONLY FOR ZipStorage)
		/// </summary>
		/// <param name="del_file"></param>
		/// <returns></returns>
		public bool DeleteFileFromZIP(string del_file)
		{
			// Only zip storage supports deletion; a folder project throws.
			ZipStorage zs = storage as ZipStorage;
			if (zs != null)
			{
				return zs.zipManager.DeleteFileFromZIP(del_file);
			}
			else
				throw new NotImplementedException();
		}

		/// <summary>
		/// Replaces the current storage with a new zip at `destinationZIP`, then adds the stream as
		/// its only entry. Only `IOException` is caught and turned into false. When `disposeStream`
		/// is set, the stream is disposed on success and on failure alike.
		/// </summary>
		public bool CreateNewZIPWithFile(string entryName, string destinationZIP, Stream stream, bool disposeStream, DateTime? date, bool compress = true)
		{
			try
			{
				createZIPStorage( destinationZIP, date, compress );
				if (storage == null) return false;
				Add( stream, entryName );
			}
			catch (System.IO.IOException ex)
			{
				Console.WriteLine( "Ex: {0}", ex );
				return false;
			}
			finally
			{
				if (disposeStream)
					if (stream != null)
						stream.Dispose();
			}
			return true;
		}


		protected void createZIPStorage(string destinationZIP, DateTime? date, bool compress = true)
		{
			if (storage != null)
			{
				storage.Close();
				storage = null;
			}
			storage = ZipStorage.Create( destinationZIP, date, compress );
		}

		/// <summary>
		/// After the zip opens, parameters are read from its entries file when present. If the
		/// entry is absent, the `localParams` created by the constructor are kept.
		/// </summary>
		protected void openZIPStorage()
		{
			if (storage != null)
			{
				storage.Close();
				storage = null;
			}
			storage = ZipStorage.Open( this );
			// `ZipStorage.Open` may yield null; the null check here avoids dereferencing it.
			ProjectEntry entries = storage == null ? null : storage.GetEntry( ProjectParams.EntriesFileName );
			if (entries != null)
				using (Stream stream = storage.OpenEntry( entries.Name ))
					localParams = ProjectParams.Create( stream, entries.DateTime );
		}


		/// <summary>OLD VERSION PROJECT 4</summary>
		public vim.VimedTreeNode findVimedTreeNode(string sceneId, vim.Transform_d tr, vim.CadModelMergeData merge_data)
		{
			return data.findVimedTreeNode( sceneId, tr, merge_data );
		}


		public vim.VimedTreeNode SetReferenceMode()
		{
			return data.SetReferenceMode();
		}

		public vim.VimedTreeNode UsePrevLinks()
		{
			return data.UsePrevLinks();
		}

		/// <summary>
		/// Rewrites each node's index to its position in `scene_remaps`, or -1 when absent. For
		/// example, with remaps {7,3,5}, index 3 becomes 1 and index 9 becomes -1. A leaf reports
		/// whether it was found. A node with children reports true if any child was found, whatever
		/// its own result, and the recursive call comes before `ret` is set so every child is
		/// always rewritten.
		/// </summary>
		bool updateVimedTreeNode(vim.VimedTreeNode node, int[] scene_remaps)
		{
			node.index = Array.IndexOf( scene_remaps, node.index );
			bool ret = node.index >= 0;

			if (node.childs != null)
			{
				ret = false;
				foreach (vim.VimedTreeNode n in node.childs)
				{
					if (updateVimedTreeNode( n, scene_remaps ))
						ret = true;
				}
			}

			return ret;
		}




		public vim.VimedTreeNode LinkLoc { get { return data.linkLoc.root; } }

		public vim.VimedsLocation PropsLocs { get { return data.propsLocs; } }

		// returns MemoryStream if fileName exist in project
		public MemoryStream ExtractFileToStream(string fileName, out DateTime date, bool bOnlyDate = false)
		{
			// The date stays at its default when storage is closed or the entry is missing, and
			// becomes the current time once the entry is found.
			date = new DateTime();
			if (storage == null)
				return null;

			MemoryStream stream = null;
			using (Stream instream = storage.OpenEntry( fileName ))
			{
				if (instream == null)	// instream == null where file not exist in zip
					return null;
				date = DateTime.Now;
				stream = new MemoryStream();
				// The whole entry is copied into memory in 64 KB chunks and rewound, so callers
				// read it from position 0 after the source stream is closed.
				StreamUtils.Copy( instream, stream, new byte[ 64 * 1024 ] );
				stream.Position = 0;
			}
			return stream;
		}

		/// <summary>
		/// Chunked extraction is provided only by the zip manager; folder storage throws.
		/// </summary>
		public Stream ExtractFileToChunkedStream(string fileName, out DateTime date, out long zcrc, bool bOnlyDate = false)
		{
			ZipStorage storage = this.storage as ZipStorage;
			if (storage != null)
				return storage.zipManager.ExtractFileToChunkedStream( fileName, out date, out zcrc, bOnlyDate );
			
			throw new NotImplementedException();
		}

		/// <summary>
		/// Zip-only; folder storage throws rather than returning false.
		/// </summary>
		public bool GetEntryCrc(string entryName, out long crc)
		{
			ZipStorage storage = this.storage as ZipStorage;
			if (storage != null)
			{
				return storage.zipManager.GetEntryCrc( entryName, out crc );
			}
			else
				throw new NotImplementedException("GetEntryCrc folder storage");
		}

		/// <summary>
		/// Zip-only, like the CRC lookup above.
		/// </summary>
		public long GetEntrySize(string entryName)
		{
			ZipStorage storage = this.storage as ZipStorage;
			if (storage != null)
				return storage.zipManager.GetEntrySize( entryName );
			else
				throw new NotImplementedException( "GetEntrySize folder storage" );
		}

		public ProjectEntry GetEntry(string name)
		{
			return storage.GetEntry( name );
		}


		public void CommitUpdates()
		{
			storage.CommitUpdates();
		}

		public void TryBeginUpdate()
		{
			storage.TryBeginUpdate();
		}

		/// <summary>
		/// The opened file stream is handed over with `disposeStream` set, so storage closes it.
		/// The stream overload below passes false, leaving the caller to dispose its own stream.
		/// </summary>
		public void Add(string srcFilePath, string entryName)
		{
			ReplaceFileInZIP( entryName, File.OpenRead( srcFilePath ), null, true );
		}

		public void Add(Stream stream, string entryName, Action<Stream> writeFunc = null)
		{
			ReplaceFileInZIP( entryName, stream, null, false, writeFunc );
		}

		public void AddFileToZIP(string[] sourceFiles, string[] entryNames = null)
		{
			throw new NotImplementedException();
		}
		#endregion

		#region Enumerable

		public IEnumerator<ProjectEntry> GetEnumerator()
		{
			return getEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return getEnumerator();
		}

		/// <summary>
		/// A zip uses its own enumerator. Any other storage is cast to `FolderStorage`, and its
		/// files are listed recursively and turned into entries lazily as the enumerator advances.
		/// For example, folder `/p/house` and file `/p/house/.sky/panorama` give entry
		/// `.sky/panorama`.
		/// </summary>
		private IEnumerator<ProjectEntry> getEnumerator()
		{
			if (storage is ZipStorage)
				return new ZipEnumerator( storage as ZipStorage );
			// A folder project's entries are its files, named relative to the folder with '/' as in a zip.
			var folder = (FolderStorage)storage;
			return Directory.EnumerateFiles( folder.folderPath, "*", SearchOption.AllDirectories )
				.Select( f => folder.GetEntry( f.Substring( folder.folderPath.Length ).TrimStart( '/', '\\' ).Replace( '\\', '/' ) ) ).GetEnumerator();
		}

		#endregion

        public void SetDate(DateTime date)
        {
            this.date = date;
		}

		#region zip manager

		public ZipManager zipManager
		{
			get
			{
				ZipStorage storage = this.storage as ZipStorage;
                return storage == null ? null : storage.zipManager;
			}
		}

        #endregion

		/// <summary>
		/// A null `crcc` is replaced by a new `Crc32`, so callers can start with null and get the
		/// instance back. A non-null one keeps accumulating across calls. The stream is read in
		/// 4096-byte chunks. When `seekToZero` is set and the stream can seek, it is rewound before
		/// and after, so the caller can reuse it.
		/// </summary>
		public static void UpdateCRC(ref Crc32 crcc, Stream stream, bool seekToZero = true)
		{
			if (seekToZero && stream.CanSeek)
				stream.Position = 0;

			if (crcc == null)
				crcc = new Crc32();
			byte[] buf = new byte[ 4096 ];
			int len;
			while ((len = stream.Read( buf, 0, buf.Length )) > 0)
			{
				crcc.Update( new ArraySegment<byte>( buf, 0, len ) );
			}

			if (seekToZero && stream.CanSeek)
				stream.Position = 0;

		}

        /// <summary>
        /// Returns the first listed file that does not end in `.vim` and whose name without
        /// extension equals `sceneName`. For `scene`, `shots/scene.jpg` matches and `scene.vim` is
        /// skipped.
        /// </summary>
        public string GetScenePreviewName(string sceneName)
        {
            var str_list = GetFilesList(FileType.Unknown);
            if (str_list == null)
                return null;
            foreach(var str in str_list)
            {
                if (str.EndsWith(".vim"))
                    continue;
                if(System.IO.Path.GetFileNameWithoutExtension(str)==sceneName)
                    return str;
            }
            return null;
        }

        #region get

        /// <summary>
        /// Only four misc item kinds have a file type; every other kind maps to `Unknown`.
        /// </summary>
        public static FileType getFileType(vim.SMiscFileItem.TypeEnum t)
        {
            switch(t)
            {
                case SMiscFileItem.TypeEnum.Screenshot:
                    return FileType.Screenshot;
                case SMiscFileItem.TypeEnum.Track:
                    return FileType.Track;
                case SMiscFileItem.TypeEnum.Sheet:
                    return FileType.Sheets;
                case SMiscFileItem.TypeEnum.Viewpoint:
                    return FileType.Views;
            }
            return FileType.Unknown;
        }

        /// <summary>
        /// Matches `.thumbnails` anywhere in the name, not just as a directory.
        /// </summary>
        public static bool IsThumbnailName(string name)
        {
            return name.IndexOf(ThumbnailDir) >= 0;
        }

        /// <summary>
        /// Inserts the thumbnail folder before the file name: `screens/a.jpg` gives
        /// `screens/.thumbnails/a.jpg`. A bare `a.jpg` gives `/.thumbnails/a.jpg`, which
        /// `CleanName` turns into `.thumbnails/a.jpg`. Names that already contain the folder are
        /// returned unchanged.
        /// </summary>
        public static string ToThumbnailName(string name)
        {
            if (name.IndexOf(ThumbnailDir) >= 0)
                return name;
            return ICSharpCode.SharpZipLib.Zip.ZipEntry.CleanName(Path.GetDirectoryName(name) + "/" + ThumbnailDir + "/" + Path.GetFileName(name));
        }

		/// <summary>
		/// Takes the file name and strips the type's thumbnail extension when it ends with it. For
		/// example, with `.jpg`, `x/.thumbnails/abc.jpg` gives `abc`.
		/// </summary>
		protected string GetShortName(string name, FileType type)
		{
			string shortName = Path.GetFileName( name );
			string ext = ItemsInfo[ (int)type ].thumbExt;
			if (String.IsNullOrEmpty( ext ))
				return shortName;

			if (shortName.EndsWith( ext ))
				shortName = shortName.Substring( 0, shortName.Length - ext.Length );

			return shortName;
		}

		/// <summary>
		/// Removes `.thumbnails` plus the single separator after it: `screens/.thumbnails/a.jpg`
		/// gives `screens/a.jpg`. This is the inverse of `ToThumbnailName`.
		/// </summary>
		protected internal static string FromThumbnailName(string name)
		{
			var prefixIdx = name.IndexOf(ThumbnailDir);
			if (prefixIdx < 0)
				return name;

            return name.Substring(0, prefixIdx) + name.Substring(prefixIdx + ThumbnailDir.Length + 1);
		}
		/// <summary>
		/// Strips the key and one separator character only when something follows them. For
		/// example, with key `screens`, `screens/a.jpg` gives `a.jpg`, while `screens/` is left as
		/// is.
		/// </summary>
		public static string MakeShortName(string str, string key)
		{
			string short_str = Project.FromThumbnailName(str);
			if (short_str.StartsWith(key) && short_str.Length > key.Length + 1)
			{
				short_str = short_str.Substring(key.Length + 1);
			}
			return short_str;
		}

		/// <summary>
		/// `Unknown` keeps the name as given; other types are placed under their directory.
		/// `CleanName` turns the backslashes `Path.Combine` may insert into forward slashes.
		/// </summary>
		public static string MakePath(FileType fileType, string nameOrPath)
		{
			string dir = ItemsInfo[ (int)fileType ].Dir;

			string path = (fileType == FileType.Unknown ? nameOrPath : Path.Combine( dir, nameOrPath ));
			return ICSharpCode.SharpZipLib.Zip.ZipEntry.CleanName( path );
		}
		public static bool IsNeedThumb(Project.FileType fileType)
		{
			return ItemsInfo[( int )fileType].NeedThumbnail;
		}

		/// <summary>
		/// Appends the thumbnail extension for previews, or the item extension otherwise, unless
		/// the name already ends with it. Full-size sheets go into the tiles subfolder of the sheet
		/// directory. Previews are routed into the thumbnail folder.
		/// </summary>
		public static string MakeItemPath(FileType fileType, string nameOrPath, bool preview = false)
		{
			string name;
			string dir;

			if (preview)
			{
				string ext = ItemsInfo[ (int)fileType ].thumbExt;
				if (!String.IsNullOrEmpty( ext ) && !nameOrPath.EndsWith( ext ))
					nameOrPath += ext;
			}
			else
			{
				string ext = ItemsInfo[ (int)fileType ].Ext;
				if (!String.IsNullOrEmpty( ext ) && !nameOrPath.EndsWith( ext ))
					nameOrPath += ext;
			}
			dir = ItemsInfo[ (int)fileType ].Dir;
			if (fileType == FileType.Sheets && !preview)
				dir = Path.Combine( dir, vim.SSheet.TILES_FOLDER );

			name = (fileType == FileType.Unknown ? nameOrPath : Path.Combine( dir, nameOrPath ));
			return preview ? ToThumbnailName( name ) : ICSharpCode.SharpZipLib.Zip.ZipEntry.CleanName(name);
		}
		
		/// <summary>
		/// Only files whose directory exactly equals one of the type directories from `Screenshot`
		/// to `Sound` count; files in subfolders do not.
		/// </summary>
		static internal bool IsMiscEntry(ZipEntry entry)
		{
			if (!entry.IsFile)
				return false;

			string path = Path.GetDirectoryName( entry.Name );
			for (int i = (int)FileType.Screenshot; i <= (int)FileType.Sound; ++i)
			{
				if (path == ItemsInfo[ i ].Dir)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Prefix match in `ItemsInfo` order starting at `Screenshot`, so the first listed
		/// directory that prefixes the path wins.
		/// </summary>
		public static FileType GetTypeFromPath(string path)
		{
			for (int i = (int)FileType.Screenshot; i < ItemsInfo.Length; ++i)
			{
				if (path.StartsWith( ItemsInfo[ i ].Dir ))
					return ItemsInfo[ i ].Type;
			}
			return FileType.Unknown;
		}

		/// <summary>
		/// `fileType` is left unchanged when no misc directory prefixes the name. The result is
		/// both written through `ref` and returned.
		/// </summary>
		protected static FileType FindMiscFileType(string nameOrPath, ref FileType fileType)
		{
			foreach (ItemInfo info in ItemsInfo)
			{
				if (info.IsMiscFile && nameOrPath.StartsWith( info.Dir ))
				{
					fileType = info.Type;
					break;
				}
			}
			return fileType;
		}

		/// <summary>
		/// Returns the type directory a preview entry belongs to, or null when the entry is not a
		/// preview to import.
		/// </summary>
		static string IsMiscPreviewEntry(ProjectEntry entry)
		{
			if (!entry.IsFile)
				return null;

			string path = System.IO.Path.GetDirectoryName(entry.Name);
			FileType fileType = GetTypeFromPath( entry.Name );
			if (fileType == FileType.Unknown)
				return null;

			string projDir = ItemsInfo[ (int)fileType ].Dir;
			// Markers, sounds and entries in a subfolder take this branch. A subfolder that is a
			// prefix of the local-copy folder is rejected; for example, `screens/.localcopy`
			// leaves `.localcopy`, which `.localcopy/` starts with. Sheets count only inside the
			// thumbnail folder.
			if (fileType == FileType.Marker || fileType == FileType.Sound || path.Length > projDir.Length)
			{
				// not only mics/screenshots folder
				if (path.Length > (projDir.Length + 1) && LocalCopyDir.StartsWith( path.Substring( projDir.Length + 1 ) ))
					return null;		// some files in localCopy contains miscs/screenshots in file name, so IsMiscPreviewEntry return 'true' -- ignore such files. They are imported in DB

				if (fileType == FileType.Sheets && !path.EndsWith( ThumbnailDir ))
				{
					return null;
				}
				// Cuts the path back to the type directory's length; for example,
				// `screens/.thumbnails` gives `screens`.
				return path.Substring( 0, projDir.Length );
			}
			else
			{
				// Directly inside a type directory, only the sheet descriptor file counts.
				if (fileType == FileType.Sheets)
				{
					string name = System.IO.Path.GetFileName(entry.Name);
					if(name == vim.SSheet.SHEETS_DESC_FILE)
						return projDir;
				}
				return null;
			}
		}

		/// <summary>
		/// Only the screenshot and view branch can return a string: the matching JSON record from
		/// the local copy. Sheets and all other types return null and report through `screen`
		/// alone, which stays null when nothing matches.
		/// </summary>
		public string getItemInfoByGuid(string guid, FileType type, out MiscFileItem screen)
		{
			screen = null;
			if (type == FileType.Screenshot || type == FileType.Views)
			{
				guid = GetShortName( guid, type );
				List<string> infos = getLocalCopyMiscFiles( ItemsInfo[ (int)type ].Dir, true );
				foreach (string info in infos)
				{
					if (!IsJsonString( info ))
						continue;

					MiscFileItem item = JsonMapper.ToObject<MiscFileItem>( info );
					// Suffix match, so a longer guid that ends in the record's guid also matches.
					// Records that are not JSON were skipped above.
					if (guid.EndsWith( item.guid ))
					{
						screen = item;
						screen.type = type;
						return info;
					}
				}
			}
			else if (type == FileType.Sheets)
			{
				string shortName = GetShortName( guid, type );
				DateTime entryDate;
				// Sheets are looked up by comparing each sheet id, as text, with the short name in
				// the sheet descriptor. The preview link points at the sheet's thumbnail path.
				using (Stream stream = GetFileStream( MakePath( type, vim.SSheet.SHEETS_DESC_FILE ), out entryDate ))
				{
					if (stream != null)
					{
						vim.SSheets sheets = vim.SSheets.Deserialize( stream );
						foreach (vim.SSheet sheet in sheets.sheets)
						{
							if (sheet.id.ToString() == shortName)
							{
								screen = new MiscFileItem
								{
									guid = shortName,
									type = type,
									title = sheet.GetName(),
									previewImageLink = MakeItemPath( type, guid, true )
								};
								return null;
							}
						}
					}
				}
			}
			else
			{
				// Any other type gets an item built from the guid alone. Tracks also get a
				// duration and first frame from their stream, and a preview link from the
				// local-copy file whose short name equals the guid; when several match, the last
				// one wins.
				screen = new MiscFileItem();
				screen.type = type;
				screen.title = guid;
				screen.guid = guid;
				if (type == FileType.Track)
				{
					DateTime entryDate;
					using (Stream stream = GetItemStream2( guid, out entryDate, type, false ))
					{
						if (stream != null)
							screen.durationMS = tryGetTrackDuration( stream, out screen.firstFrame );
					}

					List<string> files = getLocalCopyMiscFiles( ItemsInfo[ (int)type ].Dir, true );
					if (files != null)
					{
						foreach (string file in files)
						{
							string shortName = MakeShortName( ProjectFile.ExtractName( file ), ItemsInfo[ (int)type ].Dir );
							if (shortName == guid)
								screen.previewImageLink = ProjectFile.ExtractName( file );
						}
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Maps a thumbnail back to its source entry. For sheets, the thumbnail folder becomes the
		/// tiles folder and the image extension is removed. Other types just drop the thumbnail
		/// folder.
		/// </summary>
		protected static string getEntryNameFromThumb(string thumbName, FileType fileType = FileType.Unknown)
		{
			if (fileType == FileType.Unknown)
				fileType = GetTypeFromPath( thumbName );

			string entryName;
			if (fileType == FileType.Sheets)
			{
				entryName = thumbName.Replace( ThumbnailDir, vim.SSheet.TILES_FOLDER );
				entryName = entryName.Replace( vim.SSheet.IMAGE_EXT, "" );
			}
			else
				entryName = FromThumbnailName( thumbName );
			return entryName;
		}

		/// <summary>
		/// Returns false only when `name` is outside the type's directory. Otherwise it returns
		/// true, and a missing JSON record adds the name to `unprocessedItems`, creating the list
		/// on first use.
		/// </summary>
		bool getItemInfo(FileType fileType, string name, out string value, ref List<MiscFileItem> unprocessedItems)
		{
			string dir = ItemsInfo[ (int)fileType ].Dir;
			value = null;
			if (!name.StartsWith( dir ))
				return false;

			getLocalCopyMiscFiles( dir, false );

			MiscFileItem item;
			value = getItemInfoByGuid( GetShortName( name, fileType ), fileType, out item );
			if (value == null)
			{
				if (unprocessedItems == null)
					unprocessedItems = new List<MiscFileItem>();
				unprocessedItems.Add( new MiscFileItem { title = name, type = fileType } );
			}
			return true;
		}

		/// <summary>
		/// Adds an entry's info to `diffFiles` under its type directory. It returns false for
		/// non-previews, incomplete parameters, the markers cache folder, sounds, skipped markers,
		/// and screenshots without a record.
		/// </summary>
		public bool TryAddMiscFile(Dictionary<string, DiffInfo> diffFiles, ProjectEntry entry, bool bSkipMarkers, ref List<MiscFileItem> unprocessedItems)
		{
			string dir;
			if ((dir = IsMiscPreviewEntry( entry )) == null || Params.incompleted)
				return false;

			string name = entry.Name;
			if (name.StartsWith( vim.MarkerAPI.Cache.ZipStorage.markers_folder ))
				return false;

			bool isMarker = Path.GetDirectoryName( name ) == ItemsInfo[ (int)FileType.Marker ].Dir;
			if (bSkipMarkers && isMarker)
				return false;

			if (Path.GetDirectoryName( name ) == ItemsInfo[ (int)FileType.Sound ].Dir)
				return false;

			// Markers always get CRC 0; other entries use their stored CRC.
			long crc = isMarker ? 0 : entry.Crc;
			string info = null;
			// Only screenshots are looked up here. For other types `info` stays null and falls
			// back to the name-plus-CRC form below.
			if (getItemInfo( FileType.Screenshot, name, out info, ref unprocessedItems ))
			{
				if (info == null)
					return false;
			}

			// A thumbnail whose source entry is missing is only logged; it is still added.
			if (!IsEntryExist( getEntryNameFromThumb( name ) ))
				Log.Write( "TryAddMiscFile : skipped thumb '{0}', no corresponding entry exist", name );

			if (String.IsNullOrEmpty( info ))
				info = ProjectFile.MakeNameCrc( name, crc );

			DiffInfo diff;
			// The first entry for a directory creates its `DiffInfo` with an empty local-copy
			// list; later entries append to its project list.
			if (diffFiles.TryGetValue( dir, out diff ))
				diff.projectVims.Add( info );
			else
				diffFiles.Add( dir, new DiffInfo { localCopyVims = new List<string>(), projectVims = new List<string> { info } } );
			return true;
		}

		#endregion
	}
}
