/*
 * Streams a converted scene from folder storage into Unity meshes and materials and keeps it
 * within a memory budget while the camera moves. PreLoadLocal opens or converts the storage, reads
 * the texture, material, fragment and object tables through memory-mapped files, builds the BVH
 * and starts two background threads. The walk thread (threadStepN) traverses each instance's BVH
 * front to back against frustum, clip and shadow planes, groups small fragments into combined
 * meshes, publishes a render list and queues loads, and evicts distant objects once memory passes
 * the green mark. The load thread fills native cycle buffers with vertex and texture bytes and
 * hands finished fragments to worksList, which Update drains on the main thread to build meshes
 * and textures before renderScene draws them. All byte counts meet in the shared Strategy struct
 * under lock_mem, and the screenshot state machine in renderUpdate sets how many fragments are
 * drawn each frame.
 */
using aux;
using amazon.lib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;
using ralveto;
using vim;



public sealed class SceneBuilder3 : SceneBuilder {
	#region Collect

	/// <summary>
	/// Scratch state for one triangle-collection query. Items is reused across queries and only the
	/// first ItemsCount entries belong to the current query; later entries are stale objects from
	/// earlier, larger queries.
	/// </summary>
	private struct Collect {
		public List<Object> Items;
		public int ItemsCount;

		// ReSharper disable once NotAccessedField.Local
		public QuantizedBvh.NodeOverlapCallback BvhCallbackNearest;
		// ReSharper disable once NotAccessedField.Local
		public QuantizedBvh.NodeOverlapCallback BvhCallbackRay;

		/// <summary>
		/// Set before each BVH query so the callback knows which instance's objects array the
		/// packed leaf ids refer to.
		/// </summary>
		public InstanceCadPart instanceCadPart;
		/// <summary>
		/// Bound to collectBvhItem once in the constructor, so no delegate is allocated per query.
		/// </summary>
		public QuantizedBvh.NodeOverlapCallback BvhProcess;
	}

	private Collect collect;

	#endregion

	#region SceneBuilder3

	/// <summary>
	/// The single live builder. Nested classes reach strategy, fileMapManager and the pools through
	/// it, so they only work while an instance exists; Close sets it to null.
	/// </summary>
	private static SceneBuilder3 THIS;
	private ralveto.Project         project;
	private List<Cad>           cads;
	private List<TextureMem>    nativeTextures;
	private RenderList          renderList;
	private UpdateData          update;
	private EnvData             env;
	/// <summary>
	/// Fragments handed to the main thread: loads from the load thread and unloads from the walk
	/// thread. Guarded by lock(worksList) and drained by execWorks.
	/// </summary>
	private CycleListStruct<FragmentLoad> worksList;
	/// <summary>
	/// Incremented once per execWorks call. The walk thread compares it so threadGC runs at most
	/// once between two main-thread drains, and strategyCheckAppMem samples app memory at most
	/// every third call.
	/// </summary>
	private int                 workExecCounter;
	private RayCast             rayCast;
	private Strategy            strategy;
	private ThreadData          thread;

	/// <summary>
	/// Caps for one combined fragment. threadCombine starts a new FragmentCombine in a slot when
	/// adding a fragment would pass either cap; for example a slot at 19,000 vertices plus a
	/// 1,500-vertex fragment gives 20,500, so a fresh combine is started.
	/// </summary>
	private const int MaxCombineVertixesCount = 20000;
	private const int MaxCombineIndexesCount = 60000;

	#region Native

	/// <summary>
	/// Native entry points. The cycle-buffer calls fill a pinned LoadFragmentArgs with arrays that
	/// a Buf holds until FreeFragmentBuf hands them back; the FileMap calls map a file handle and
	/// copy bytes out of the mapping; the fragment calls decode, ray-test or run a nearest-point
	/// test directly on mapped fragment bytes.
	/// </summary>
	[DllImport("StreamVIM", EntryPoint = "SceneBuilder_CycleBuf_AllocFragmentBuf")]
	private static extern bool SceneBuilder_CycleBuf_AllocFragmentBuf(IntPtr args, IntPtr result);

	[DllImport("StreamVIM", EntryPoint = "SceneBuilder_CycleBuf_FreeFragmentBuf")]
	private static extern void SceneBuilder_CycleBuf_FreeFragmentBuf(IntPtr result);

	[DllImport("StreamVIM", EntryPoint = "SceneBuilder3_FileMap_New")]
	private static extern IntPtr SceneBuilder3_FileMap_New();

	[DllImport("StreamVIM", EntryPoint = "SceneBuilder3_FileMap_Delete")]
	private static extern void SceneBuilder3_FileMap_Delete(IntPtr obj);

	[DllImport("StreamVIM", EntryPoint = "SceneBuilder3_FileMap_Map")]
	private static extern IntPtr SceneBuilder3_FileMap_Map(IntPtr obj, IntPtr file, long offset, long lenght, [In, Out] ref uint baseOffset);

	[DllImport("StreamVIM", EntryPoint = "SceneBuilder3_FileMap_UnMap")]
	private static extern void SceneBuilder3_FileMap_UnMap(IntPtr obj);

	[DllImport("StreamVIM", EntryPoint = "SceneBuilder3_FileMap_UnMap_Read")]
	private static extern void SceneBuilder3_FileMap_UnMap_Read(IntPtr mem, long offset, IntPtr to, int lenght);

	[DllImport("StreamVIM", EntryPoint = "SceneBuilder_LoadFragment")]
	private static extern bool SceneBuilder_LoadFragment(IntPtr mem, long offset, int lenght, IntPtr args, int format);

	[DllImport("StreamVIM", EntryPoint = "SceneBuilder_IntersectFragment")]
	private static extern float SceneBuilder_IntersectFragment(IntPtr args);

	[DllImport("StreamVIM", EntryPoint = "SceneBuilder_NearestFragment")]
	private static extern bool SceneBuilder_NearestFragment(IntPtr args);

	#endregion

	#region Data

	#region CadPart

	/// <summary>
	/// One storage's definition tables and shared resources: textures, materials, fragments and the
	/// object BVH. InstanceCadPart places it in the world and keeps per-object state, so one
	/// CadPart can back several placements.
	/// </summary>
	private class CadPart {
		public Cad                cad;
		public FolderStorage3     storage;
		public Scene3Def          sceneDef;
		public TextureMem[]       textures;
		public MaterialMem[]      materials;
		public FragmentMem[]      fragments;
		public SceneBuilder.QuantizedBvh tree;


		/// <summary>
		/// Full file paths per blob index, resolved lazily by getEntryFullFileName. setStorage
		/// sizes the array from the blob count, so it must run before any lookup.
		/// </summary>
		private string[] entryFullFileName;

		/// <summary>
		/// Returns null instead of throwing for a missing definition or an index outside the blob
		/// list.
		/// </summary>
		public string getBlobPath(int index) {
			if (sceneDef == null || index < 0 || sceneDef.blobs==null || index>=sceneDef.blobs.Count)
				return null;
			return sceneDef.blobs[index].path;
		}

		/// <summary>
		/// Resolves each blob path through the storage once and caches it. An out-of-range index
		/// returns null; a null answer from the storage is not cached, so that lookup repeats on
		/// the next call.
		/// </summary>
		public string getEntryFullFileName(int index) {
			if (index < 0 || index >= entryFullFileName.Length)
				return null;
			if (entryFullFileName[index] == null)
				entryFullFileName[index] = storage.EntryFullFileName(getBlobPath(index));
			return entryFullFileName[index];
		}

		/// <summary>
		/// Maps a flat item index onto the list of storage runs by subtracting each run's count
		/// until the index fits. Example: runs of 10 and 5 items and index 12 give 12 − 10 = 2 in
		/// the second run. An index past every run returns false with indx −1 and a default
		/// storage.
		/// </summary>
		public bool getStorageItem(List<StorageItems3Def> storageItems, int item_indx, out Storage3Def storage, out int indx) {
			if (storageItems != null) {
				foreach (StorageItems3Def storageItem in storageItems) {
					if (item_indx < storageItem.items_count) {
						storage = storageItem.storage;
						indx = item_indx;
						return true;
					}
					item_indx -= storageItem.items_count;
				}
			}
			storage = new Storage3Def();
			indx = -1;
			return false;
		}

		/// <summary>
		/// Sum of item counts over all runs; a null list counts as zero.
		/// </summary>
		public int getStorageItemsCount(List<StorageItems3Def> storageItems) {
			if (storageItems != null) {
				int count = 0;
				foreach (StorageItems3Def storageItem in storageItems) 
					count += storageItem.items_count;
				return count;
			}
			return 0;
		}

		#region Object

		/// <summary>
		/// Where one run of packed Object3Def records lives, with its path resolved once so
		/// getObject needs no lookup per call.
		/// </summary>
		private struct ObjectsItem {
			public int    count;
			public string path;
			public long   offset;
		}

		private ObjectsItem[] objectsItems;

		/// <summary>
		/// Copies each run's count, resolved path and offset; sceneDef must already be set by
		/// setStorage.
		/// </summary>
		public void createObjects() {
			List<StorageItems3Def> objs= sceneDef.objs;
			objectsItems = new ObjectsItem[objs.Count];
			for (int i = 0; i < objs.Count; i++) {
				StorageItems3Def item=objs[i];
				ObjectsItem objectsItem;
				objectsItem.count = item.items_count;
				objectsItem.path = getEntryFullFileName(item.storage.blob_index);
				objectsItem.offset = item.storage.offset;
				objectsItems[i] = objectsItem;
			}
		}

		/// <summary>
		/// Total objects across runs; createObjects must have run first since objectsItems starts
		/// null.
		/// </summary>
		public int countObjects() {
			var count = 0;
			foreach (ObjectsItem objectsItem in objectsItems) 
				count += objectsItem.count;
			return count;
		}

		/// <summary>
		/// Object records are not kept in memory: each call maps the run's file and reads one
		/// record at offset + index × record size, then releases the use with the map left open for
		/// the next read. The run search works like getStorageItem. An index past every run returns
		/// a default ObjectMem with a zero matrix and zero indices.
		/// </summary>
		public unsafe ObjectMem getObject(int index) {
			for (int itemIndex = 0; itemIndex < objectsItems.Length; itemIndex++) {
				ObjectsItem objectsItem = objectsItems[itemIndex];
				if (index < objectsItem.count) {
					FileMapManager.FileMap fileMap=THIS.fileMapManager.Use(objectsItem.path);
					int size=Marshal.SizeOf(typeof(Object3Def));
					Object3Def def;
					fileMap.Read(objectsItem.offset + index*size, new IntPtr(&def), size);
					fileMap.UnUse(false);
					return new ObjectMem(def);
				} else 
					index -= objectsItem.count;
			}
			return new ObjectMem();
		}
		#endregion

		/// <summary>
		/// Deserializes the object BVH from its blob: the stream is moved to the stored offset and
		/// the stored length bounds the read.
		/// </summary>
		public void createTree() {
			Tree3Def def=sceneDef.tree;
			using(Stream stream=storage.OpenEntry(getBlobPath(def.storage.blob_index))) {
				stream.Position = def.storage.offset;
				BinaryReader reader = new BinaryReader(stream);
				tree = new SceneBuilder.QuantizedBvh();
				tree.DeSerialize(reader, (int)def.storage.lenght);
			}
		}

		/// <summary>
		/// Must be the first call on a new CadPart: it sets sceneDef and sizes the path cache from
		/// the blob count.
		/// </summary>
		public void setStorage(FolderStorage3 storage) {
			this.storage = storage;
			sceneDef = storage.scene3Def;
			entryFullFileName = new string[sceneDef.blobs.Count];
		}
	}

	#endregion

	#region Cad / InstanceCad

	/// <summary>
	/// One placement of a CadPart. world_matrix is cad.matrix × matrix; world_matrix_inverse maps
	/// camera positions, rays and query boxes into part space, so the shared BVH is queried without
	/// being transformed.
	/// </summary>
	private class InstanceCadPart {
		public Matrix4x4         matrix;
		public Matrix4x4         world_matrix;
		public Matrix4x4         world_matrix_inverse;
		public CadPart           cadPart;
		/// <summary>
		/// Per-instance slot for each object's fragments, indexed by ofragment_index + fragment
		/// offset. A slot is null (not walked or released), the shared FragmentMem, or a
		/// FragmentCombine that currently draws that fragment.
		/// </summary>
		public Fragment[]        ofragments;
		/// <summary>
		/// Objects in BVH leaf order; leaf ids decode to indices into this array.
		/// </summary>
		public Object[]          objects;

		/// <summary>
		/// Plane arrays reused every walk: plane6 for the frustum or the render-all box, plane7 for
		/// frustum plus one clip plane, plane12 for frustum plus a clip box, shadow for six shadow
		/// planes.
		/// </summary>
		public Plane[]           plane6=new Plane[6];
		public Plane[]           plane7=new Plane[7];
		public Plane[]           plane12=new Plane[12];
		public Plane[]           shadow=new Plane[6];

		/// <summary>
		/// One walker for the view and one for shadows per instance, reused every walk and pushed
		/// into the root walker.
		/// </summary>
		public QuantizedBvh.WalkerFrontToBackPlanes walkerFrontToBackPlanes=new QuantizedBvh.WalkerFrontToBackPlanes();
		public QuantizedBvh.WalkerFrontToBackPlanes walkerFrontToBackPlanesShadow=new QuantizedBvh.WalkerFrontToBackPlanes();
			
		/// <summary>
		/// Builds one Object per stored record and lays out each object's fragment slots one after
		/// another. Example: fragment counts 2, 1 and 3 give ofragment_index 0, 2 and 3 and an
		/// ofragments array of length 6. Every object starts Visible and Solid.
		/// </summary>
		public void createObjects()
		{
			int objectsCount=cadPart.countObjects();
			objects = new Object[objectsCount];
			int ofragmentIndex=0;
			for (int i = 0; i < objectsCount; i++) {
				ObjectMem objectMem=cadPart.getObject(i);
				objects[i] = new Object() {
					instanceCadPart = this,
					index = i,
					fragment_index = objectMem.fragment_index,
					fragment_count = objectMem.fragment_count,
					ofragment_index = ofragmentIndex,
					visible_color = (int)VisibleColor.Bit.Visible|(int)VisibleColor.Bit.Solid,
				};
				ofragmentIndex += objectMem.fragment_count;
			}
			ofragments=new Fragment[ofragmentIndex];
		}
	}
		
	/// <summary>
	/// Top-level transform with its parts and placements; PreLoadLocal builds one Cad with one part
	/// and one identity placement.
	/// </summary>
	private class Cad {
		public Matrix4x4                 matrix;
		public List<CadPart>             cadParts = new List<CadPart>();
		public List<InstanceCadPart> instanceCadParts = new List<InstanceCadPart>();
	}
	#endregion

	#region CycleBuf

	/// <summary>
	/// Sequential layout packed to 4 bytes, so the native side reads the three ints in declared
	/// order.
	/// </summary>
	[StructLayout( LayoutKind.Sequential, Pack = 4 )]
	private struct CycleBuf_AllocFragmentArgs {
		public int verticesCount;
		public int indexesCount;
		public int exist;
	}

	private class CycleBuf3 : CycleBuf {
		#region Fragment

		/// <summary>
		/// Asks the native ring for arrays sized by the fragment definition. On success the arrays
		/// come back in the handle's object and are copied into buf; false means there is no ring
		/// or no room, and the load thread retries later. The whole exchange runs under
		/// CycleBuf.loc so one thread at a time changes ring state.
		/// </summary>
		public static bool AllocFragmentBuf(Fragment.Buf buf, vim.Fragment3Def def) {
			if (CycleBuf.buffer == null)
				return false;
			lock (CycleBuf.loc) {
				CycleBuf_AllocFragmentArgs cycleBufAllocFragmentArgs;
				cycleBufAllocFragmentArgs.verticesCount = def.verticesCount;
				cycleBufAllocFragmentArgs.indexesCount = def.indicesCount;
				cycleBufAllocFragmentArgs.exist = def.exist;
				LoadFragmentArgs loadFragmentArgs=new LoadFragmentArgs();
				GCHandle cycleBufAllocFragmentArgsHandle = GCHandleAlloc(cycleBufAllocFragmentArgs);
				GCHandle loadFragmentArgsHandle = GCHandleAlloc( loadFragmentArgs );
				bool res = SceneBuilder_CycleBuf_AllocFragmentBuf( GCHandleAddr( cycleBufAllocFragmentArgsHandle ), GCHandleAddr( loadFragmentArgsHandle ) );
				if (res) {
					// Results are read from the handle's Target, the object the native side wrote,
					// not from the local struct passed in.
					loadFragmentArgs = (LoadFragmentArgs)loadFragmentArgsHandle.Target;
					buf.vertices=loadFragmentArgs.vertices;
					buf.surface = loadFragmentArgs.indexes;
					buf.colors = loadFragmentArgs.colors;
					buf.uvs1 = loadFragmentArgs.uvs1;
					buf.uvs2 = loadFragmentArgs.uvs2;
					buf.normals = loadFragmentArgs.normals;
					buf.tangents = loadFragmentArgs.tangents;
					buf.lights = loadFragmentArgs.lights;
					buf.pVertices = loadFragmentArgs.pVertices;
					buf.pNormals = loadFragmentArgs.pNormals;
				}
				loadFragmentArgsHandle.Free();
				cycleBufAllocFragmentArgsHandle.Free();
				return res;
			}
		}

		/// <summary>
		/// Returns buf's arrays to the ring. buf's fields are cleared before the native call, so
		/// after it returns buf holds no array the ring may hand out again.
		/// </summary>
		public static void FreeFragmentBuf(Fragment.Buf buf) {
			if (CycleBuf.buffer == null)
				return;
			lock (CycleBuf.loc) {
				LoadFragmentArgs loadFragmentArgs = new LoadFragmentArgs();
				loadFragmentArgs.vertices = buf.vertices;
				loadFragmentArgs.indexes = buf.surface;
				loadFragmentArgs.colors = buf.colors;
				loadFragmentArgs.uvs1 = buf.uvs1;
				loadFragmentArgs.uvs2 = buf.uvs2;
				loadFragmentArgs.normals = buf.normals;
				loadFragmentArgs.tangents = buf.tangents;
				loadFragmentArgs.lights = buf.lights;
				buf.vertices = null;
				buf.surface = null;
				buf.colors = null;
				buf.uvs1 = null;
				buf.uvs2 = null;
				buf.normals = null;
				buf.tangents = null;
				buf.lights = null;
				GCHandle loadFragmentArgsHandle = GCHandleAlloc( loadFragmentArgs );
				SceneBuilder_CycleBuf_FreeFragmentBuf( GCHandleAddr( loadFragmentArgsHandle ) );
				loadFragmentArgsHandle.Free();
			}
		}

		#endregion

		#region Texture

		/// <summary>
		/// Same exchange for a raw byte buffer of size bytes, which TextureMem.Load sizes from the
		/// texture's stored length; the buffer lands in textureMem.buffer.
		/// </summary>
		public static bool AllocTextureBuf(TextureMem textureMem, int size) {
			if (CycleBuf.buffer == null)
				return false;
			lock (CycleBuf.loc) {
				LoadTextureArgs loadTextureArgs =new LoadTextureArgs();
				GCHandle loadTextureArgsHandle = GCHandleAlloc( loadTextureArgs );
				bool res = SceneBuilder_CycleBuf_AllocTextureBuf( size, GCHandleAddr( loadTextureArgsHandle ) );
				if (res)
					textureMem.buffer = ((LoadTextureArgs)loadTextureArgsHandle.Target).buf;
				loadTextureArgsHandle.Free();
				return res;
			}
		}

		/// <summary>
		/// Returns the texture's buffer to the ring; textureMem.buffer is cleared before the native
		/// call.
		/// </summary>
		public static void FreeTextureBuf(TextureMem textureMem) {
			if (CycleBuf.buffer == null)
				return;
			lock (CycleBuf.loc) {
				LoadTextureArgs loadTextureArgs = new LoadTextureArgs();
				loadTextureArgs.buf = textureMem.buffer;
				textureMem.buffer = null;
				GCHandle loadTextureArgsHandle = GCHandleAlloc( loadTextureArgs );
				SceneBuilder_CycleBuf_FreeTextureBuf( GCHandleAddr( loadTextureArgsHandle ) );
				loadTextureArgsHandle.Free();
			}
		}
		#endregion
	}

	#endregion

	#region FileMapManager

	/// <summary>
	/// Keeps memory maps of storage files open across calls, in most-recently-used order, and
	/// unmaps idle ones once the open-file count or the total mapped length passes its limit.
	/// </summary>
	private class FileMapManager {
		#region FileMap

		/// <summary>
		/// One mapped file with a use count. Use maps on first use; UnUse(true) unmaps only when
		/// the count reaches zero, while UnUse(false) leaves the map open so later uses cost only a
		/// counter increment.
		/// </summary>
		public class FileMap {
			private object lockObject = new object();
			private FileStream fileStream;
			private IntPtr handle;
			private int useCounter;
			private IntPtr nativeObj;
			public IntPtr basePtr;
			/// <summary>
			/// Filled by the native map call. Read and the native fragment calls add baseOffset to
			/// every file offset, so the mapping may begin before the position that was requested.
			/// </summary>
			public uint baseOffset;


			public string FullFileName { get; private set; }
			public long Lenght { get; private set; }
			public int UseCounter { get { return useCounter; } }
			/// <summary>
			/// fileStream is non-null exactly while a mapping is live, so it doubles as the mapped
			/// flag.
			/// </summary>
			public bool IsMap { get { return fileStream != null; } }
				

			/// <summary>
			/// Under lockObject: an already-mapped file only gains a use. Otherwise the file is
			/// opened read-only with ReadWrite sharing and its whole length is mapped. If the open
			/// or the map fails the stream is closed and false is returned without counting a use.
			/// </summary>
			public bool Use() {
				lock (lockObject) {
					if (IsMap) {
						useCounter++;
						return true;
					}
					try {
						fileStream = File.Open(FullFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
						handle = fileStream.Handle;
					} catch (Exception e) {
						Log.Write(e.ToString());
						return false;
					}
					basePtr = SceneBuilder3_FileMap_Map(nativeObj, handle, 0, Lenght, ref baseOffset);
					if (basePtr == IntPtr.Zero) {
						fileStream.Close();
						fileStream = null;
						return false;
					}
					useCounter++;
					return true;
				}
			}

			/// <summary>
			/// Copies lenght bytes from the mapping into unmanaged memory at to. It takes no lock
			/// and checks nothing, so the caller must hold a use for the whole read.
			/// </summary>
			public void Read(long offset, IntPtr to, int lenght) {
				SceneBuilder3_FileMap_UnMap_Read(basePtr, offset+baseOffset, to, lenght);
			}

			/// <summary>
			/// The count never goes below zero; the file is unmapped only when unMap is true and no
			/// use remains.
			/// </summary>
			public void UnUse(bool unMap=false) {
				lock (lockObject) {
					if (useCounter > 0)
						useCounter--;
					if (useCounter==0 && fileStream!=null && unMap) {
						try {
							SceneBuilder3_FileMap_UnMap(nativeObj);
							fileStream.Close();
						} catch (Exception e) {
							Log.Write(e.ToString());
						}
						fileStream = null;
					}
				}
			}

			/// <summary>
			/// Forces the count to zero and unmaps, then frees the native object. nativeObj is
			/// cleared afterwards, so a second call does nothing.
			/// </summary>
			public void delete() {
				lock (lockObject) {
					if (nativeObj != IntPtr.Zero) {
						useCounter = 0;
						UnUse(true);
						SceneBuilder3_FileMap_Delete(nativeObj);
						nativeObj = IntPtr.Zero;
					}
				}
			}

			/// <summary>
			/// The file length is read up front, so a missing file throws here; FileMapManager.Use
			/// catches that and returns null.
			/// </summary>
			public FileMap(string fullFileName) {
				this.FullFileName = fullFileName;
				Lenght = new FileInfo(fullFileName).Length;
				nativeObj = SceneBuilder3_FileMap_New();
			}
		}
		#endregion

		private object lockObject = new object();
		/// <summary>
		/// At most 250 open maps; maxLenght −1 turns the length limit off because isOverLimits only
		/// checks it when positive. lenght and openFiles track mapped files only.
		/// </summary>
		private int maxOpenFiles = 250;
		private long maxLenght = -1;
		private LinkedList<FileMap> list=new LinkedList<FileMap>();
		private Dictionary<string, LinkedListNode<FileMap>> map=new Dictionary<string, LinkedListNode<FileMap>>();

		private int openFiles;
		private long lenght;

		/// <summary>
		/// True when mapping fileMapLenght more bytes would pass the length cap, or when one more
		/// file would reach maxOpenFiles. Example: with 249 maps open, 249 + 1 &gt;= 250, so
		/// eviction runs before the next file is mapped.
		/// </summary>
		private bool isOverLimits(long fileMapLenght) {
			return (maxLenght > 0 && lenght + fileMapLenght > maxLenght) || openFiles + 1 >= maxOpenFiles; 
		}

		/// <summary>
		/// Finds or creates the FileMap and moves it to the front, so list.Last is the least
		/// recently used. Before mapping a file over the limits it walks from the back unmapping
		/// maps that have no users until the limits clear; maps in use are skipped, so the limits
		/// can be exceeded. Returns null when the file cannot be opened or mapped.
		/// </summary>
		public FileMap Use(string fullFileName) {
			FileMap fileMap = null;
			lock (lockObject) {
				LinkedListNode<FileMap> node;
				if (!map.TryGetValue(fullFileName, out node)) {
					try {
						fileMap = new FileMap(fullFileName);
					} catch (Exception e) {
						Log.Write(e.ToString());
						return null;
					}
					node = new LinkedListNode<FileMap>(fileMap);
					list.AddFirst(node);
					map.Add(fullFileName, node);
				} else {
					if (list.First != node) {
						list.Remove(node);
						list.AddFirst(node);
					}
					fileMap = node.Value;
				}
				// Captured before fileMap.Use so the counters grow only for a fresh mapping, not
				// for another use of a live one.
				bool isMap = fileMap.IsMap;
				if (!fileMap.IsMap&&isOverLimits(fileMap.Lenght)) {
					LinkedListNode<FileMap> cur;
					for (cur=list.Last; cur!=null;cur=cur.Previous) {
						FileMap checkFileMap = cur.Value;
						if (checkFileMap.UseCounter==0 && checkFileMap.IsMap) {
							checkFileMap.UnUse(true);
							// Each evicted map takes its length and one file off the totals before
							// the limit is checked again.
							lenght -= checkFileMap.Lenght;
							openFiles--;
							if (!isOverLimits(fileMap.Lenght))
								break;
						}
					}
				}
				if (fileMap.Use()) {
					if (!isMap) {
						lenght += fileMap.Lenght;
						openFiles++;
					}
					return fileMap;
				}
			}
			return null;
		}

		/// <summary>
		/// Releasing through the manager never unmaps; the file stays mapped until eviction or
		/// Reset.
		/// </summary>
		public void UnUse(FileMap fileMap) {
			if (fileMap == null)
				return;
			fileMap.UnUse();
		}

		/// <summary>
		/// Deletes every map from the front and empties both indexes; used by Close after the
		/// threads have stopped.
		/// </summary>
		public void Reset() {
			lock (lockObject) {
				for (LinkedListNode<FileMap> node=list.First; node!=null;node=list.First) {
					node.Value.delete();
					list.RemoveFirst();
				}
				map.Clear();
			}
		}
	}

	#endregion

	#region Args

	/// <summary>
	/// Layout shared with the native loader. The offsets and counts let one call write into a slice
	/// of larger arrays, which is how FragmentCombine packs several fragments into one buffer.
	/// </summary>
	private struct LoadFragmentArgs {
		public Vector3[] vertices;
		public int[] indexes;
		public Color32[] colors;
		public Vector2[] uvs1;
		public Vector2[] uvs2;
		public Vector3[] normals;
		public Vector4[] tangents;
		public Color32[] lights;
		public int vertices_offset, vertices_count;
		public int indexes_offset, indexes_count;
		public System.IntPtr pVertices, pNormals;
	}

	/// <summary>
	/// The float fields carry inputs in and results out. For a ray, f0–f5 hold source and target
	/// and come back as normal, backface flag and the three vertices of the hit triangle; for a
	/// nearest query, f0–f6 hold two points and a radius and come back as two points.
	/// </summary>
	private struct IntersectFragmentArgs {
		public IntPtr mem;
		public long offset;
		public int lenght;
		public int tree_len;
		public int verticesCount;
		public int indicesCount;
		public int format;
		public float f0;
		public float f1;
		public float f2;
		public float f3;
		public float f4;
		public float f5;
		public float f6;
		public float f7;
		public float f8;
		public float f9;
		public float f10;
		public float f11;
		public float f12;
	}

	/// <summary>
	/// Ray segment in, hit details out. After each hit rayTarget is pulled to the hit point, so
	/// later tests only accept closer hits.
	/// </summary>
	private struct IntersectData {
		public Vector3 raySource;
		public Vector3 rayTarget;
		public Vector3 normal;
		public bool backface;
		public Vector3 vert0;
		public Vector3 vert1;
		public Vector3 vert2;
	}

	/// <summary>
	/// Queue entry; a null cadPart is the empty marker returned by Peek and First on an empty list,
	/// and every consumer tests for it.
	/// </summary>
	private struct FragmentLoad {
		public CadPart cadPart;
		public Fragment fragment;
	}

	#endregion

	#region Fragment

	/// <summary>
	/// Base for a drawable unit. Its load state runs None → LoadingThread → (LoadingTexture) →
	/// LoadingMain → Loaded and back to None on unload. useCounter counts ofragments slots that
	/// reference it; a Loaded fragment with no users is IsUnloading.
	/// </summary>
	private class Fragment {
		#region MemUsage

		/// <summary>
		/// Estimated bytes for a fragment: sys is the vertex and index data and driver adds a fixed
		/// mesh overhead on top.
		/// </summary>
		public struct MemUsage {
			public int sys;
			public int driver;

			public void Inc(MemUsage other) {
				sys += other.sys;
				driver += other.driver;
			}

			public void clear() {
				sys = 0;
				driver = 0;
			}

			public MemUsage(MemUsage other) {
				sys = other.sys;
				driver = other.driver;
			}

			/// <summary>
			/// Sums bytes per attribute present. Example: 1,000 vertices with normals and uv1 and
			/// 3,000 indices give 12,000 + 12,000 + 8,000 + 6,000 = 38,000 sys bytes and 38,000 +
			/// 2,048 = 40,048 driver bytes; indices count 2 bytes each here.
			/// </summary>
			public MemUsage(vim.Fragment3Def def) {

				driver = 0;
				int verticesBuf = def.verticesCount;
				driver += verticesBuf* 3 * 4; // vertices
				if(def.exist_normals)
					driver += verticesBuf*3*4; // normals
				if( def.exist_tangents )
					driver += verticesBuf * 4 * 4; // tangents
				if (def.exist_uv1)
					driver += verticesBuf*2*4; // uv1
				if (def.exist_uv2)
					driver += verticesBuf*2*4;// uv2
				if (def.exist_colors)
					driver += verticesBuf*4;// colors
				if (def.exist_lights)
					driver += verticesBuf * 4; // lights
				driver += def.indicesCount*2;// indices
				sys = driver;
				driver += 2 * 1024; // mesh body
			}
		}
		#endregion
			
		#region Buf
		/// <summary>
		/// CPU arrays for one fragment or one combined group, taken from the native ring by create
		/// and given back by clear. Buf objects themselves are pooled through next by
		/// fragmentBuf_New and fragmentBuf_Free.
		/// </summary>
		public class Buf {
			public Fragment.Buf next;
			public Vector3[] vertices;
			public Color32[] colors;
			public Vector2[] uvs1;
			public Vector2[] uvs2;
			public Vector3[] normals;
			public Vector4[] tangents;
			public Color32[] lights;
			public int[] surface;
			public IntPtr pVertices, pNormals;
			/// <summary>
			/// Bytes charged to strategy.cur_mem_buf while the arrays are held; zero means nothing
			/// is held, which turns clear into a no-op.
			/// </summary>
			public int memBuf;

			/// <summary>
			/// Set once every slice has been loaded; Update on the main thread refuses to build a
			/// mesh until then.
			/// </summary>
			public bool loaded;

			/// <summary>
			/// Sine and cosine of i × 2π / 256, shared by all buffers and built on first use, to
			/// decode packed normals and tangents.
			/// </summary>
			private static float[] sin256;
			private static float[] cos256;
			private void initSinCos256() {
				if (sin256 != null)
					return;
				sin256 = new float[256];
				cos256 = new float[256];
				for (int i = 0; i < 256; i++) {
					double t = i * (2 * Math.PI) / 256;
					sin256[i] = (float)Math.Sin(t);
					cos256[i] = (float)Math.Cos(t);
				}
			}

			/// <summary>
			/// Returns the arrays to the ring and removes memBuf from the shared buffer total under
			/// lock_mem. memBuf is zeroed at the end, so a second call returns at once.
			/// </summary>
			public void clear() {
				if (memBuf == 0)
					return;
				CycleBuf3.FreeFragmentBuf(this);
				loaded = false;
				vertices = null;
				colors = null;
				uvs1 = null;
				uvs2 = null;
				normals = null;
				tangents = null;
				lights = null;				
				surface = null;

				lock (THIS.strategy.lock_mem)
				{
					THIS.strategy.cur_mem_buf -= memBuf;
				}

				memBuf = 0;
			}

			/// <summary>
			/// Sizes the arrays from the definition, counting indices at 4 bytes since they are
			/// ints here. Example: 100 vertices, 300 indices and colors give 1,200 + 1,200 + 400 =
			/// 2,800. cur_mem_buf is charged only if the ring allocation succeeded.
			/// </summary>
			public bool create(vim.Fragment3Def def)
			{
				int verticesCount=def.verticesCount;
				memBuf = verticesCount*3*4; //vertices
				memBuf += def.indicesCount*4; // indexes
				if( def.exist_colors )
					memBuf += verticesCount*4;
				if (def.exist_uv1)
					memBuf += verticesCount*8; 
				if (def.exist_uv2) 
					memBuf += verticesCount*8; 
				if( def.exist_normals )
					memBuf += verticesCount*12; 
				if( def.exist_tangents )
					memBuf += verticesCount*16; 
				if (def.exist_lights)
					memBuf += verticesCount*4; 
				bool res=CycleBuf3.AllocFragmentBuf(this, def);
					
				if (res) {
					lock (THIS.strategy.lock_mem) {
						THIS.strategy.cur_mem_buf += memBuf;
					}
				} else 
					memBuf = 0;
				return res;
			}

			/// <summary>
			/// Decodes def's data into the arrays starting at vertices_offset and indexes_offset.
			/// With a mapping the native loader reads the mapped body, skipping the tree_len bytes
			/// of the fragment's own BVH that come first. Without one the entry is read as a stream
			/// in the same layout. Any exception is logged and turned into false.
			/// </summary>
			public bool load(CadPart cadPart, vim.Fragment3Def def, int vertices_offset, int indexes_offset) {
				try {
					string fullFileName = cadPart.getEntryFullFileName(def.storage.blob_index);
					FileMapManager.FileMap fileMap =THIS.fileMapManager.Use(fullFileName);
					if (fileMap != null) {
						try {
							LoadFragmentArgs loadFragmentArgs = new LoadFragmentArgs();
							loadFragmentArgs.vertices = vertices;
							loadFragmentArgs.indexes = surface;
							loadFragmentArgs.colors = colors;
							loadFragmentArgs.uvs1 = uvs1;
							loadFragmentArgs.uvs2 = uvs2;
							loadFragmentArgs.normals = normals;
							loadFragmentArgs.tangents = tangents;
							loadFragmentArgs.lights = lights;
							loadFragmentArgs.vertices_offset = vertices_offset;
							loadFragmentArgs.vertices_count = def.verticesCount;
							loadFragmentArgs.indexes_offset = indexes_offset;
							loadFragmentArgs.indexes_count = def.indicesCount;

							GCHandle loadFragmentArgsHandle= GCHandleAlloc( loadFragmentArgs );

							bool res = SceneBuilder_LoadFragment(fileMap.basePtr, fileMap.baseOffset + def.storage.offset + def.tree_len, (int)(def.storage.lenght - def.tree_len), GCHandleAddr( loadFragmentArgsHandle ), def.storage.format );

							loadFragmentArgsHandle.Free();

							// A native failure becomes an exception, so the outer catch logs it
							// with the file name and returns false; finally still releases the map
							// use.
							if( !res )
								throw new Exception( string.Format( "Error reading fragment from file {0}", fullFileName ) );
						} finally {
							THIS.fileMapManager.UnUse(fileMap);
						}
					}
					else
					{
						using (Stream stream = cadPart.storage.OpenEntry(cadPart.getBlobPath(def.storage.blob_index)))
						{
							BinaryReader reader = new BinaryReader(stream);
							stream.Position = def.storage.offset + def.tree_len;
							int verticesCount = def.verticesCount;
							// Format 0: float positions, 16-bit indices, 3-byte colors with alpha
							// forced to 255, float uvs, normals and tangents, and 4-byte lights,
							// in that order.
							if (def.storage.format == 0) {
								for (int i = 0; i < verticesCount; i++) {
									vertices[vertices_offset + i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
								}
								for (int i = 0; i < def.indicesCount; i++) {
									// Indices are stored per fragment from zero and shifted by
									// vertices_offset so they address this fragment's slice in a
									// combined buffer.
									surface[indexes_offset + i] = vertices_offset + reader.ReadUInt16();
								}

								if (def.exist_colors) {
									for (int i = 0; i < verticesCount; i++) {
										colors[vertices_offset + i] = new Color32(reader.ReadByte(), reader.ReadByte(), reader.ReadByte(), 255);
									}
								}
								if (def.exist_uv1) {
									for (int i = 0; i < verticesCount; i++) {
										uvs1[vertices_offset + i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
									}
								}
								if (def.exist_uv2) {
									for (int i = 0; i < verticesCount; i++) {
										uvs2[vertices_offset + i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
									}
								}
								if (def.exist_normals) {
									for (int i = 0; i < verticesCount; i++) {
										normals[vertices_offset + i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
									}
								}
								if (def.exist_tangents) {
									for (int i = 0; i < verticesCount; i++) {
										tangents[vertices_offset + i] = new Vector4(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
									}
								}
								if (def.exist_lights) {
									for (int i = 0; i < verticesCount; i++) {
										lights[vertices_offset + i] = new Color32(reader.ReadByte(), reader.ReadByte(), reader.ReadByte(), reader.ReadByte());
									}
								}
							} else if (def.storage.format == 1) {
								Vector3 scale = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
								Vector3 pos = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());

								for (int i = 0; i < verticesCount; i++) {
									vertices[vertices_offset + i] = new Vector3(
										pos.x + scale.x * reader.ReadUInt16(),
										pos.y + scale.y * reader.ReadUInt16(),
										pos.z + scale.z * reader.ReadUInt16()
									);
								}
								for (int i = 0; i < def.indicesCount; i++) {
									surface[indexes_offset + i] = vertices_offset + reader.ReadUInt16();
								}

								if (def.exist_colors) {
									for (int i = 0; i < verticesCount; i++) {
										colors[vertices_offset + i] = new Color32(reader.ReadByte(), reader.ReadByte(), reader.ReadByte(), 255);
									}
								}
								if (def.exist_uv1) {
									for (int i = 0; i < verticesCount; i++) {
										uvs1[vertices_offset + i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
									}
								}
								if (def.exist_uv2) {
									// uv2 is stored as 16-bit values times k; a stored 0xFFF gives
									// 1.0 and 2,048 gives about 0.5.
									float k = 1.0f / 0xFFF;
									for (int i = 0; i < verticesCount; i++) {
										uvs2[vertices_offset + i] = new Vector2(k * reader.ReadUInt16(), k * reader.ReadUInt16());
									}
								}
								if (def.exist_normals) {
									initSinCos256();
									for (int i = 0; i < verticesCount; i++) {
										// Each normal is two 8-bit angle steps: the low byte is
										// the polar angle and the high byte the azimuth, giving
										// (sin a cos b, sin a sin b, cos a). Example: d = 0x0040
										// gives a = 64 steps (90°) and b = 0, so the normal is (1,
										// 0, 0).
										UInt16 d = reader.ReadUInt16();
										int index_a = d & 0xff;
										int index_b = (d >> 8) & 0xff;
										normals[vertices_offset + i] = new Vector3(
											sin256[index_a] * cos256[index_b],
											sin256[index_a] * sin256[index_b],
											cos256[index_a]
										);
									}
								}
								if (def.exist_tangents) {
									initSinCos256();
									for (int i = 0; i < verticesCount; i++) {
										// Tangents use 8 bits for the polar angle, 7 bits for the
										// azimuth at double step size, and the top bit as the
										// handedness sign in w. Example: d = 0x8040 gives a = 64,
										// b = 0 and sign −1, so (1, 0, 0, −1).
										UInt16 d = reader.ReadUInt16();
										int index_a = (d) & 0xff;
										int index_b = (d >> 8) & 0x7f;
										float sign = ((d & (1 << 15)) == 0) ? 1.0f : -1.0f;
										tangents[vertices_offset + i] = new Vector4(
											sin256[index_a] * cos256[index_b * 2],
											sin256[index_a] * sin256[index_b * 2],
											cos256[index_a],
											sign
										);
									}
								}
								if (def.exist_lights) {
									for (int i = 0; i < verticesCount; i++) {
										lights[vertices_offset + i] = new Color32(reader.ReadByte(), reader.ReadByte(), reader.ReadByte(), reader.ReadByte());
									}
								}
							} else {
								throw new Exception(string.Format("Unknown fragment format {0}", def.storage.format));
							}
						}
					}
				} catch (Exception e) {
					Log.Write("SceneBuilder thread: {0}", e.ToString());
					return false;
				}
				return true;
			}

			/// <summary>
			/// Builds a Unity Mesh from the arrays, uploads it and then frees the arrays through
			/// clear. Lights, when present, are written to colors32 after colors, so they replace
			/// them. UploadMeshData(true) drops the CPU copy, so the mesh can't be read back
			/// afterwards.
			/// </summary>
			public Mesh Update(bool isUploadMeshData = true) {
				Mesh mesh = new Mesh();
				mesh.vertices = vertices;
				if (colors != null)
					mesh.colors32 = colors;
				if (normals != null)
					mesh.normals = normals;
				if (tangents != null)
					mesh.tangents = tangents;
				if (uvs1 != null)
					mesh.uv = uvs1;
				if (uvs2 != null)
					mesh.uv2 = uvs2;
				if (lights != null)
					mesh.colors32 = lights;
				mesh.subMeshCount = 1;
				mesh.SetTriangles(surface, 0);
				if (isUploadMeshData)
					mesh.UploadMeshData(true);
				clear();
				return mesh;
			}

		}
		#endregion
			
		/// <summary>
		/// The order of states is the order a fragment moves through; loadState is volatile because
		/// the load, walk and main threads all write it.
		/// </summary>
		public enum LoadState {
			None,
			LoadingThread,
			LoadingTexture,
			LoadingMain,
			Loaded
		}
		public int useCounter;
		public MemUsage memUsage;
		public volatile LoadState loadState;
		public int strategy_tick;
		protected Mesh _mesh;
		protected Buf buf;

		public bool IsNotLoaded { get { return loadState == LoadState.None; } }
		public bool IsLoadingThread { get { return loadState == LoadState.LoadingThread; } }
		public bool IsLoadingTexture { get { return loadState == LoadState.LoadingTexture; } }
		public bool IsLoadingMain { get { return loadState == LoadState.LoadingMain; } }
		public bool IsLoaded { get { return loadState == LoadState.Loaded; } }
		/// <summary>
		/// A loaded fragment that no slot references any more; execWorks and threadGC use it to
		/// pick what to tear down.
		/// </summary>
		public bool IsUnloading { get { return loadState == LoadState.Loaded && useCounter == 0; } }

		/// <summary>
		/// Assigning destroys the previous mesh first, immediately in the editor and deferred
		/// otherwise; assigning null is how fragments release their mesh.
		/// </summary>
		public Mesh mesh {
			get { return _mesh; }
			protected set {
				if (_mesh == value)
					return;
				if (_mesh != null) {
					if (Application.isEditor) 
						UnityEngine.Object.DestroyImmediate( _mesh, true );
					else 
						UnityEngine.Object.Destroy( _mesh );
				}
				_mesh = value;
			}
		}

		protected bool meshCreated { get { return _mesh != null; } }

		/// <summary>
		/// Adds or removes memUsage.sys from the fragment and total counters under lock_mem. It
		/// runs once when data is loaded and once when the mesh is released, so the two calls must
		/// stay paired.
		/// </summary>
		protected void MemInc(bool bInc) {
			lock (THIS.strategy.lock_mem) {
				long s = memUsage.sys;
				if (!bInc)
					s = -s;
				THIS.strategy.cur_mem_fragments += s;
				THIS.strategy.cur_mem += s;
			}
		}

		/// <summary>
		/// No-op defaults overridden by FragmentMem and FragmentCombine; Intersect's −1 and
		/// Nearest's false mean no hit.
		/// </summary>
		public virtual void MemCheckFrustum(CadPart cadPart)
		{}
			
		public virtual void ClearStrategyTick(CadPart cadPart)
		{}

		public virtual void UnUse(CadPart cadPart)
		{}

		public virtual bool ExistTextureNativeCreating(CadPart cadPart)
		{
			return false;
		}

		public virtual bool ExistTextureNativeCreated(CadPart cadPart)
		{
			return false;
		}

		public virtual bool Load(CadPart cadPart)
		{
			return false;
		}

		public virtual void Update(CadPart cadPart)
		{}

		public virtual void delete(CadPart cadPart)
		{}

		public virtual float Intersect(CadPart cadPart, ref IntersectData data) {
			return -1;
		}

		public virtual bool Nearest(CadPart cadPart, Vector3 pUp, Vector3 pDown, float r, ref Vector3 nearest, ref Vector3 closest) {
			return false;
		}
	}
	#endregion

	#region FragmentCombine

	/// <summary>
	/// Merges small fragments that share material, vertex-layout flags and visible color into one
	/// mesh whose vertices are baked into world space, so it is drawn with the identity matrix.
	/// items lists the object and fragment pairs it covers; useCounter is the number of ofragments
	/// slots that point at it.
	/// </summary>
	private class FragmentCombine : Fragment {
		public struct Item {
			public Object obj;
			public int fragment_offset;
		}

		/// <summary>
		/// Link for the free pool managed by fragmentCombine_New and fragmentCombine_Free.
		/// </summary>
		public FragmentCombine next;
		public int visible_color;
		public MaterialMem materialMem;
		public int render_tick;
		/// <summary>
		/// Members seen in the current walk; threadCombine reads it to find combines that were not
		/// walked at all.
		/// </summary>
		public int visible_count;
		public List<Item> items = new List<Item>();

		/// <summary>
		/// Adds driver bytes to the walk's frustum budget once per strategy tick, together with the
		/// material's textures.
		/// </summary>
		public override void MemCheckFrustum(CadPart cadPart) {
			if (strategy_tick != THIS.strategy.cur_tick) {
				strategy_tick = THIS.strategy.cur_tick;
				THIS.strategy.cur_check_frustum_mem += memUsage.driver;
				materialMem.MemCheckFrustum(cadPart);
			}
		}

		public override void ClearStrategyTick(CadPart cadPart) {
			strategy_tick = 0;
			materialMem.ClearStrategyTick();
		}

		/// <summary>
		/// Material use is dropped only when the last slot lets go, matching the single
		/// materialMem.Use made when threadCombine adopted the members.
		/// </summary>
		public override void UnUse(CadPart cadPart) {
			useCounter--;
			if (useCounter == 0)
				materialMem.UnUse(cadPart);
		}

		public override bool ExistTextureNativeCreating(CadPart cadPart) {
			return materialMem.ExistNativeCreating(cadPart);
		}

		public override bool ExistTextureNativeCreated(CadPart cadPart) {
			return materialMem.ExistNativeCreated(cadPart);
		}

		/// <summary>
		/// Runs on the load thread. Sums vertex and index counts over items into one definition,
		/// allocates one buffer and loads each member into its slice, moving positions by instance
		/// world matrix × object matrix. Returns false when the buffer can't be allocated or when
		/// the thread is stopping, and otherwise the result of loading the material's textures.
		/// </summary>
		public override bool Load(CadPart cadPart) {
			if (!meshCreated) {
				if (buf == null || !buf.loaded) {
					Fragment3Def def = new Fragment3Def();
					foreach (Item item in items) {
						Object obj = item.obj;
						FragmentMem fragmentMem = obj.instanceCadPart.cadPart.fragments[obj.fragment_index + item.fragment_offset];
						// exist and topology come from the members, which all share exist because
						// it is part of the grouping key.
						def.exist = fragmentMem.def.exist;
						def.topology = fragmentMem.def.topology;
						def.verticesCount += fragmentMem.def.verticesCount;
						def.indicesCount += fragmentMem.def.indicesCount;
					}
					if (buf == null)
						buf = THIS.fragmentBuf_New();
					if (!buf.create(def))
						return false;
					int verticesOffset = 0;
					int indexesOffset = 0;
					for (int i = 0; i < items.Count; i++) {
						Item item = items[i];
						Object obj = item.obj;
						FragmentMem fragmentMem = obj.instanceCadPart.cadPart.fragments[obj.fragment_index + item.fragment_offset];
						int verticesCount = fragmentMem.def.verticesCount;
						int indicesCount = fragmentMem.def.indicesCount;
						if (buf.load(obj.instanceCadPart.cadPart, fragmentMem.def, verticesOffset, indexesOffset)) {
							ObjectMem objectMem = obj.instanceCadPart.cadPart.getObject(obj.index);
							Matrix4x4 matrix = obj.instanceCadPart.world_matrix * objectMem.matrix;
							for (int v = 0; v < verticesCount; v++) {
								int vertexIndex = v + verticesOffset;
								buf.vertices[vertexIndex] = matrix.MultiplyPoint3x4(buf.vertices[vertexIndex]);
							}
							if (def.exist_normals) {
								// The inverse transpose keeps normals perpendicular to surfaces
								// under non-uniform scale; the results are not renormalized here.
								matrix = matrix.inverse.transpose;
								for (int v = 0; v < verticesCount; v++) {
									int vertexIndex = v + verticesOffset;
									buf.normals[vertexIndex] = matrix.MultiplyVector(buf.normals[vertexIndex]);
								}
							}
						} else if (!THIS.thread.Run)
							return false;
						verticesOffset += verticesCount;
						indexesOffset += indicesCount;
					}
					buf.loaded = true;
					MemInc(true);
				}
			}
			return materialMem.Load(cadPart);
		}

		/// <summary>
		/// Runs on the main thread. In LoadingMain it turns the buffer into a mesh, returns the Buf
		/// to the pool and finishes textures; when the buffer is missing or a texture isn't ready
		/// it falls back to LoadingThread so the load thread tries again. When unloading it
		/// releases mesh, memory and material textures and returns to None.
		/// </summary>
		public override void Update(CadPart cadPart) {
			if (IsLoadingMain) {
				if (!meshCreated) {
					if (buf == null || !buf.loaded) {
						loadState = LoadState.LoadingThread;
						return;
					}
					mesh = buf.Update();
					THIS.fragmentBuf_Free(buf);
					buf = null;
				}
				if (!materialMem.UpdateTextures(cadPart)) {
					loadState = LoadState.LoadingThread;
					return;
				}
				materialMem.Update(cadPart, true);
				loadState = LoadState.Loaded;
			} else if (IsUnloading) {
				mesh = null;
				MemInc(false);
				materialMem.Update(cadPart, false);
				loadState = LoadState.None;
			}
		}

		/// <summary>
		/// Full teardown used when the threads stop, regardless of use counts.
		/// </summary>
		public override void delete(CadPart cadPart) {
			loadState = LoadState.None;
			mesh = null;
			if (buf != null) {
				buf.clear();
				THIS.fragmentBuf_Free(buf);
				buf = null;
			}
			materialMem.deleteTextures(cadPart);
		}
	}

	#endregion

	/// <summary>
	/// One stored fragment shared by every placement of its CadPart. Its vertices stay in object
	/// space, so it is drawn with the instance and object matrices.
	/// </summary>
	private class FragmentMem : Fragment {
		public vim.Fragment3Def def;

		public int MaterialIndex { get { return def.material_index; } }

		public override void MemCheckFrustum(CadPart cadPart) {
			if (strategy_tick != THIS.strategy.cur_tick) {
				strategy_tick = THIS.strategy.cur_tick;
				THIS.strategy.cur_check_frustum_mem += memUsage.driver;
				cadPart.materials[MaterialIndex].MemCheckFrustum(cadPart);
			}
		}

		public override void ClearStrategyTick(CadPart cadPart) {
			strategy_tick = 0;
			cadPart.materials[MaterialIndex].ClearStrategyTick();
		}

		public override void UnUse(CadPart cadPart) {
			useCounter--;
			cadPart.materials[MaterialIndex].UnUse(cadPart);
		}

		/// <summary>
		/// Counts a slot reference and a material reference together; UnUse undoes both, so each
		/// Use must be matched by exactly one UnUse.
		/// </summary>
		public void Use(CadPart cadPart) {
			useCounter++;
			cadPart.materials[MaterialIndex].Use(cadPart);
		}

		public override bool ExistTextureNativeCreating(CadPart cadPart) {
			return cadPart.materials[MaterialIndex].ExistNativeCreating(cadPart);
		}

		public override bool ExistTextureNativeCreated(CadPart cadPart) {
			return cadPart.materials[MaterialIndex].ExistNativeCreated(cadPart);
		}

		/// <summary>
		/// Fills a buffer from offset zero and then loads the material's textures. A false result
		/// means no ring space or no texture buffer, and the load thread requeues the fragment.
		/// </summary>
		public override bool Load(CadPart cadPart) {
			if (!meshCreated) {
				if (buf == null || !buf.loaded) {
					if (buf == null)
						buf = THIS.fragmentBuf_New();
					if (!buf.create(def))
						return false;
					buf.load(cadPart, def, 0, 0);
					buf.loaded = true;
					MemInc(true);
				}
			}
			return cadPart.materials[MaterialIndex].Load(cadPart);
		}

		/// <summary>
		/// Same main-thread steps as FragmentCombine.Update, with the material looked up by index
		/// in the part.
		/// </summary>
		public override void Update(CadPart cadPart) {
			if (IsLoadingMain) {
				if (!meshCreated) {
					if (buf == null || !buf.loaded) {
						loadState = LoadState.LoadingThread;
						return;
					}
					mesh = buf.Update();
					THIS.fragmentBuf_Free(buf);
					buf = null;
				}
				MaterialMem materialMem=cadPart.materials[MaterialIndex];
				if (!materialMem.UpdateTextures(cadPart)) {
					loadState = LoadState.LoadingThread;
					return;
				}
				materialMem.Update( cadPart, true );
				loadState = LoadState.Loaded;
			} else if (IsUnloading)  {
				mesh = null;
				MemInc(false);
				cadPart.materials[MaterialIndex].Update(cadPart, false);
				loadState = LoadState.None;
			}
		}

		public override void delete(CadPart cadPart) {
			loadState = LoadState.None;
			mesh = null;
			if (buf != null) {
				buf.clear();
				THIS.fragmentBuf_Free(buf);
				buf = null;
			}
			cadPart.materials[MaterialIndex].deleteTextures(cadPart);
		}

		/// <summary>
		/// Runs the native ray test on the mapped body, using the fragment's own BVH (tree_len
		/// bytes) and a ray already in object space. The result is a fraction along source to
		/// target, or negative for no hit; on a hit data receives the normal, backface flag and
		/// triangle vertices. The map use is released with the file left mapped.
		/// </summary>
		unsafe public override float Intersect(CadPart cadPart, ref IntersectData data) {
			string fullFileName = cadPart.getEntryFullFileName(def.storage.blob_index);
			FileMapManager.FileMap fileMap = THIS.fileMapManager.Use(fullFileName);
			if (fileMap != null) {
				IntersectFragmentArgs intersectFragmentArgs;
				intersectFragmentArgs.mem = fileMap.basePtr;
				intersectFragmentArgs.offset = fileMap.baseOffset + def.storage.offset;
				intersectFragmentArgs.tree_len = def.tree_len;
				intersectFragmentArgs.verticesCount = def.verticesCount;
				intersectFragmentArgs.indicesCount = def.indicesCount;
				intersectFragmentArgs.format = def.storage.format;
				intersectFragmentArgs.lenght = (int)def.storage.lenght;
				intersectFragmentArgs.f0 = data.raySource.x;
				intersectFragmentArgs.f1 = data.raySource.y;
				intersectFragmentArgs.f2 = data.raySource.z;
				intersectFragmentArgs.f3 = data.rayTarget.x;
				intersectFragmentArgs.f4 = data.rayTarget.y;
				intersectFragmentArgs.f5 = data.rayTarget.z;
				float result=SceneBuilder_IntersectFragment(new IntPtr(&intersectFragmentArgs));
				if (result >= 0) {
					data.normal.x = intersectFragmentArgs.f0;
					data.normal.y = intersectFragmentArgs.f1;
					data.normal.z = intersectFragmentArgs.f2;
					data.backface = intersectFragmentArgs.f3 > 0;
					data.vert0.x = intersectFragmentArgs.f4;
					data.vert0.y = intersectFragmentArgs.f5;
					data.vert0.z = intersectFragmentArgs.f6;
					data.vert1.x = intersectFragmentArgs.f7;
					data.vert1.y = intersectFragmentArgs.f8;
					data.vert1.z = intersectFragmentArgs.f9;
					data.vert2.x = intersectFragmentArgs.f10;
					data.vert2.y = intersectFragmentArgs.f11;
					data.vert2.z = intersectFragmentArgs.f12;
				}
				fileMap.UnUse();
				return result;
			}
			return -1f;
		}

		/// <summary>
		/// Native nearest-point query for the segment pUp–pDown with radius r; on success nearest
		/// and closest receive the two points whose distance the caller compares.
		/// </summary>
		unsafe public override bool Nearest(CadPart cadPart, Vector3 pUp, Vector3 pDown, float r, ref Vector3 nearest, ref Vector3 closest) {
			string fullFileName = cadPart.getEntryFullFileName(def.storage.blob_index);
			FileMapManager.FileMap fileMap = THIS.fileMapManager.Use(fullFileName);
			if (fileMap != null) {
				IntersectFragmentArgs intersectFragmentArgs;
				intersectFragmentArgs.mem = fileMap.basePtr;
				intersectFragmentArgs.offset = fileMap.baseOffset + def.storage.offset;
				intersectFragmentArgs.tree_len = def.tree_len;
				intersectFragmentArgs.verticesCount = def.verticesCount;
				intersectFragmentArgs.indicesCount = def.indicesCount;
				intersectFragmentArgs.format = def.storage.format;
				intersectFragmentArgs.lenght = (int)def.storage.lenght;
				intersectFragmentArgs.f0 = pUp.x;
				intersectFragmentArgs.f1 = pUp.y;
				intersectFragmentArgs.f2 = pUp.z;
				intersectFragmentArgs.f3 = pDown.x;
				intersectFragmentArgs.f4 = pDown.y;
				intersectFragmentArgs.f5 = pDown.z;
				intersectFragmentArgs.f6 = r;
				bool result=SceneBuilder_NearestFragment(new IntPtr(&intersectFragmentArgs));
				if (result) {
					nearest.x = intersectFragmentArgs.f0;
					nearest.y = intersectFragmentArgs.f1;
					nearest.z = intersectFragmentArgs.f2;
					closest.x = intersectFragmentArgs.f3;
					closest.y = intersectFragmentArgs.f4;
					closest.z = intersectFragmentArgs.f5;
				}
				fileMap.UnUse();
				return result;
			}
			return false;
		}

		/// <summary>
		/// memUsage is computed once here from the definition.
		/// </summary>
		public FragmentMem(vim.Fragment3Def def) {
			this.def = def;
			memUsage = new MemUsage(def);
		}

		/// <summary>
		/// Reads every Fragment3Def record from the mapped definition blobs into one flat array;
		/// this flat index is what Object3Def.fragment_index points into.
		/// </summary>
		public static unsafe FragmentMem[] CreateAll(CadPart cadPart) {
			List<StorageItems3Def> items = cadPart.sceneDef.fragments;
			int count = cadPart.getStorageItemsCount(items);
			FragmentMem[] mems = new FragmentMem[count];
			if (count > 0) {
				var mem_index = 0;
				foreach (StorageItems3Def item in items) {
					var path = cadPart.getEntryFullFileName(item.storage.blob_index);
					var fileMap = THIS.fileMapManager.Use(path);
					Fragment3Def def;
					int size = Marshal.SizeOf(typeof(Fragment3Def));
					for (int i = 0; i < item.items_count; i++) {
						fileMap.Read(item.storage.offset + i * size, new IntPtr(&def), size);
						mems[mem_index] = new FragmentMem(def);
						mem_index++;
					}
					fileMap.UnUse(false);
				}
			}
			return mems;
		}
	}
		
	#region ObjectMem
	/// <summary>
	/// Managed copy of one Object3Def, read on demand by CadPart.getObject. tree_index is the
	/// object's BVH node, used for its bounds and for eviction ranking.
	/// </summary>
	struct ObjectMem {
		public Matrix4x4 matrix;
		public int tree_index;							           
		public int db_index;
		public int fragment_index;
		public int fragment_count;
		public ObjectMem(Object3Def def) {
			matrix = new Matrix4x4 {
				m00 = def.matrix.m00, m01=def.matrix.m01,m02=def.matrix.m02,m03=def.matrix.m03,
				m10 = def.matrix.m10, m11=def.matrix.m11,m12=def.matrix.m12,m13=def.matrix.m13,
				m20 = def.matrix.m20, m21=def.matrix.m21,m22=def.matrix.m22,m23=def.matrix.m23,
				m30 = def.matrix.m30, m31=def.matrix.m31,m32=def.matrix.m32,m33=def.matrix.m33,
			};
			tree_index = def.tree_index;
			db_index = def.db_index;
			fragment_index = def.fragment_index;
			fragment_count = def.fragment_count;
		}
	}

	#endregion
	
	#region MaterialMem

	/// <summary>
	/// Builds up to three Unity materials, one per shader category, for one stored material and
	/// tracks its main and bump textures. Textures are assigned to the materials lazily and removed
	/// again when no fragment uses the material.
	/// </summary>
	private class MaterialMem {
		private int mainTextureIndx = -1;
		private int bumpTextureIndx = -1;
		private Material[] instance=new Material[3];

		public ShaderType shaderType;

		/// <summary>
		/// Falls back to the category at index 0 when no material was built for the requested one.
		/// </summary>
		public Material Instance(MaterialBuilder3.ShaderCategory category) {
			Material res= instance[(int)category];
			if (res == null)
				res = instance[0];
			return res;
		}

		private TextureMem mainTextureMem(CadPart cadPart) {
			if (mainTextureIndx < 0 || mainTextureIndx >= cadPart.textures.Length)
				return null;
			return cadPart.textures[mainTextureIndx];
		}

		private TextureMem bumpTextureMem(CadPart cadPart) {
			if (bumpTextureIndx < 0 || bumpTextureIndx >= cadPart.textures.Length)
				return null;
			return cadPart.textures[bumpTextureIndx];
		}

		private const int texturesCount = 2;

		/// <summary>
		/// Slot 0 is the main texture and slot 1 the bump map; every loop over texturesCount covers
		/// both.
		/// </summary>
		private TextureMem textureMem(CadPart cadPart, int indx) {
			switch (indx) {
			case 0:
				return mainTextureMem(cadPart);
			case 1:
				return bumpTextureMem(cadPart);
			}
			return null;
		}

		private int useCounter;
		private bool texturesAssigned;

		/// <summary>
		/// Notifies listeners and destroys each built material; entries are nulled first, so a
		/// repeat call skips them.
		/// </summary>
		public void delete() {
			if (instance != null) {
				for (int i = 0; i < instance.Length; i++) {
					Material material=instance[i];
					if (material != null) {
						instance[i] = null;
						SceneBuilder.sendUnityMaterialDestroyed(material);
						UnityEngine.Object.Destroy(material);
					}
				}
			}
		}

		#region strategy

		private int strategy_tick;

		/// <summary>
		/// Counted once per strategy tick, since every fragment using this material calls it during
		/// one walk.
		/// </summary>
		public void MemCheckFrustum(CadPart cadPart)
		{
			if (strategy_tick != THIS.strategy.cur_tick) {
				strategy_tick = THIS.strategy.cur_tick;
				for (int t = 0; t < texturesCount; t++) {
					TextureMem texture = textureMem(cadPart, t);
					if (texture != null)
						texture.MemCheckFrustum();
				}
			}
		}

		public void ClearStrategyTick()
		{ 
			strategy_tick = 0;
		}
		#endregion

		/// <summary>
		/// Material and texture use counts move together; a texture is destroyed by RemoveUnUsed
		/// only once its own count is zero.
		/// </summary>
		public void UnUse(CadPart cadPart)
		{
			useCounter--;
			for (int t = 0; t < texturesCount; t++) {
				TextureMem texture = textureMem(cadPart, t);
				if (texture != null)
					texture.UnUse();
			}
		}

		public void Use(CadPart cadPart)
		{
			useCounter++;
			for (int t = 0; t < texturesCount; t++) {
				TextureMem texture = textureMem(cadPart, t);
				if (texture != null)
					texture.Use();
			}
		}

		public bool Load(CadPart cadPart)
		{
			for (int t = 0; t < texturesCount; t++) {
				TextureMem texture = textureMem(cadPart, t);
				// Load here returns false when no buffer was free. The loop stops there and
				// reports false.
				if (texture != null && !texture.Load(cadPart))
					return false;
			}
			return true;
		}

		/// <summary>
		/// True when every texture has finished, created or failed; false while one still waits for
		/// its data or a native handle.
		/// </summary>
		public bool UpdateTextures(CadPart cadPart)
		{
			for (int t = 0; t < texturesCount; t++) {
				TextureMem texture = textureMem(cadPart, t);
				if (texture != null && !texture.Update(cadPart))
					return false;
			}
			return true;
		}

		public void deleteTextures(CadPart cadPart)
		{
			for (int t = 0; t < texturesCount; t++) {
				TextureMem texture = textureMem(cadPart, t);
				if (texture != null)
					texture.delete(cadPart);
			}
		}

		public bool ExistNativeCreating(CadPart cadPart)
		{
			for (int t = 0; t < texturesCount; t++) {
				TextureMem texture = textureMem(cadPart, t);
				if (texture != null && texture.IsNativeCreating())
					return true;
			}
			return false;
		}

		public bool ExistNativeCreated(CadPart cadPart)
		{
			for (int t = 0; t < texturesCount; t++) {
				TextureMem texture = textureMem(cadPart, t);
				if (texture != null && texture.IsNativeCreated())
					return true;
			}
			return false;
		}

		/// <summary>
		/// With load set, assigns ready textures to every material instance once. Without it, and
		/// only when no fragment uses the material, removes the textures from the instances and
		/// lets textures with no users be destroyed.
		/// </summary>
		public void Update(CadPart cadPart, bool load) {
			if (load) {
				if (!texturesAssigned) {
					for (int i = 0; i < instance.Length; i++) {
						Material material=instance[i];
						if (material != null) {
							TextureMem mainTexture = mainTextureMem(cadPart);
							if (mainTexture != null && mainTexture.InstanceCreated)
								material.mainTexture = mainTexture.Instance;
							TextureMem bumpTexture = bumpTextureMem(cadPart);
							if (bumpTexture != null && bumpTexture.InstanceCreated)
								material.SetTexture("_BumpMap", bumpTexture.Instance);
						}
					}
					texturesAssigned = true;
				}
				return;
			}
			if (useCounter == 0) {
				if (texturesAssigned) {
					for (int i = 0; i < instance.Length; i++) {
						Material material=instance[i];
						if (material != null) {
							TextureMem mainTexture = mainTextureMem(cadPart);
							if (mainTexture != null && mainTexture.InstanceCreated)
								material.mainTexture = null;
							TextureMem bumpTexture = bumpTextureMem(cadPart);
							if (bumpTexture != null && bumpTexture.InstanceCreated)
								material.SetTexture("_BumpMap", null);
						}
					}

					texturesAssigned = false;
				}

				for (int t = 0; t < texturesCount; t++) {
					TextureMem texture = textureMem(cadPart, t);
					if (texture != null)
						texture.RemoveUnUsed();
				}
			}
		}


		/// <summary>
		/// Types 18 and 19 select the two billboard shaders. Otherwise flag bit 1 gives
		/// Transparent, bit 2 AlphaTest, a normal map BumpedSpecular, else Phong; emission above 1
		/// overrides all of these with SelfIluminated. Example: flags 3 give Transparent because
		/// bit 1 is tested first.
		/// </summary>
		public MaterialMem(Material3Def def) {
			if (def.materialType == 18)
				shaderType = ShaderType.BillboardFixScale;
			else if (def.materialType == 19)
				shaderType = ShaderType.BillboardScreenSpace;
			else
				shaderType = (def.flags & 1) == 1 ? ShaderType.Transparent : (def.flags & 2) == 2 ? ShaderType.AlphaTest :  def.normalMap_index >= 0 ? ShaderType.BumpedSpecular : ShaderType.Phong;
			if (def.emission > 1)
				shaderType = ShaderType.SelfIluminated;
			for (var i = 0; i < instance.Length; i++) {
				Material material = MaterialBuilder3.Instance.Build(shaderType, (MaterialBuilder3.ShaderCategory)i);
				// A category the builder returns no material for stays null and Instance falls
				// back for it.
				if (material == null)
					continue;
				Extension.setMaterialType(material, def.materialType);
				// Alpha is 1 − transparency; a transparency of 0.3 gives alpha 0.7.
				material.color = new Color(def.diffuse.r, def.diffuse.g, def.diffuse.b, 1 - def.transparency);
				material.SetColor("_ColorCoding", scene.NodeColor.ColorNone);
				material.SetColor("_SpecColor", Extension.toUnity2(def.specular));
				material.SetFloat("_Shininess", 0.8f);
				material.SetFloat("_Glossness", def.glossness);
				material.SetFloat("_Emission", def.emission);
				material.SetFloat("_Angle", def.angle);
				material.SetVector("_OffsetScale", new Vector4(def.offset.x, def.offset.y, def.scale.x, def.scale.y));
				if (shaderType == ShaderType.BumpedSpecular) {
					material.SetFloat("_BumpAmount", def.bumpAmount);
				}

				if (shaderType == ShaderType.AlphaTest) { 
					material.SetFloat("_Cutoff", def.alphaTestValue);
				}
				instance[i] = material;
				SceneBuilder.sendUnityMaterialCreated(material);
			}  
		}

		/// <summary>
		/// Same record-read loop as FragmentMem.CreateAll, building one MaterialMem per
		/// Material3Def.
		/// </summary>
		public static unsafe MaterialMem[] CreateAll(CadPart cadPart) {

			List<StorageItems3Def> items = cadPart.sceneDef.materials;
			int count = cadPart.getStorageItemsCount(items);
			MaterialMem[] mems = new MaterialMem[count];
			if (count > 0) {
				var mem_index = 0;
				foreach (StorageItems3Def item in items) {
					
					var path = cadPart.getEntryFullFileName(item.storage.blob_index);
					
					var fileMap = THIS.fileMapManager.Use(path);
					Material3Def def;
					int size = Marshal.SizeOf(typeof(Material3Def));
					for (int i = 0; i < item.items_count; i++) {
						fileMap.Read(item.storage.offset + i * size, new IntPtr(&def), size);
						mems[mem_index] = new MaterialMem(def);
						mem_index++;
					}
					fileMap.UnUse(false);
				}
			}
			return mems;
		}

	}

	#endregion

	#region Object

	/// <summary>
	/// Per-placement object state. visible_color is written outside the walk; thread_visible_color
	/// is the value the walk last acted on and strategy_tick marks the walk that last visited the
	/// object.
	/// </summary>
	class Object : SceneBuilder.Obj {
		public InstanceCadPart instanceCadPart;
		public int index;
		public int ofragment_index;
		public int fragment_index;
		public int fragment_count;
		public int visible_color;
		public int thread_visible_color;
		public int strategy_tick;
	}

	/// <summary>
	/// Low 4 bits hold flags and the top three bytes an RGB tint. Example: 0xFF00000D is Visible,
	/// Colored and Solid with tint (255, 0, 0).
	/// </summary>
	public static class VisibleColor {
		[Flags]
		public enum Bit {
			Visible = 1,
			Transparent = 2,
			Colored = 4,
			Solid = 8,
			Mask = 15,
		}

		/// <summary>
		/// Alpha of the returned color is always 0.
		/// </summary>
		public static UnityEngine.Color32 Color32(int visible_colors) {
			return new UnityEngine.Color32((byte)((visible_colors >> 24) & 0xff), (byte)((visible_colors >> 16) & 0xff), (byte)((visible_colors >> 8) & 0xff), 0);
		}

		public static bool Visible(int visible_colors) {
			return (visible_colors & (int)Bit.Visible) != 0;
		}

		public static bool Transparent(int visible_colors) {
			return (visible_colors & (int)Bit.Transparent) != 0;
		}

		public static bool Colored(int visible_colors) {
			return (visible_colors & (int)Bit.Colored) != 0;
		}

		public static bool Solid(int visible_colors) {
			return (visible_colors & (int)Bit.Solid) != 0;
		}
	}

	#endregion

	#region TextureMem

	/// <summary>
	/// One texture's lifecycle. Load on the load thread copies the compressed bytes into a ring
	/// buffer and, for native formats, queues native creation; Update on the main thread builds the
	/// Texture2D and frees the buffer; RemoveUnUsed destroys it once unused. error marks a texture
	/// that will never load, and callers treat it as finished.
	/// </summary>
	private class TextureMem {
		private Texture3Def def;
		private int memSize;
		private bool instanceCreated;
		private Texture2D instance;
		public byte[] buffer;
		public bool error;
		private int useCounter;
		
		public bool InstanceCreated { get { return instanceCreated; } }
		public Texture2D Instance { get { return instance; } }

		/// <summary>
		/// Formats 1 and 2 are decoded by Texture2D.LoadImage; every other format goes through
		/// native creation and CreateExternalTexture.
		/// </summary>
		public bool IsNative { get { return def.format != 2 && def.format != 1; } }

		#region strategy

		private int strategy_tick;

		/// <summary>
		/// Adds the estimated GPU size to the walk's budget once per tick.
		/// </summary>
		public void MemCheckFrustum() {
			if (strategy_tick != THIS.strategy.cur_tick) {
				strategy_tick = THIS.strategy.cur_tick;
				THIS.strategy.cur_check_frustum_mem += memSize;
			}
		}

		private void MemInc(bool bInc) {
			int count = bInc ? memSize : -memSize;
			lock (THIS.strategy.lock_mem) {
				THIS.strategy.cur_mem_textures += count;
				THIS.strategy.cur_mem += count;
			}
		}

		/// <summary>
		/// Charges the stored byte length to the ring-buffer total while the bytes are held.
		/// </summary>
		public void MemBufInc(bool bInc) {
			lock (THIS.strategy.lock_mem) {
				THIS.strategy.cur_mem_buf += bInc ? (int) def.storage.lenght : (int) -def.storage.lenght;
			}
		}
		#endregion

		public void UnUse()
		{
			useCounter--;
		}

		public void Use()
		{
			useCounter++;
		}

		/// <summary>
		/// Destroys the Unity texture, deletes the native texture and uncharges memSize, only when
		/// no material uses it and an instance exists.
		/// </summary>
		public void RemoveUnUsed()
		{
			if (useCounter == 0 && instanceCreated) {
				UnityEngine.Object.Destroy(instance);
				instance = null;
				instanceCreated = false;
				if (native != IntPtr.Zero) {
					SceneBuilder.SceneBuilder_DeleteTexture(native);
					native = IntPtr.Zero;
				}
				MemInc(false);
			}
		}

		/// <summary>
		/// Returns true when nothing more is needed: already created, buffered, native or failed.
		/// Returns false only when the ring has no room, so the caller retries. A zero length marks
		/// error. Memory is charged before the read, and Update later releases the buffer charge.
		/// </summary>
		public bool Load(CadPart cadPart)
		{
			if (instanceCreated || buffer != null || native != IntPtr.Zero || error)
				return true;
			if (def.storage.lenght == 0) {
				error = true;
				return true;
			}
			if (!CycleBuf3.AllocTextureBuf(this, (int)def.storage.lenght))
				return false;
					
			MemBufInc(true);
			MemInc(true);

			try {
				using (Stream stream = cadPart.storage.OpenEntry(cadPart.getBlobPath(def.storage.blob_index))) {
					LoadTextureArgs loadTextureArgs = new LoadTextureArgs();
					loadTextureArgs.buf = buffer;
					GCHandle loadTextureArgsHandle = GCHandleAlloc(loadTextureArgs);
					// The stream is cast to FileStream to pass its OS handle; the native reader
					// copies lenght bytes from offset into buffer.
					bool res = SceneBuilder_LoadTexture(((FileStream)stream).Handle, def.storage.offset, (int)def.storage.lenght, GCHandleAddr(loadTextureArgsHandle));
					loadTextureArgsHandle.Free();
					if (!res)
						throw new Exception(string.Format("Error reading texture from file {0}", cadPart.getBlobPath(def.storage.blob_index)));
				}
			} catch (Exception e) {
				Log.Write("SceneBuilder thread: {0}", e.ToString());
				error = true;
			}
			// Native formats are handed to the native side now and answered later through
			// threadWaitLoadingNativeTextures.
			if (IsNative && !error) 
				THIS.threadAddForLoadNativeTexture(this);
			return true;
		}
			
		/// <summary>
		/// native is the created native texture's handle; nativeIndex is its position in the
		/// builder's nativeTextures list, used as the request id and assigned once.
		/// </summary>
		public IntPtr native = IntPtr.Zero;
		public int nativeIndex = -1;
		
		/// <summary>
		/// Data is buffered but the native side has answered with neither a handle nor an error.
		/// </summary>
		public bool IsNativeCreating()
		{
			if (!IsNative || instanceCreated) 
				return false;
			if (buffer != null && native == IntPtr.Zero && !error)
				return true;
			return false;
		}

		/// <summary>
		/// Data is buffered and the native side has answered with a handle or an error.
		/// </summary>
		public bool IsNativeCreated()
		{
			if (!IsNative || instanceCreated) 
				return false;
			if (buffer != null && (native != IntPtr.Zero || error))
				return true;
			return false;
		}

		// if return true -> next step
		public bool Update(CadPart cadPart)
		{
			// An already created texture finishes at once; a failed one first gives back any
			// buffer. Without a buffer, or for a native format still without a handle, it waits.
			// Otherwise a Texture2D is made from the native handle or the decoded bytes, the ring
			// buffer is released, and on error the partial texture is destroyed and memSize
			// uncharged.
			if (instanceCreated) 
				return true;
			if (error) {
				if (buffer != null) {
					MemBufInc(false);
					CycleBuf3.FreeTextureBuf(this);
					buffer = null;
				}
				return true;
			}
			if (buffer == null)
				return false;
			if (IsNative) {
				if (native != IntPtr.Zero) {
					TextureFormat textureFormat=TextureFormat.DXT1;
					// Format codes 3–8 select DXT1, DXT5 and the four PVRTC variants; any other
					// code keeps DXT1.
					switch (def.format) {
						case 3: textureFormat = TextureFormat.DXT1; break;
						case 4: textureFormat = TextureFormat.DXT5; break;
						case 5: textureFormat = TextureFormat.PVRTC_RGB2; break;
						case 6: textureFormat = TextureFormat.PVRTC_RGBA2; break;
						case 7: textureFormat = TextureFormat.PVRTC_RGB4; break;
						case 8: textureFormat = TextureFormat.PVRTC_RGBA4; break;
					}
					instance = Texture2D.CreateExternalTexture( def.width, def.height, textureFormat, true, true, native );
					if (instance == null) {
						Log.Write("Can't create external texture, blob: {0}",cadPart.getBlobPath(def.storage.blob_index));
						error = true;
					}
					if (!error) 
						instance.filterMode = FilterMode.Trilinear;
					// Set in both outcomes so this texture is finished once and Update does not
					// retry it.
					instanceCreated = true;
				} else 
					return false;
			} else {
				instance = new Texture2D(2, 2);
				if (!instance.LoadImage(buffer)) {
					Log.Write("Can't load image for texture, blob: {0}",cadPart.getBlobPath(def.storage.blob_index));
					error = true;
				} else {
					instance.filterMode = FilterMode.Trilinear;
					instance.Apply(true, true);
					instanceCreated = true;
				}
			}
			MemBufInc(false);
			CycleBuf3.FreeTextureBuf(this);
			buffer = null;
			if( error ) {
				if (instance != null) {
					UnityEngine.Object.Destroy(instance);
					if (native != IntPtr.Zero) {
						SceneBuilder.SceneBuilder_DeleteTexture(native);
						native = IntPtr.Zero;
					}
					instance = null;
				}
				MemInc( false );
			}
			return true;
		}

		/// <summary>
		/// Forces the use count to zero so RemoveUnUsed tears the texture down.
		/// </summary>
		public void delete(CadPart cadPart) {
			buffer = null;
			useCounter = 0;
			RemoveUnUsed();
		}
		
		/// <summary>
		/// Uses the DXT texture table when the platform supports DXT and the storage has one;
		/// otherwise the default table.
		/// </summary>
		public static unsafe TextureMem[] CreateAll(CadPart cadPart) {
			List<StorageItems3Def> items = cadPart.sceneDef.textures;
			SceneBuilder.SupportedTextureFormat tf = SceneBuilder.supportedTextureFormat;
			if (tf == SceneBuilder.SupportedTextureFormat.DXT)
				if (cadPart.sceneDef.textures_dxt != null && cadPart.sceneDef.textures_dxt.Count > 0)
					items = cadPart.sceneDef.textures_dxt;
			int count = cadPart.getStorageItemsCount(items);
			TextureMem[] mems = new TextureMem[count];
			if (count > 0) {
				
				var mem_index = 0;
				foreach (StorageItems3Def item in items) {
					var path = cadPart.getEntryFullFileName(item.storage.blob_index);
					var fileMap = THIS.fileMapManager.Use(path);

					Texture3Def def;
					int size = Marshal.SizeOf(typeof(Texture3Def));
					for (int i = 0; i < item.items_count; i++) {
						fileMap.Read(item.storage.offset + i * size, new IntPtr(&def), size);
						mems[mem_index] = new TextureMem(def);
						mem_index++;
					}
					fileMap.UnUse(false);
				}
			}
			return mems;
		}
		
		/// <summary>
		/// Estimates GPU bytes with a full mip chain as 4/3 of the base level. Example: DXT1 at
		/// 256×256 is 64 × 64 blocks × 8 bytes = 32,768, × 4/3 ≈ 43,690; an uncompressed 256×256 is
		/// 262,144 × 4/3 ≈ 349,525. PVRTC sizes use at least 2×2 blocks.
		/// </summary>
		public TextureMem(Texture3Def def)
		{
			this.def = def;
			switch (def.format) {
				case 3:
					memSize = (int)(((def.width + 3) / 4) * ((def.height + 3) / 4) * 8 * 4 / 3.0);
					break;
				case 4:
					memSize = (int)(((def.width + 3) / 4) * ((def.height + 3) / 4) * 16 * 4 / 3.0);
					break;
				case 5:
				case 6:
					int bitsPerBlock = 32;
					int blocksX = def.width / 8;
					int blocksY = def.height / 4;
					int blocks = 2;
					if (blocksX < 2)
						blocksX = 2;
					if (blocksY < 2)
						blocksY = 2;
					int memSize1 = blocksX * blocksY * (bitsPerBlock*blocks/8);
					memSize = (int)(memSize1 * 4 / 3.0);
					break;
				case 7:
				case 8:
					bitsPerBlock = 16;
					blocksX = def.width / 4;
					blocksY = def.height / 4;
					blocks = 4;
					if (blocksX < 2)
						blocksX = 2;
					if (blocksY < 2)
						blocksY = 2;
					memSize1 = blocksX * blocksY * (bitsPerBlock*blocks/8);
					memSize = (int)(memSize1 * 4 / 3.0);
					break;
				default:
					memSize = (int)(def.width * def.height * 4 * 4 / 3.0);
					break;
			}
		}
	}
		
	#endregion



	#region ThreadCombineSlot

	/// <summary>
	/// Combine under construction for one grouping key during a threadCombine pass, with running
	/// vertex and index totals for the caps.
	/// </summary>
	private class ThreadCombineSlot {
		public FragmentCombine fragmentCombine;
		public int verticesCount;
		public int indicesCount;
	}

	#endregion

	#region ThreadData
	/// <summary>
	/// Walk and load thread state. Camera values are copied from env under env.Lock at the start of
	/// each walk, so one walk sees one consistent snapshot.
	/// </summary>
	private struct ThreadData {
		public Thread thread;
		public volatile bool Run;
		public AutoResetEvent threadEvent;
		/// <summary>
		/// Set by wakeup; once it is set during a walk, the callback stops after twice the drawn
		/// fragment count, so a moving camera gets a fresh walk sooner.
		/// </summary>
		public volatile bool threadWakeuped;
		public volatile bool threadLoadingActive;
		public bool CameraOrtho;
		public Vector3 CameraPos;
		public float NearClipPlane;
		public float LimitPriority;
		public float MaxDistance;
		/// <summary>
		/// FrustumPlanesClip1 and FrustumPlanesClip6 hold six frustum planes followed by one or six
		/// clip planes; FrustumPlanesClip points at whichever applies or is null.
		/// </summary>
		public Plane[] FrustumPlanesClip;
		public Plane[] FrustumPlanesClip1;
		public Plane[] FrustumPlanesClip6;
		public QuantizedBvh.PriorityQueueFB priorityStackFB;
		public QuantizedBvh.WalkerRoot walkerRoot;
		public QuantizedBvh.NodeOverlapContextFunc BvhFProcessObject;

		public PriorityQueueGC priorityStackGC;
		public int WalkFragments;

		/// <summary>
		/// Signals the walk thread; the event auto-resets, so several wakeups before it next waits
		/// count as one.
		/// </summary>
		public void wakeup() {
			threadEvent.Set();
			threadWakeuped = true;
		}

		/// <summary>
		/// Set at each walk start so the next add clears requests left from the previous walk and
		/// the queue follows the new walk's order.
		/// </summary>
		public bool LoadListReset;
		public AutoResetEvent LoadListEvent;
		public CycleListStruct<FragmentLoad> LoadList;
		/// <summary>
		/// Fragments sent back by the main thread because a texture wasn't ready; the load thread
		/// takes these before LoadList.
		/// </summary>
		public CycleListStruct<FragmentLoad> LoadingList;
		public CycleListStruct<FragmentLoad> PreLoadingList;

		/// <summary>
		/// Fragments waiting for native textures, moved on to worksList in order once their
		/// textures have answered.
		/// </summary>
		public CycleList<FragmentLoad> NativeTexturesWorkList;

		/// <summary>
		/// Number of builder walk threads alive across instances; a new walk thread waits until
		/// older ones exit.
		/// </summary>
		public static int Guard = 0;
		public static object GuardLock = new object();

		/// <summary>
		/// Appends under LoadList's lock and wakes the load thread.
		/// </summary>
		public void loadLoopAdd(CadPart cadPart, Fragment fragment) {
			lock (LoadList) {
				if (LoadListReset) {
					LoadListReset = false;
					LoadList.Clear();
				}
				LoadList.AddLast(new FragmentLoad() {
						cadPart = cadPart,
						fragment = fragment
					});
			}

			LoadListEvent.Set();
		}

		public void loadLoopAdd(FragmentLoad fragmentLoad) {
			lock (LoadList) {
				if (LoadListReset) {
					LoadListReset = false;
					LoadList.Clear();
				}
				LoadList.AddLast(fragmentLoad);
			}

			LoadListEvent.Set();
		}

		/// <summary>
		/// Drops references when the threads stop so queues and pooled objects can be collected.
		/// </summary>
		public void clear() {
			priorityStackFB = null;
			walkerRoot = null;
			BvhFProcessObject = null;
			priorityStackGC = null;
			LoadList = null;
			LoadingList = null;
			PreLoadingList = null;
			NativeTexturesWorkList = null;

			combineMap = null;
		}
		public int GCworkExecCounter;

		/// <summary>
		/// Grouping key to slot, kept across walks so slots and their combines are reused.
		/// </summary>
		public Dictionary<long, ThreadCombineSlot> combineMap;
	}
	#endregion

	#region PriorityQueueGC
	
	/// <summary>
	/// Binary min-heap on priority with ties broken by object index. threadGC dequeues the lowest
	/// size-to-distance ratio first, the objects that look smallest from the camera.
	/// </summary>
	class PriorityQueueGC
	{

		public struct Item
		{
			public Object obj;
			public float priority;
		}
		List<Item> _baseHeap;
		public PriorityQueueGC() {
			_baseHeap = new List<Item>();
		}

		public PriorityQueueGC(int capacity) {
			_baseHeap = new List<Item>(capacity);
		}

		/// <summary>
		/// Sign of the priority difference, with ties ordered by object index so equal priorities
		/// come out in a fixed order.
		/// </summary>
		private int compare(Item x, Item y) {
			double res = x.priority - y.priority;
			if (res == 0) 
				return x.obj.index - y.obj.index;
			return res < 0 ? -1 : 1;
		}

		public void Enqueue(Item item) {
			insert(item);
		}

		public Item Dequeue()
		{
			if (!IsEmpty) {
				Item item = _baseHeap[0];
				deleteRoot();
				return item;
			} 
			throw new InvalidOperationException("Priority queue is empty");
		}  

		public Item Peek()
		{
			if (!IsEmpty)
			{
				return _baseHeap[0];
			}
			throw new InvalidOperationException("Priority queue is empty");
		}

		public bool IsEmpty {
			get { return _baseHeap.Count == 0; }
		}

		public void Clear() {
			_baseHeap.Clear();
		}

		public int Count {
			get { return _baseHeap.Count; }
		}

		private void exchangeElements(int pos1, int pos2) {
			var val = _baseHeap[pos1];
			_baseHeap[pos1] = _baseHeap[pos2];
			_baseHeap[pos2] = val;
		}

		private void insert(Item item) {
			_baseHeap.Add(item); 
			heapifyFromEndToBeginning(_baseHeap.Count - 1);
		}

		/// <summary>
		/// Sift up: swaps with the parent at (pos − 1) / 2 while the parent compares larger.
		/// Example: an item appended at 4 is compared with 1, then with 0.
		/// </summary>
		private int heapifyFromEndToBeginning(int pos) {
			if (pos >= _baseHeap.Count) return -1;

			while (pos > 0) {
				int parentPos = (pos - 1)/2;
				if (compare(_baseHeap[parentPos], _baseHeap[pos]) <= 0) break; 
				exchangeElements(parentPos, pos);
				pos = parentPos;
			}
			return pos;
		}

		/// <summary>
		/// Moves the last element to the root and sifts it down; zero or one element just clears
		/// the list.
		/// </summary>
		private void deleteRoot() {
			if (_baseHeap.Count <= 1) {
				_baseHeap.Clear();
				return;
			}
			_baseHeap[0] = _baseHeap[_baseHeap.Count - 1];
			_baseHeap.RemoveAt(_baseHeap.Count - 1);
			heapifyFromBeginningToEnd(0);
		}

		/// <summary>
		/// Sift down: children are at 2p + 1 and 2p + 2; swaps with the smaller child until neither
		/// is smaller.
		/// </summary>
		private void heapifyFromBeginningToEnd(int pos) {
			if (pos >= _baseHeap.Count) return;

			while (true) {
				int smallest = pos;
				int left = 2 * pos + 1;
				int right = 2 * pos + 2;
				if (left < _baseHeap.Count && compare(_baseHeap[smallest], _baseHeap[left]) > 0) 
					smallest = left;
				if (right < _baseHeap.Count && compare(_baseHeap[smallest], _baseHeap[right]) > 0) 
					smallest = right;
				if (smallest == pos) break;
				exchangeElements(smallest, pos);
				pos = smallest;
			}
		}
	}
		
	#endregion

	#region RenderList

	/// <summary>
	/// Triple buffer between the walk and main threads. The walk writes ThreadItems; ThreadToBuf
	/// swaps it with Buf and flags the change; MainFromBuf swaps Buf into Items. Only the swaps
	/// take BufLock, so each side owns its own list between swaps.
	/// </summary>
	private struct RenderList {
		public struct Item {
			public Object obj;
			public int fragment_offset;
			public int visible_color;
		}

		public List<Item> Items;
		public object BufLock;
		public List<Item> Buf;
		public bool BufChanged;
		/// <summary>
		/// Raw walk output before threadCombine filters and groups it into ThreadItems.
		/// </summary>
		public List<Item> ThreadItems;
		public List<Item> ThreadWorkItems;
		public Vector3 CameraPosition;
		public Quaternion CameraRotation;
		public Vector3 ThreadCameraPosition;
		public Quaternion ThreadCameraRotation;
		/// <summary>
		/// Cached count of drawn items that are loaded; −1 forces a recount and is set whenever
		/// loads or unloads finish.
		/// </summary>
		public int _LoadedCount;

		/// <summary>
		/// Counts items whose slot holds a loaded fragment.
		/// </summary>
		public int LoadedCount() {
			if (_LoadedCount < 0) {
				int count = 0;
				foreach (Item item in Items) {
					Object obj = item.obj;
					Fragment fragment = obj.instanceCadPart.ofragments[obj.ofragment_index + item.fragment_offset];
					if (fragment != null && fragment.IsLoaded)
						count++;
				}
				_LoadedCount = count;
			}
			return _LoadedCount;
		}

		/// <summary>
		/// Called by the walk thread after threadCombine; ThreadItems receives the previous Buf,
		/// which the next walk clears.
		/// </summary>
		public void ThreadToBuf() {
			lock (BufLock) {
				List<Item> tmp = Buf;
				Buf = ThreadItems;
				ThreadItems = tmp;
				BufChanged = true;
			}
		}

		/// <summary>
		/// Called by the main thread each frame; nothing changes unless a new list was published,
		/// and the camera pose the walk used arrives with it.
		/// </summary>
		public void MainFromBuf() {
			lock (BufLock) {
				if (BufChanged) {
					List<Item> tmp = Buf;
					Buf = Items;
					Items = tmp;
					CameraPosition = ThreadCameraPosition;
					CameraRotation = ThreadCameraRotation;
					BufChanged = false;
					_LoadedCount = -1;
				}
			}
		}
	}

	#endregion

	#region EnvData

	/// <summary>
	/// Camera and clipping snapshot written by Update on the main thread and read by the walk
	/// thread, both under Lock.
	/// </summary>
	private struct EnvData {
		public object Lock;
		public Vector3 CameraLastPosition;
		public Quaternion CameraLastRotation;
		public int CameraTransformNotChangedStartTick;
		public bool CameraTransformChanged;
		public bool CameraOrtho;
		public Vector3 CameraPos;
		public Vector3 FromSun;
		public float LimitPriority;
		public bool RenderAll;
		public Plane[] BoxPlanes;
		public Plane[] FrustumPlanes;
		public Plane[] FrustumPlanesClip;
		public Plane[] FrustumPlanesClip1;
		public Plane[] FrustumPlanesClip6;
		public float NearClipPlane;
		public float FarClipPlane;
		public float ShadowClipPlane;
		public bool CollisionsDetector;
		public bool ClippingModeChanged;
	}

	#endregion

	#endregion

	public static SceneBuilder3 Instance {
		get { return THIS; }
	}

	/// <summary>
	/// Open while a project is set.
	/// </summary>
	public override bool IsOpened {
		get { return this.project != null; }
	}

	/// <summary>
	/// Creates the lists, locks and queues, closes any previous builder, binds the BVH callbacks
	/// once, then publishes this through THIS. The thread clip arrays have room for six frustum
	/// planes plus the clip planes.
	/// </summary>
	public SceneBuilder3() {
		collect = new Collect();
		collect.Items = new List<Object>();

		nativeTextures = new List<TextureMem>();
		renderList = new RenderList() {
			BufLock = new object(),
			Items = new List<RenderList.Item>(),
			Buf = new List<RenderList.Item>(),
			ThreadItems = new List<RenderList.Item>(),
			ThreadWorkItems = new List<RenderList.Item>(),
		};
		tmpPropertyBlock = new MaterialPropertyBlock();
		screenShot = new ScreenShot() {
			state = ScreenShot.State.None,
		};
		update = new UpdateData() {
			tickPrev = - 1,
			deltaTime = 0.1f,
			checkCameraEnable = true,
		};
		env = new EnvData() {
			Lock = new object(),
			CameraLastPosition = new Vector3(),
			CameraLastRotation = new Quaternion(),
			CameraPos = new Vector3(),
			FromSun = -Vector3.up,
			FrustumPlanesClip1 = new Plane[1],
			FrustumPlanesClip6 = new Plane[6],
			FarClipPlane = 500.0f,
			ShadowClipPlane=500.0f,
		};
		worksList = new CycleListStruct<FragmentLoad>();

		fileMapManager = new FileMapManager();

		fragmentBufLock = new object();
		fragmentCombineLock = new object();

		rayCast = new RayCast();

		strategy = new Strategy() {
			lock_mem= new object(),
		};

		thread = new ThreadData() {
			threadEvent = new AutoResetEvent(false),
			CameraPos = new Vector3(),
			FrustumPlanesClip1 = new Plane[1+6],
			FrustumPlanesClip6 = new Plane[6+6],
			priorityStackFB = new QuantizedBvh.PriorityQueueFB(),
			walkerRoot = new QuantizedBvh.WalkerRoot(),

			priorityStackGC= new PriorityQueueGC(),

			LoadListEvent = new AutoResetEvent(false),
			LoadList = new CycleListStruct<FragmentLoad>(),
			LoadingList = new CycleListStruct<FragmentLoad>(),
			PreLoadingList = new CycleListStruct<FragmentLoad>(),

			NativeTexturesWorkList = new CycleList<FragmentLoad>(),

			combineMap = new Dictionary<long, ThreadCombineSlot>()
		};

		// The previous builder is closed before THIS is replaced, because its threads and file
		// maps go through the static.
		if (Instance != null)
			Instance.Close();
		thread.BvhFProcessObject = threadBvhFuncObject;
		collect.BvhProcess = collectBvhItem;
		THIS = this;
		instance = this;
		initCycleBufMem();
	}
		
	/// <summary>
	/// Only stores the project and subscribes to the double-sided option; the scene itself is
	/// loaded by PreLoadLocal.
	/// </summary>
	public ResultInfo Open(ralveto.Project project) {
		this.project = project;
		SettingsService.Instance.CurrentSettings.OnDobleSidedMaterialsOptionWasChanged += RefreshCulling;

		RefreshCulling();

		return ResultInfo.Ok;
	}

	protected override void EnvClippingModeChanged() {
		env.ClippingModeChanged = true;
	}

	/// <summary>
	/// Stops both threads, which also frees fragments and materials, then drops all file maps and
	/// clears the statics.
	/// </summary>
	public override void Close() {
		SettingsService.Instance.CurrentSettings.OnDobleSidedMaterialsOptionWasChanged -= RefreshCulling;

		threadStop();
		fileMapManager.Reset();
		this.project = null;
		THIS = null;
		instance = null;
        System.GC.Collect();
	}

		
	/// <summary>
	/// Loader that yields progress fractions. setStorage must come first, the tables follow, and
	/// instanceCadPart.createObjects needs the part's object table. After the threads start it
	/// waits 2 s with camera checks off, reporting progress from 0.5 to 1.0; after 1,000 ms it
	/// reports 0.5 + 0.5 × 0.5 = 0.75.
	/// </summary>
	public IEnumerable<float>
		PreLoadLocal(ralveto.Project project) {
		yield return 0.01f;
		Scene.vimRoot = new GameObject(vimRootName, typeof(Scene2)).GetComponent<Scene2>();
		Shader.SetGlobalFloat("_alphaBlendGlobal", 0.25f);

		cads = new List<Cad>();
		Cad cad = new Cad();
		cad.matrix = Matrix4x4.identity;
		CadPart cadPart = new CadPart();
		cadPart.cad = cad;
		InstanceCadPart instanceCadPart = new InstanceCadPart();
		instanceCadPart.matrix = Matrix4x4.identity;
		instanceCadPart.world_matrix = cad.matrix * instanceCadPart.matrix;
		instanceCadPart.world_matrix_inverse = instanceCadPart.world_matrix.inverse;
		instanceCadPart.cadPart = cadPart;
		cad.cadParts.Add(cadPart);
		cad.instanceCadParts.Add(instanceCadPart);
		cads.Add(cad);
		Convert convert = new Convert();
		FolderStorage3 storage = convert.Do(project);
		cadPart.setStorage(storage);

		cadPart.textures = TextureMem.CreateAll(cadPart);
		cadPart.materials = MaterialMem.CreateAll(cadPart);
		cadPart.fragments = FragmentMem.CreateAll(cadPart);
		cadPart.createObjects();
		cadPart.createTree();

		instanceCadPart.createObjects();

		srategyInit();
		threadStart();

		update.checkCameraEnable = false;
		int wait = 2000;
		int tickBegin = Environment.TickCount;
		for (int tickCur = tickBegin; SceneBuilder.DeltaTicks( tickCur, tickBegin ) < wait; tickCur = Environment.TickCount) {
			yield return 0.5f + (float)SceneBuilder.DeltaTicks( tickCur, tickBegin )/wait*0.5f;
		}
		update.checkCameraEnable = true;
	}


	private MaterialPropertyBlock tmpPropertyBlock;

	/// <summary>
	/// Returns a block only for colored items. The same block is refilled on every call, so
	/// DrawMesh must take it before the next call.
	/// </summary>
	private MaterialPropertyBlock GetMaterialPropertyBlock(int visible_color) {
		if (!VisibleColor.Colored(visible_color))
			return null;
		tmpPropertyBlock.SetColor("_ColorCoding", VisibleColor.Color32(visible_color) );
		return tmpPropertyBlock;
	}
		
	/// <summary>
	/// Draws up to update.FragmentsCount visible items. A loaded combine is drawn at identity since
	/// its vertices are world space; an unloaded combine falls back to the member's own FragmentMem
	/// with its matrices when that is loaded. Shadows are cast and received only for triangle
	/// meshes with non-billboard shaders, and the depth camera gets triangle meshes only.
	/// </summary>
	public override void renderScene(Camera renderCamera, Camera depthCamera) {
		// While a capture is shown the scene is not drawn at all, except in forced VR.
		if (screenShot.ExistOrInterval && !VRManager.VRForced)
			return;

		if (update.FragmentsCount > 0) {
			int renderItemsCount = renderList.Items.Count;
			var renderListObjectsCount = 0;
			for (int i = 0; i < renderItemsCount; i++) {
				RenderList.Item renderItem = renderList.Items[i];
				Object obj = renderItem.obj;
				InstanceCadPart instanceCadPart = obj.instanceCadPart;
				CadPart cadPart = instanceCadPart.cadPart;
				Fragment fragment = instanceCadPart.ofragments[obj.ofragment_index + renderItem.fragment_offset];
				if (fragment != null) {
					int visible_color = renderItem.visible_color;
					if (VisibleColor.Visible(visible_color)) {
						MaterialMem materialMem = null;
						Matrix4x4 matrix = Matrix4x4.identity;
						if (fragment is FragmentCombine) {
							if (!fragment.IsLoaded) {
								FragmentMem fragmentMem = cadPart.fragments[obj.fragment_index + renderItem.fragment_offset];
								if (!fragmentMem.IsLoaded)
									continue;
								materialMem = cadPart.materials[fragmentMem.MaterialIndex];
								ObjectMem objectMem = cadPart.getObject(obj.index);
								matrix = instanceCadPart.world_matrix * objectMem.matrix;
								fragment = fragmentMem;
							} else
								materialMem = ((FragmentCombine)fragment).materialMem;
						} else {
							if (!fragment.IsLoaded)
								continue;
							FragmentMem fragmentMem = (FragmentMem)fragment;
							materialMem = cadPart.materials[fragmentMem.MaterialIndex];
							ObjectMem objectMem = cadPart.getObject(obj.index);
							matrix = instanceCadPart.world_matrix * objectMem.matrix;
						}

						Material material = materialMem.Instance(VisibleColor.Transparent(visible_color) ? MaterialBuilder3.ShaderCategory.Alphablend : MaterialBuilder3.ShaderCategory.Normal);
						MaterialPropertyBlock materialPropertyBlock = GetMaterialPropertyBlock(visible_color);
						Mesh mesh = fragment.mesh;
						bool skinned= materialMem.shaderType == ShaderType.Billboard || materialMem.shaderType == ShaderType.Billboard16;
						bool triangles = mesh.GetTopology(0) == MeshTopology.Triangles;
						bool castShadow= !skinned && triangles;
						bool receiveShadows = castShadow;
						Graphics.DrawMesh(mesh, matrix, material, 0, renderCamera, 0, materialPropertyBlock, castShadow, receiveShadows);
						if (depthCamera!= null && triangles) {
							Graphics.DrawMesh(mesh, matrix, material, 0, depthCamera, 0, materialPropertyBlock, !skinned, !skinned);
						}

						// Only drawn items count toward the frame's limit.
						if (++renderListObjectsCount >= update.FragmentsCount)
							break;
					}
				}
			}
		}
	}

	#region ScrenShot

	/// <summary>
	/// When the view stays still the scene is captured to backupTexture and shown instead of being
	/// rendered again. None → Interval (waiting) → Request → Exist, or ExistInterval when the
	/// capture held only part of the items and more passes follow.
	/// </summary>
	private struct ScreenShot {
		public enum State {
			None,
			Interval,
			Request,
			ExistInterval,
			Exist
		}

		public State state;
		public RenderTexture backupTexture;
		public int IntervalStart;
		public int Interval;
		/// <summary>
		/// Items drawn for the current capture; RequestObjectsStep is added each pass until
		/// RequestObjectsAll is reached.
		/// </summary>
		public int RequestObjects;
		public int RequestObjectsStep;
		public int RequestObjectsAll;
		public bool Top;

		// ReSharper disable once InconsistentNaming
		public bool ExistOrInterval { get {
			return state == State.Exist || state == State.ExistInterval;
		} }
		
		private bool PostEffectsEnabled { set {
			SettingsService.Instance.CurrentSettings.ArePostEffectsEnabled.Value = value;
		} }

		/// <summary>
		/// Turns post effects and sun shafts off while a capture is shown and restores them from
		/// settings otherwise.
		/// </summary>
		public void UpdatePostEffectsByScreenShotState() {
			if (VRManager.VRForced) {
				return;
			}

			var camera = UnityHelpers.Camera3d;
			if (camera == null)
				return;
			var sunShafts = camera.GetComponent<SunShafts>();

			switch (state) {
				case State.ExistInterval:
				case State.Exist:
					if (sunShafts != null)
						sunShafts.enabled = false;
					PostEffectsEnabled = false;
					break;
				default:
					if (sunShafts != null && Singleton<SettingsService>.Instance != null)
						sunShafts.enabled = Singleton<SettingsService>.Instance.CurrentSettings.SunShafts;
					PostEffectsEnabled = true;
					break;
			}
		}
	}

	private ScreenShot screenShot;

	public override bool IsScreenShotExist() {
		return screenShot.state == ScreenShot.State.Exist;
	}

	/// <summary>
	/// Forces capture mode; clearing it wakes the walk thread so streaming resumes. Turning it on
	/// is ignored in VR.
	/// </summary>
	public override bool ScreenShotTop {
		get { return screenShot.Top; }
		set {
			if (value && VRManager.VRForced) {
				return;
			}

			screenShot.Top = value;
			if (!screenShot.Top) {
				thread.wakeup();
			}
		}
	}

	/// <summary>
	/// Renders into backupTexture when a request is pending, recreating the texture when the 3D
	/// view size changed. A capture with all items, or a forced one, becomes Exist; otherwise
	/// ExistInterval starts the next wait; a failed render returns to None.
	/// </summary>
	public override void renderMakeScreenshot() {
		if (VRManager.VRForced) {
			return;
		}

		if (screenShot.state != ScreenShot.State.Request)
			return;

		if (screenShot.backupTexture != null) {
			if (screenShot.backupTexture.width!= UnityHelpers.Width3d || screenShot.backupTexture.height != UnityHelpers.Height3d) {
				TextureHelper.ReleaseRenderTexture(screenShot.backupTexture);
				screenShot.backupTexture = null;
			}
		}
		if (screenShot.backupTexture == null) {
			screenShot.backupTexture = TextureHelper.GetRenderTexture(
				"SceneBuilder3 screenshot backup",
				true,
				UnityHelpers.Width3d,
				UnityHelpers.Height3d,
				24,
				Singleton<SettingsService>.Instance.CurrentSettings.HDR ? RenderTextureFormat.DefaultHDR : RenderTextureFormat.Default,
				RenderTextureReadWrite.Default,
				Math.Max(1, QualitySettings.antiAliasing));
		}
			
		if (Singleton<ScreenshotMaker>.Instance.RenderToTarget(screenShot.backupTexture)) {
			if (screenShot.RequestObjectsAll == screenShot.RequestObjects || screenShot.Top)
				screenShot.state = ScreenShot.State.Exist;
			else {
				screenShot.IntervalStart = Environment.TickCount;
				screenShot.state = ScreenShot.State.ExistInterval;
			}
		} else if (screenShot.state != ScreenShot.State.None) {
			screenShot.state = ScreenShot.State.None;
		}

		screenShot.UpdatePostEffectsByScreenShotState();
	}

	/// <summary>
	/// Drops the capture unless it is forced, and wakes the walk thread.
	/// </summary>
	public override void renderDisableScreenshotRequest() {
		if (screenShot.Top)
			return;
		if (screenShot.state != ScreenShot.State.None) {
			screenShot.state = ScreenShot.State.None;
		}
		thread.wakeup();
		screenShot.UpdatePostEffectsByScreenShotState();
	}

	private void renderDeleteScreenshot() {
		if (screenShot.backupTexture != null) {
			TextureHelper.ReleaseRenderTexture(screenShot.backupTexture);
			screenShot.backupTexture = null;
		}
		screenShot.Top = false;
		if (screenShot.state != ScreenShot.State.None) {
			screenShot.state = ScreenShot.State.None;
		}
		screenShot.UpdatePostEffectsByScreenShotState();
	}

	public override RenderTexture RenderImage {
		get {
			if (screenShot.ExistOrInterval)
				return screenShot.backupTexture;
			return null;
		}
	}

	#endregion

	#region Update

	/// <summary>
	/// Frame timing and the adaptive count of fragments drawn per frame.
	/// </summary>
	private struct UpdateData {
		public const float FrameTime = 0.1f;
		public const float FrameTimeVR = 0.05f;

		public int FragmentsCount;
		public bool FragmentsChanged;
		public float FragmentsSpeed;
		public int FragmentsCount_save;
		public float FragmentsSpeed_save;
		/// <summary>
		/// Moves the draw limit n toward a target frame time. FragmentsSpeed is an exponential
		/// average of fragments per second with weight w. Outside a ±10% band around frameTime and
		/// with n at least the current count, n is capped by speed × frameTime blended with the old
		/// count; inside the band n does not grow. Example: count 1,000, speed 10,000/s, frameTime
		/// 0.1, w 0.03, n 5,000 → prediction 1,000, blend 1,000, bumped to 1,001.
		/// </summary>
		public int FragmentsCompute(int n) {
			float fpsTargetMax = 0.0f;
			float frameTime = FrameTime;

			if (VRManager.VRForced) {
				frameTime = FrameTimeVR;
			}

			float w = 0.03f;
			if (Application.targetFrameRate > 0) {
				w = 1.0f / Application.targetFrameRate;
				fpsTargetMax = 1.0f / Application.targetFrameRate;
				if (frameTime < fpsTargetMax)
					frameTime = fpsTargetMax;
			}

			// Measured time excludes the milliseconds spent in execWorks, so queued work does not
			// shrink the draw limit.
			float workTimeSec = DeltaTime() - workDeltaTime;
			if (workTimeSec > fpsTargetMax*1.01f) {
				if (FragmentsSpeed == 0) {
					FragmentsSpeed = FragmentsCount / workTimeSec;
				} else {
					FragmentsSpeed = FragmentsSpeed * (1 - w) + ((FragmentsCount / workTimeSec) * w);
				}
				if (workTimeSec < (frameTime - FrameTime * frameTime) || (frameTime + FrameTime * frameTime) < workTimeSec) {
					if (n >= FragmentsCount) {
						int predictN = (int)(frameTime * FragmentsSpeed);
						if(predictN==0)
							predictN=1;
						if (n > predictN) {
							predictN = (int)(FragmentsCount * (1 - w) + predictN * w + 0.5f);
							if (predictN == FragmentsCount)
								predictN = FragmentsCount + 1;
							if (n > predictN)
								n = predictN;
						}
					}
				} else {
					if (n > FragmentsCount)
						n = FragmentsCount;
				}
			} else {
				// A frame within the target period resets the speed and grows the count gradually.
				// Example: count 1,000, n 2,000, w 0.03 → 970 + 60 + 0.5 gives 1,030.
				FragmentsSpeed = 0;
				if (n > FragmentsCount) {
					int predictN = (int)(FragmentsCount * (1 - w) + n * w + 0.5f);
					if (predictN == FragmentsCount)
						predictN = FragmentsCount + 1;
					if (n > predictN)
						n = predictN;
				}
			}
			return n;
		}

		/// <summary>
		/// Keeps the count from before a capture so rendering resumes at the same limit when the
		/// capture is dropped.
		/// </summary>
		public void FragmentsSave() {
			FragmentsCount_save = FragmentsCount;
			FragmentsSpeed_save = FragmentsSpeed;
		}

		public void FragmentsRestore() {
			FragmentsCount = FragmentsCount_save;
			FragmentsSpeed = FragmentsSpeed_save;
		}

		public bool IgnorePrevTick;
		public int tickPrev;
		public float deltaTime;
		public float workDeltaTime;
		public bool checkCameraEnable;

		/// <summary>
		/// The tick is masked to stay positive. Unity's delta is used normally; when it exceeds 0.3
		/// s the wall-clock delta is used instead, corrected for wrap and at least 1 ms. The first
		/// call only records the tick.
		/// </summary>
		public void DoTimerTick() {
			int tickCur = Environment.TickCount&0x7fffffff;
			if (tickPrev < 0) {
				tickPrev = tickCur;
				deltaTime = Time.deltaTime;
				return;
			}
			int deltaTicks = tickCur - tickPrev;
			tickPrev = tickCur;
			float unityDeltaTime = Time.deltaTime;
			if (unityDeltaTime > 0.3f) {
				// pause
				if (deltaTicks < 0) 
					deltaTicks = tickCur + (0x7fffffff - tickPrev);
				if(deltaTicks==0)
					deltaTicks=1;
				deltaTime = deltaTicks * 0.001f;
			} else
				deltaTime = unityDeltaTime;
		}

		public float DeltaTime() {
			return deltaTime;
		}
	}

	#endregion

	#region Works

	/// <summary>
	/// Drains worksList on the main thread for up to maxTicks ms. Each entry finishes a load
	/// (LoadingMain) or performs an unload. With onlyUnload or a low-memory warning it stops at the
	/// first entry that is not an unload, leaving loads queued. Loads sent back to LoadingThread go
	/// to LoadingList for a priority retry, and unloaded combines return to the pool.
	/// </summary>
	void execWorks(int maxTicks, bool onlyUnload) {
		int mainTickBegin = Environment.TickCount;
		for (; ;) {
			if (SceneBuilder.DeltaTicks(Environment.TickCount, mainTickBegin) > maxTicks) 
				break;
			FragmentLoad fragmentLoad;
			CadPart memCadPart = null;
			Fragment memFragment = null;
			lock (worksList) {
				// Peek first and remove with First only once the entry will be processed, so a
				// stopping condition leaves it queued.
				fragmentLoad = worksList.Peek();
				if (fragmentLoad.cadPart == null)
					break;
				memCadPart = fragmentLoad.cadPart;
				memFragment = fragmentLoad.fragment;
				if (onlyUnload || strategy.LowMemoryWarning_activated) {
					if (!memFragment.IsUnloading)
						break;
				}
				worksList.First();
			}
			// main work
			if (memFragment.IsLoadingMain) {
				update.FragmentsChanged = true;
				memFragment.Update(memCadPart);
				if (memFragment.IsLoadingThread) {
					lock (thread.LoadingList) {
						thread.LoadingList.AddLast(fragmentLoad);
					}
				} else
					renderList._LoadedCount = -1;
				thread.LoadListEvent.Set();
			}

			// back work
			if (memFragment.IsUnloading) {
				memFragment.Update(memCadPart);
				if (memFragment.IsNotLoaded) {
					if (memFragment is FragmentCombine) 
						fragmentCombine_Free(memFragment as FragmentCombine);
				}
				renderList._LoadedCount = -1;
				thread.LoadListEvent.Set();
			}
		}
		workExecCounter++;
	}

	#endregion

	#region renderUpdate

	/// <summary>
	/// Picks up the latest walk result and sets update.FragmentsCount through the screenshot state
	/// machine. A capture countdown starts only when nothing is changing: camera still, no
	/// fragments finished, memory below max and no pending loads. After the interval the capture is
	/// built in 1–8 passes.
	/// </summary>
	private void renderUpdate() {
		renderList.MainFromBuf();
		int renderListCount = renderList.LoadedCount();
		if (screenShot.Top) {
			switch (screenShot.state) {
				case ScreenShot.State.None:
					renderListCount = update.FragmentsCompute(renderListCount);
					update.FragmentsSave();
					screenShot.state = ScreenShot.State.Request;
					((Scene2)Scene.vimRoot).renderScreenShotRequest();
					break;
				case ScreenShot.State.Interval:
				case ScreenShot.State.ExistInterval:
					renderListCount = update.FragmentsCount;
					screenShot.state = ScreenShot.State.Request;
					((Scene2)Scene.vimRoot).renderScreenShotRequest();
					break;
				case ScreenShot.State.Request:
				case ScreenShot.State.Exist:
					renderListCount = update.FragmentsCount;
					break;
			}
		} else if (update.FragmentsCount > 0) {
			switch (screenShot.state) {
			case ScreenShot.State.None:
				if( IsAviMode )
					break;
				renderListCount = update.FragmentsCompute(renderListCount);
				if (env.CameraTransformChanged || update.FragmentsChanged
				    || strategy.cur_mem >= strategy.max_mem || thread.LoadList.Count > 0)
					break;
				screenShot.Interval = Singleton<SettingsService>.Instance.CurrentSettings.ScreenShotInterval;
				update.FragmentsSave();
				screenShot.IntervalStart = Environment.TickCount;
				screenShot.state = ScreenShot.State.Interval;
				break;
			case ScreenShot.State.Interval:
				if (env.CameraTransformChanged || update.FragmentsChanged || strategy.cur_mem >= strategy.max_mem
				    || thread.LoadList.Count > 0) {
					update.FragmentsRestore();
					renderListCount = update.FragmentsCompute(renderListCount);
					screenShot.state = ScreenShot.State.None;
				} else if (SceneBuilder.DeltaTicks(Environment.TickCount, screenShot.IntervalStart) > screenShot.Interval) {
					// Passes are items divided by the current limit, clamped to 1–8. Example:
					// 4,000 items and a limit of 1,000 give 4 passes of 1,000 items, one every 2
					// s.
					int count = renderListCount / update.FragmentsCount;
					if (count < 1)
						count = 1;
					else if (count > 8)
						count = 8;
					screenShot.RequestObjectsStep = renderListCount / count;
					if (screenShot.RequestObjectsStep == 0)
						screenShot.RequestObjectsStep = 1;
					screenShot.RequestObjects = screenShot.RequestObjectsStep;
					screenShot.RequestObjectsAll = renderListCount;
					renderListCount = screenShot.RequestObjects;
					screenShot.state = ScreenShot.State.Request;
					((Scene2)Scene.vimRoot).renderScreenShotRequest();
				} else {
					renderListCount = update.FragmentsCompute(renderListCount);
					update.FragmentsSave();
				}
				break;
			case ScreenShot.State.Request:
				renderListCount =  update.FragmentsCount;
				break;
			case ScreenShot.State.ExistInterval:
				// A moved camera or a changed item count drops the capture and restores the saved
				// limit.
				if (env.CameraTransformChanged || renderListCount != screenShot.RequestObjectsAll) {
					update.FragmentsRestore();
					renderListCount = update.FragmentsCompute(renderListCount);
					screenShot.state = ScreenShot.State.None;
					screenShot.UpdatePostEffectsByScreenShotState();
				} else if (strategy.cur_mem >= strategy.red_mem || strategy.LowMemoryWarning_activated) {
					screenShot.state = ScreenShot.State.Exist;
					renderListCount = update.FragmentsCount;
				} else if (SceneBuilder.DeltaTicks(Environment.TickCount, screenShot.IntervalStart) > 2000) {
					screenShot.RequestObjects += screenShot.RequestObjectsStep;
					if (screenShot.RequestObjects > screenShot.RequestObjectsAll)
						screenShot.RequestObjects = screenShot.RequestObjectsAll;
					renderListCount = screenShot.RequestObjects;
					screenShot.state = ScreenShot.State.Request;
					((Scene2)Scene.vimRoot).renderScreenShotRequest();
				} else 
					renderListCount = update.FragmentsCount;
				break;
			case ScreenShot.State.Exist:
				if (env.CameraTransformChanged || renderListCount != screenShot.RequestObjectsAll) {
					update.FragmentsRestore();
					renderListCount = update.FragmentsCompute(renderListCount);
					screenShot.state = ScreenShot.State.None;
					screenShot.UpdatePostEffectsByScreenShotState();
				} else 
					renderListCount =  update.FragmentsCount;
				break;
			}
		}
		update.FragmentsCount = renderListCount;
		update.FragmentsChanged = false;
	}

	#endregion
		
	/// <summary>
	/// Main-thread frame step. With the camera disabled only unloads are processed. Otherwise
	/// camera state is sampled into env under env.Lock, the walk thread is woken on movement or a
	/// clip mode change, queued work runs, and its duration is recorded for FragmentsCompute.
	/// </summary>
	public override void Update() {
		Camera mainCamera = getMainCamera();
		if (update.checkCameraEnable) {
			if (!VRManager.VRForced && ! mainCamera.enabled && !IsAviMode) {
				update.IgnorePrevTick = true;
				if (worksList != null)
					execWorks(10, true);
				return; 
			}
		}
		// A disabled camera is enabled for the duration of the sampling and disabled again.
		bool bCameraTempEnable = !mainCamera.enabled;
		{
			if (!update.IgnorePrevTick) {
				update.DoTimerTick();
			}
			update.IgnorePrevTick = false;
		}
		int mainTickBegin = Environment.TickCount;

		strategy.SceneStreamingInProgress = strategy.cur_mem_buf > 0;

		if (worksList == null) {
			return;
		}

		bool CameraTransformChanged = false;
		lock (env.Lock) {
			if (bCameraTempEnable) {
				mainCamera.enabled = true;
			}
			// Thresholds are 0.1 units of movement and 0.001 degrees of Euler angle change; the
			// first still frame records when stillness began.
			if (Vector3.Distance(env.CameraLastPosition, cameraTransform.position) < 0.1f 
			    && Vector3.Distance(env.CameraLastRotation.eulerAngles, cameraTransform.rotation.eulerAngles) < 0.001f) {
				if (env.CameraTransformChanged)
					env.CameraTransformNotChangedStartTick = Environment.TickCount;
				env.CameraTransformChanged = false;
			} else {
				env.CameraTransformChanged = true;
				env.CameraLastPosition = cameraTransform.position;
				env.CameraLastRotation = cameraTransform.rotation;
				CameraTransformChanged = true;
			}
			env.CameraPos = cameraTransform.position;
			env.CameraOrtho = getMainCamera().orthographic;
			env.LimitPriority = computeLimitPriority(getMainCamera());
			env.NearClipPlane = getMainCamera().nearClipPlane;
			env.FarClipPlane = getMainCamera().farClipPlane;
			if (Sun.shadows == LightShadows.None)
				env.ShadowClipPlane = 0;
			else 
				env.ShadowClipPlane = QualitySettings.shadowDistance;
			env.FrustumPlanes = GeometryUtility.CalculateFrustumPlanes(getMainCamera());
			if (Clipping && IsSectionClipping) {
				if (IsClippingCube) {
					env.FrustumPlanesClip = env.FrustumPlanesClip6;
					List<Plane> planes = clippingBoxPlanes;
					// Each clip plane is negated, flipping which side it keeps before it is handed
					// to the walk thread.
					for (int i = 0; i < 6; i++) {
						Plane p = planes[i];
						p.normal.Normalize();
						p.normal = -p.normal;
						p.distance = -p.distance;
						env.FrustumPlanesClip6[i] = p;
					}
						
				} else {
					env.FrustumPlanesClip = env.FrustumPlanesClip1;
					Plane p = ClippingPlane;
					p.normal.Normalize();
					p.normal = -p.normal;
					p.distance = -p.distance;
					env.FrustumPlanesClip1[0] = p;
				}
			} else {
				env.FrustumPlanesClip = null;
			}
			env.CollisionsDetector = Singleton<FeaturesHlp>.Instance.CollisionsExistAndEnabled;
			env.RenderAll = Singleton<ViewerIglooControllerBridge>.Instance.iglooModeIsActive || Singleton<SublimeViewerBridge>.Instance.IsActive;
			// A box of far-clip size around the camera, used instead of the frustum when RenderAll
			// is set.
			env.BoxPlanes = GenerateBoxPlanesAroundPoint( env.CameraPos, env.FarClipPlane );

			if (bCameraTempEnable) {
				mainCamera.enabled = false;
			}
		}
		if (CameraTransformChanged || env.ClippingModeChanged) 
			thread.wakeup();
		env.ClippingModeChanged = false;
		int ms = 10;
		// Work time grows from 10 ms to 100 ms once a perspective camera has been still for more
		// than 0.5 s.
		if (!env.CameraOrtho && !env.CameraTransformChanged 
			&& SceneBuilder.DeltaTicks( Environment.TickCount, env.CameraTransformNotChangedStartTick )>500) 
			ms = 100;

		execWorks(ms, false);

		int mainTickEnd = Environment.TickCount;
		update.workDeltaTime = SceneBuilder.DeltaTicks(mainTickEnd, mainTickBegin) * 0.001f;
		if (getMainCamera().enabled || VRManager.VRForced || IsAviMode) {
			renderUpdate();
		}
	}

	#region Memory

	/// <summary>
	/// Budgets from hardware: at least 500 MB of video memory is assumed; the frustum budget is
	/// half of it and the overall budget ends up at 3/4 of it with a 1,000 MB floor. Example: a
	/// 2,048 MB card gives 1,024 MB for the frustum and 1,536 MB overall. The red zone is 100 MB
	/// and the yellow zone 200 MB.
	/// </summary>
	private void initStrategyMem() {
		
		long videoMem=SystemInfo.graphicsMemorySize*1024L*1024L;
		if (videoMem < 500 * 1024 * 1024)
			videoMem = 500 * 1024 * 1024;
		_strategy_max_frustum_mem = videoMem / 2;
		_strategy_min_frustum_mem = 75 * 1024 * 1024;
		_strategy_max_mem = SystemInfo.systemMemorySize/2 * 1024L * 1024L;
		if(_strategy_max_mem>videoMem*3/4)
			_strategy_max_mem=videoMem*3/4;
		if(_strategy_max_mem<videoMem*3/4)
			_strategy_max_mem=videoMem*3/4;
		if (_strategy_max_mem < 1000 * 1024 * 1024) 
			_strategy_max_mem = 1000 * 1024 * 1024;

		_strategy_min_mem = 75 * 1024 * 1024;
		strategy_red_zone_mem = 100 * 1024 * 1024;
		strategy_yellow_zone_mem = 200 * 1024 * 1024; 
	}

	/// <summary>
	/// Pins max_mem to current use so the walk evicts down to green. With an app-memory reading, a
	/// warning is ignored below the configured minimum or below the peak already recorded; without
	/// one only the first warning counts. Unless it returns early, it sets the warning flag, which
	/// pauses loads, and wakes the walk.
	/// </summary>
	public override void strategyOnLowMemoryWarning() {
		strategy.LowMemoryWarning_counter++;
		long appMem= stategyGetMemApp();
		if (appMem!=0) {
			if (startegy_min_app_mem > 0 && strategy.max_app_mem == 0 && appMem < startegy_min_app_mem)
				return;
			if(strategy.max_app_mem > appMem)
				return;
			strategy.max_app_mem = appMem;
			lock (strategy.lock_mem) {
				strategy.max_mem = strategy.cur_mem;
				if (strategy.min_mem > strategy.max_mem)
					strategy.min_mem = strategy.max_mem - 10 * 1024 * 1024;
				strategy.ComputeRedGreenMem();
			}
		} else {
			if(strategy.LowMemoryWarning_counter!=1)
				return;
			lock (strategy.lock_mem) {
				strategy.max_mem = strategy.cur_mem;
				if (strategy.min_mem > strategy.max_mem)
					strategy.min_mem = strategy.max_mem - 10 * 1024 * 1024;
				strategy.ComputeRedGreenMem();
			}
		}
		strategy.LowMemoryWarning_activated = true;
		thread.wakeup();
	}


	/// <summary>
	/// At most every third execWorks after a warning, app-memory growth above the recorded peak is
	/// charged to min_mem, cur_mem and the frustum floor, capped so min_mem stays 10 MB under
	/// max_mem.
	/// </summary>
	private void strategyCheckAppMem() {
		if(strategy.max_app_mem==0)
			return;
		if (workExecCounter - strategy.check_app_update_counter < 3)
			return;
		strategy.check_app_update_counter = workExecCounter;
		long appMem = stategyGetMemApp();
		if(appMem==0)
			return;
		if (appMem > strategy.max_app_mem) {
			long delta_mem = appMem - strategy.max_app_mem;
			lock (strategy.lock_mem) {
				if (strategy.min_mem + delta_mem > strategy.max_mem - 10 * 1024 * 1024)
					delta_mem = strategy.max_mem - (10 * 1024 * 1024) - strategy.min_mem;
				strategy.min_mem += delta_mem;
				strategy.cur_mem += delta_mem;
				strategy.min_frustum_mem += delta_mem;
				strategy.ComputeRedGreenMem();
			}
		}
	}

	/// <summary>
	/// cur_mem starts at min_mem as a baseline for memory not tracked here.
	/// </summary>
	private void srategyInit() {
		initStrategyMem();
		strategy.max_frustum_mem = _strategy_max_frustum_mem;
		strategy.min_frustum_mem = _strategy_min_frustum_mem;
		strategy.max_mem = _strategy_max_mem;
		strategy.min_mem = _strategy_min_mem;
		strategy.cur_mem = strategy.min_mem;
		strategy.ComputeRedGreenMem();
	}

	/// <summary>
	/// Starts a new tick for this walk and folds changes in texture cache and tracked texture usage
	/// into cur_mem and the frustum floor as deltas since the last walk.
	/// </summary>
	private void strategyUpdate() {
		strategy.cur_tick++;
		lock (strategy.lock_mem) {
			long textureCacheMem = TextureCache.GetCacheMemoryUsage();
			long textureCacheDelta = textureCacheMem - strategy.cur_mem_texture_cache;
			strategy.cur_mem_texture_cache = textureCacheMem;
			strategy.cur_mem += textureCacheDelta;
			strategy.min_frustum_mem += textureCacheDelta;
			long textureTrackerMem = TextureHelper.GetTextureMemoryUsage();
			long textureTrackerDelta = textureTrackerMem - strategy.cur_mem_texture_tracker;
			strategy.cur_mem_texture_tracker = textureTrackerMem;
			strategy.cur_mem += textureTrackerDelta;
			strategy.min_frustum_mem += textureTrackerDelta;
		}
		strategyCheckAppMem();
	}


	protected override MemReserve MemReserveRequest(long memSizeBytes, Action<MemReserve> answer) {
		return new MemReserve3(memSizeBytes, answer);
	}

	/// <summary>
	/// Lets other code reserve bytes. The reservation is added to cur_mem and the frustum floor so
	/// the walk evicts to make room; it answers at once below red, otherwise wakes the walk and
	/// polls through the dispatcher until memory is below red or no fragment memory remains. close
	/// takes the bytes back.
	/// </summary>
	public class MemReserve3 : MemReserve {
		private SceneBuilder3 sb;
		private long memSize;

		/// <summary>
		/// Disposed once closed or once its builder is no longer the current one.
		/// </summary>
		public override bool IsDisposed {
			get { return sb == null || sb != SceneBuilder3.Instance; }
		}

		protected override void close() {
			if (!IsDisposed) {
				lock (sb.strategy.lock_mem) {
					sb.strategy.cur_mem_reserve -= memSize;
					sb.strategy.cur_mem -= memSize;
					sb.strategy.min_frustum_mem -= memSize;
					sb = null;
				}
				if (SceneBuilder3.Instance != null) 
					SceneBuilder3.Instance.thread.wakeup();
			}
		}

		protected override void update() {
			if (!IsDisposed) {
				lock (sb.strategy.lock_mem) {
					ready = sb.strategy.cur_mem < sb.strategy.red_mem;
					if (!ready) {
						ready = sb.strategy.cur_mem_fragments==0;
					}
				}
				if (ready) 
					doAnswer();
			}
		}

		public MemReserve3(long memSizeBytes, Action<MemReserve> answer) : base(answer) {
			if (memSizeBytes < 0) 
				memSizeBytes = 0;
			sb = SceneBuilder3.Instance;
			memSize = memSizeBytes;
			lock (sb.strategy.lock_mem) {
				sb.strategy.cur_mem_reserve += memSizeBytes;
				sb.strategy.cur_mem += memSizeBytes;
				sb.strategy.min_frustum_mem += memSizeBytes;
				ready = sb.strategy.cur_mem < sb.strategy.red_mem;
			}
			if (ready)
				doAnswer();
			else {
				SceneBuilder3.Instance.thread.wakeup();
				UnityDispatcher.BeginInvoke(new Action(new Updater(this).update));
			}
		}
	}

	/// <summary>
	/// Shared memory accounting. Below green nothing is evicted; above green the walk runs
	/// threadGC; above red the load thread pauses and the walk loops without waiting.
	/// cur_check_frustum_mem restarts each walk at min_frustum_mem and grows by the bytes the
	/// visible set needs; the walk stops adding items at max_frustum_mem.
	/// </summary>
	private struct Strategy {
		public object lock_mem;
		public long max_mem;
		public long red_mem;
		public long green_mem;
		public long min_mem;
		public long max_frustum_mem;
		public long min_frustum_mem;

		public long cur_mem;
		public long cur_mem_textures;
		public long cur_mem_fragments;
		public int cur_mem_buf;
		public long cur_mem_texture_cache;
		public long cur_mem_texture_tracker;
		public long cur_mem_reserve;
		public long cur_check_frustum_mem;

		public volatile int cur_tick;

		public long max_app_mem;
		public int check_app_update_counter;

		public int LowMemoryWarning_counter;
		public volatile bool LowMemoryWarning_activated;

		public bool SceneStreamingInProgress;

		/// <summary>
		/// red = max − red zone and green = red − yellow zone, each falling back to a midpoint if
		/// it would reach min. Example: max 1,500 MB and min 75 MB give 1,400 and 1,200; max 150 MB
		/// gives red about 112 and green about 93.
		/// </summary>
		public void ComputeRedGreenMem() {
			red_mem = max_mem - SceneBuilder.strategy_red_zone_mem;
			if (red_mem <= min_mem)
				red_mem = (max_mem + min_mem)/2;
			green_mem = red_mem - SceneBuilder.strategy_yellow_zone_mem;
			if (green_mem < min_mem)
				green_mem = (red_mem + min_mem)/2;
		}
	}
	#endregion

	#region FileMapManager
		

	private FileMapManager fileMapManager;
	#endregion

	#region Fragment

	private static bool _intersectHandleInited = false;
	static private IntersectFragmentArgs _intersectArgs;
	private static GCHandle _intersectHandle;

	private static GCHandle intersectHandle
	{ get {
		if (!_intersectHandleInited) {
			_intersectHandle = GCHandleAlloc( _intersectArgs );
			_intersectHandleInited = true;
		}
		return _intersectHandle;
	} }
	#region Fragment.Buf

	private Fragment.Buf fragmentBufFree;
	private object fragmentBufLock;

	/// <summary>
	/// Pooled Buf objects linked through next under fragmentBufLock, shared by the load and main
	/// threads.
	/// </summary>
	private Fragment.Buf fragmentBuf_New() {
		lock (fragmentBufLock) {
			if (fragmentBufFree != null) {
				Fragment.Buf res = fragmentBufFree;
				fragmentBufFree = res.next;
				res.next = null;
				return res;
			}
			return new Fragment.Buf();
		}
	}

	private void fragmentBuf_Free(Fragment.Buf buf) {
		lock (fragmentBufLock) {
			buf.next = fragmentBufFree;
			fragmentBufFree = buf;
		}
	}

	/// <summary>
	/// Unlinks every pooled entry so they can be collected.
	/// </summary>
	private void fragmentBuf_PoolClear() {
		lock (fragmentBufLock) {
			while (fragmentBufFree != null) {
				Fragment.Buf del = fragmentBufFree;
				fragmentBufFree = del.next;
				del.next = null;
			}
		}
	}

	#endregion

	#region FragmentCombine

	private FragmentCombine fragmentCombineFree;
	private object fragmentCombineLock;

	private FragmentCombine fragmentCombine_New() {
		lock (fragmentCombineLock) {
			if (fragmentCombineFree != null) {
				FragmentCombine res = fragmentCombineFree;
				fragmentCombineFree = res.next;
				res.next = null;
				return res;
			}
			return new FragmentCombine();
		}
	}

	/// <summary>
	/// Resets all per-use state so a reused combine starts empty, in None, with no material.
	/// </summary>
	private void fragmentCombine_Free(FragmentCombine fragment) {
		lock (fragmentCombineLock) {
			fragment.next = fragmentCombineFree;
			fragmentCombineFree = fragment;
			fragment.useCounter = 0;
			fragment.memUsage.clear();
			fragment.items.Clear();
			fragment.loadState = Fragment.LoadState.None;
			fragment.strategy_tick = 0;
			fragment.render_tick = 0;
			fragment.materialMem = null;
		}
	}

	private void fragmentCombine_PoolClear() {
		lock (fragmentCombineLock) {
			while (fragmentCombineFree != null) {
				FragmentCombine del = fragmentCombineFree;
				fragmentCombineFree = del.next;
				del.next = null;
			}
		}
	}

	#endregion
	#endregion

	#region Thread

	/// <summary>
	/// Registers the texture in nativeTextures once, using its position as the request id, and asks
	/// the native side to create a texture from its buffer. Called from TextureMem.Load on the load
	/// thread.
	/// </summary>
	private void threadAddForLoadNativeTexture(TextureMem textureMem) {
		CreateTextureArgs createTextureArgs = new CreateTextureArgs();
		createTextureArgs.buf = textureMem.buffer;
		if (textureMem.nativeIndex == -1) {
			nativeTextures.Add(textureMem);
			textureMem.nativeIndex = nativeTextures.Count - 1;
		}
		GCHandle createTextureArgsHandle = GCHandleAlloc(createTextureArgs);
		SceneBuilder_RequestTexture(textureMem.nativeIndex, GCHandleAddr(createTextureArgsHandle));
		createTextureArgsHandle.Free();
	}

	/// <summary>
	/// Drains native answers: EMPTY means none pending, WAIT polls again after 5 ms, OK stores the
	/// handle or marks error for the answered id. Any other code is logged and ends the loop.
	/// </summary>
	private void threadWaitLoadingNativeTextures() {
		int textureIndex = 0;
		IntPtr native = IntPtr.Zero;
		int error = 0;
		AnsferNativeTexture answer;
		for (;;) {
			if (!thread.Run)
				return;
			answer = SceneBuilder_GetAnsferTexture(ref textureIndex, ref native, ref error);
			if (answer == AnsferNativeTexture.EMPTY)
				return;
			if (answer == AnsferNativeTexture.WAIT) {
				Thread.Sleep(5);
				continue;
			}
			if (answer != AnsferNativeTexture.OK)
				break;
			TextureMem textureMem = nativeTextures[textureIndex];
			if (error != 0) {
				textureMem.error = true;
				Log.Write("Can't create DXTtexture, err:{0}", error);
			} else
				textureMem.native = native;
		}
		Log.Write("SceneBuilder_GetAnsferTexture return unsupported code: {0}", (int)answer);
	}

	/// <summary>
	/// After collecting answers, moves fragments from the front of NativeTexturesWorkList to
	/// worksList as LoadingMain, stopping at the first whose textures are still being created, so
	/// the queue keeps its order.
	/// </summary>
	private void threadLoad_WaitLoadingNativeTextures() {
		lock (thread.NativeTexturesWorkList) {
			if (thread.NativeTexturesWorkList.Count == 0)
				return;
			threadWaitLoadingNativeTextures();
			lock (worksList) {
				for (;;) {
					FragmentLoad fragmentLoad = thread.NativeTexturesWorkList.Peek();
					if (fragmentLoad.cadPart == null)
						return;
					if (!fragmentLoad.fragment.ExistTextureNativeCreated(fragmentLoad.cadPart) && fragmentLoad.fragment.ExistTextureNativeCreating(fragmentLoad.cadPart))
						return;
					thread.NativeTexturesWorkList.First();
					fragmentLoad.fragment.loadState = Fragment.LoadState.LoadingMain;
					worksList.AddLast(fragmentLoad);
				}
			}
		}
	}

	/// <summary>
	/// Load thread. Every 100 ms it collects native texture answers. It takes from LoadingList
	/// before LoadList and takes nothing while memory is over red, the ring total is over its limit
	/// or a warning is active. A failed load goes back to the front of LoadList after a 10 ms
	/// pause; fragments with native textures pending go to their own list, the rest to worksList as
	/// LoadingMain.
	/// </summary>
	private void threadLoadLoop() {
		int tickBegin = Environment.TickCount;
		thread.threadLoadingActive = true;
		try {
			while (thread.Run) {
				if (SceneBuilder.DeltaTicks(Environment.TickCount, tickBegin) > 100) {
					tickBegin = Environment.TickCount;
					threadLoad_WaitLoadingNativeTextures();
				}
				FragmentLoad fragmentLoad = new FragmentLoad();
				while (fragmentLoad.cadPart == null) {
					bool memLimit = strategy.cur_mem > strategy.red_mem || strategy.cur_mem_buf > SceneBuilder.strategy_max_mem_buf || strategy.LowMemoryWarning_activated;
					if (!memLimit) {
						lock (thread.LoadingList) {
							fragmentLoad = thread.LoadingList.First();
						}
						if (fragmentLoad.cadPart == null) {
							lock (thread.LoadList) {
								fragmentLoad = thread.LoadList.First();
							}
						}
					}
					if (fragmentLoad.cadPart == null)
						thread.LoadListEvent.WaitOne(100);
					if (!thread.Run)
						return;
				}
				Fragment fragment = fragmentLoad.fragment;
				if (fragment == null)
					continue;
				// Only fragments still in None or LoadingThread are loaded; entries that moved on
				// since they were queued are dropped.
				if (fragment.IsNotLoaded)
					fragment.loadState = Fragment.LoadState.LoadingThread;
				if (!fragment.IsLoadingThread)
					continue;
				if (!fragment.Load(fragmentLoad.cadPart)) {
					if (!thread.Run)
						break;
					lock (thread.LoadList) {
						thread.LoadList.AddFirst(fragmentLoad);
					}
					Thread.Sleep(10);
				} else {
					if (!thread.Run)
						break;
					if (fragment.ExistTextureNativeCreating(fragmentLoad.cadPart)) {
						fragment.loadState = Fragment.LoadState.LoadingTexture;
						lock (thread.NativeTexturesWorkList) {
							thread.NativeTexturesWorkList.AddLast(fragmentLoad);
						}
						continue;
					}
					fragment.loadState = Fragment.LoadState.LoadingMain;
					lock (worksList) {
						worksList.AddLast(fragmentLoad);
					}
				}
			}
		} catch (Exception e) {
			Log.Write(e.ToString());
		} finally {
			thread.threadLoadingActive = false;
		}
	}

	/// <summary>
	/// BVH visit callback for the walk, called front to back. Leaf ids pack subPart in the high 16
	/// bits, so subPart 1 and index 5 give 65,541. Returning false stops the walk: on stop, when
	/// the frustum budget is spent, or after a wakeup once twice the drawn count was walked. Each
	/// object is handled once per tick, and objects that were hidden and stay hidden are skipped.
	/// </summary>
	private bool threadBvhFuncObject(object context, int subPart, int triangleIndex) {
		if (!thread.Run)
			return false;
		if (strategy.cur_check_frustum_mem >= strategy.max_frustum_mem)
			return false;
		InstanceCadPart instanceCadPart = (InstanceCadPart)context;
		int objIndex = (subPart << 16) | triangleIndex;
		if (objIndex < 0 || objIndex >= instanceCadPart.objects.Length)
			return true;
		Object obj = instanceCadPart.objects[objIndex];
		if (obj.strategy_tick == strategy.cur_tick)
			return true;
		obj.strategy_tick = strategy.cur_tick;
		int visible_color = obj.visible_color;
		if (visible_color == obj.thread_visible_color && !VisibleColor.Visible(visible_color))
			return true;
		CadPart cadPart = instanceCadPart.cadPart;
		int fragmentIndex = obj.fragment_index;
		int ofragmentIndex = obj.ofragment_index;
		for (int i = 0; i < obj.fragment_count; i++) {
			if (strategy.cur_check_frustum_mem >= strategy.max_frustum_mem)
				return false;
			Fragment fragment = instanceCadPart.ofragments[ofragmentIndex];
			// A slot visited for the first time takes a use on the shared FragmentMem, which also
			// uses its material.
			if (fragment == null) {
				fragment = cadPart.fragments[fragmentIndex];
				((FragmentMem)fragment).Use(cadPart);
				instanceCadPart.ofragments[ofragmentIndex] = fragment;
			}
			bool countFragment = true;
			FragmentCombine fragmentCombine = fragment as FragmentCombine;
			if (fragmentCombine != null) {
				// A combine counts once per tick; visible_count records how many of its members
				// were reached.
				if (fragmentCombine.strategy_tick == strategy.cur_tick) {
					fragmentCombine.visible_count++;
					countFragment = false;
				} else
					fragmentCombine.visible_count = 1;
			}
			if (countFragment) {
				// WalkFragments counts loaded fragments, plus unloaded ones once the count has
				// reached the draw limit, so the early stop measures how far past the drawn set
				// the walk went.
				if (fragment.IsLoaded || thread.WalkFragments >= update.FragmentsCount)
					thread.WalkFragments++;
				if (thread.threadWakeuped && thread.WalkFragments > update.FragmentsCount * 2)
					return false;
			}
			renderList.ThreadWorkItems.Add(new RenderList.Item() {
				obj = obj,
				fragment_offset = i,
				visible_color = visible_color
			});
			obj.thread_visible_color = visible_color;
			fragment.MemCheckFrustum(cadPart);
			ofragmentIndex++;
			fragmentIndex++;
		}
		return true;
	}

	/// <summary>
	/// Three passes over the walk output. First, combines whose color changed or that no member
	/// reached are broken up: visible members get back their own FragmentMem, hidden ones a null
	/// slot, and an unused combine is queued to unload. Second, in walk order within the frustum
	/// budget, big fragments and existing combines go straight to the render list and small ones
	/// are grouped into new combines by key. Third, preloads are queued and the list is published.
	/// </summary>
	private void threadCombine() {
		int workItemsCount = renderList.ThreadWorkItems.Count;
		for (int i = 0; i < workItemsCount; i++) {
			RenderList.Item item = renderList.ThreadWorkItems[i];
			Object obj = item.obj;
			Fragment fragment = obj.instanceCadPart.ofragments[obj.ofragment_index + item.fragment_offset];
			fragment.ClearStrategyTick(obj.instanceCadPart.cadPart);
			FragmentCombine fragmentCombine = fragment as FragmentCombine;
			if (fragmentCombine == null)
				continue;
			bool notWalked = fragmentCombine.visible_count == 0;
			fragmentCombine.visible_count = 0;
			if (fragmentCombine.visible_color == item.visible_color)
				continue;
			// notWalked: visible_count was reset by this pass earlier for the combine, so zero
			// means the walk reached none of its members.
			if (!VisibleColor.Visible(item.visible_color) || notWalked) {
				foreach (FragmentCombine.Item combineItem in fragmentCombine.items) {
					Object combineObj = combineItem.obj;
					InstanceCadPart combineInstance = combineObj.instanceCadPart;
					int ofragmentIndex = combineObj.ofragment_index + combineItem.fragment_offset;
					// Only slots still pointing at this combine are handed back; a slot already
					// reassigned is left alone.
					if (combineInstance.ofragments[ofragmentIndex] != fragment)
						continue;
					if (VisibleColor.Visible(combineObj.thread_visible_color)) {
						FragmentMem fragmentMem = combineInstance.cadPart.fragments[combineObj.fragment_index + combineItem.fragment_offset];
						fragmentMem.Use(combineInstance.cadPart);
						combineInstance.ofragments[ofragmentIndex] = fragmentMem;
						fragmentMem.ClearStrategyTick(combineInstance.cadPart);
					} else
						combineInstance.ofragments[ofragmentIndex] = null;
					fragmentCombine.UnUse(combineInstance.cadPart);
				}
				if (fragmentCombine.IsUnloading) {
					FragmentCombine.Item firstItem = fragmentCombine.items[0];
					lock (worksList) {
						worksList.AddFirst(new FragmentLoad() {
							cadPart = firstItem.obj.instanceCadPart.cadPart,
							fragment = fragment
						});
					}
				}
			} else
				fragmentCombine.visible_color = item.visible_color;
		}

		// The budget restarts at the floor because the grouping pass recounts what the kept items
		// need.
		strategy.cur_check_frustum_mem = strategy.min_frustum_mem;
		for (int i = 0; i < workItemsCount; i++) {
			if (strategy.cur_check_frustum_mem > strategy.max_frustum_mem)
				break;
			RenderList.Item item = renderList.ThreadWorkItems[i];
			if (!VisibleColor.Visible(item.visible_color))
				continue;
			Object obj = item.obj;
			CadPart cadPart = obj.instanceCadPart.cadPart;
			Fragment fragment = obj.instanceCadPart.ofragments[obj.ofragment_index + item.fragment_offset];
			if (fragment is FragmentCombine) {
				if (fragment.IsNotLoaded && fragment.strategy_tick != strategy.cur_tick)
					thread.PreLoadingList.AddLast(new FragmentLoad() { cadPart = cadPart, fragment = fragment });
				fragment.MemCheckFrustum(cadPart);
				FragmentCombine fragmentCombine = (FragmentCombine)fragment;
				if (fragmentCombine.render_tick != strategy.cur_tick) {
					fragmentCombine.render_tick = strategy.cur_tick;
					renderList.ThreadItems.Add(item);
				}
			} else {
				FragmentMem fragmentMem = (FragmentMem)fragment;
				// Fragments over 10,000 vertices or 30,000 indices are drawn on their own.
				if (fragmentMem.def.verticesCount > 10000 || fragmentMem.def.indicesCount > 30000) {
					if (fragment.IsNotLoaded)
						thread.PreLoadingList.AddLast(new FragmentLoad() { cadPart = cadPart, fragment = fragment });
					fragment.MemCheckFrustum(cadPart);
					renderList.ThreadItems.Add(item);
				} else {
					// Key: low 16 bits of visible_color, material index from bit 32, exist flags
					// from bit 57, so only fragments with equal values of all three are merged.
					long key = (item.visible_color & 0xFFFFL) | ((long)fragmentMem.MaterialIndex << 32) | ((long)fragmentMem.def.exist << 57);
					ThreadCombineSlot slot;
					if (!thread.combineMap.TryGetValue(key, out slot)) {
						slot = new ThreadCombineSlot() {
							fragmentCombine = fragmentCombine_New()
						};
						slot.fragmentCombine.visible_color = item.visible_color;
						slot.fragmentCombine.materialMem = cadPart.materials[fragmentMem.MaterialIndex];
						thread.combineMap.Add(key, slot);
					}
					if (slot.verticesCount + fragmentMem.def.verticesCount > MaxCombineVertixesCount || slot.indicesCount + fragmentMem.def.indicesCount > MaxCombineIndexesCount) {
						slot.fragmentCombine = fragmentCombine_New();
						slot.fragmentCombine.visible_color = item.visible_color;
						slot.fragmentCombine.materialMem = cadPart.materials[fragmentMem.MaterialIndex];
						slot.verticesCount = 0;
						slot.indicesCount = 0;
					}
					slot.verticesCount += fragmentMem.def.verticesCount;
					slot.indicesCount += fragmentMem.def.indicesCount;
					slot.fragmentCombine.items.Add(new FragmentCombine.Item() {
						obj = obj,
						fragment_offset = item.fragment_offset
					});
					slot.fragmentCombine.memUsage.Inc(fragmentMem.memUsage);
					// The member's tick is zeroed and restored around MemCheckFrustum, forcing its
					// bytes and textures into this pass's budget without changing its recorded
					// tick.
					int strategyTick = fragmentMem.strategy_tick;
					fragmentMem.strategy_tick = 0;
					fragmentMem.MemCheckFrustum(cadPart);
					fragmentMem.strategy_tick = strategyTick;
					// Each combine enters the render list once per tick, through the first member
					// added.
					if (slot.fragmentCombine.render_tick != strategy.cur_tick) {
						thread.PreLoadingList.AddLast(new FragmentLoad() { cadPart = cadPart, fragment = slot.fragmentCombine });
						slot.fragmentCombine.render_tick = strategy.cur_tick;
						renderList.ThreadItems.Add(item);
					}
				}
			}
		}
		renderList.ThreadWorkItems.Clear();

		for (;;) {
			FragmentLoad fragmentLoad = thread.PreLoadingList.First();
			if (fragmentLoad.cadPart == null)
				break;
			Fragment fragment = fragmentLoad.fragment;
			if (!fragment.IsNotLoaded)
				continue;
			if (fragment is FragmentMem) {
				thread.loadLoopAdd(fragmentLoad);
				continue;
			}
			FragmentCombine fragmentCombine = (FragmentCombine)fragment;
			// A combine that is already in use only needs its load queued.
			if (fragmentCombine.useCounter != 0)
				thread.loadLoopAdd(fragmentLoad);
			else if (fragmentCombine.items.Count > 1) {
				// useCounter becomes the member count because every member slot now points at the
				// combine; each replaced fragment loses one use.
				fragmentCombine.useCounter = fragmentCombine.items.Count;
				fragmentCombine.materialMem.Use(fragmentCombine.items[0].obj.instanceCadPart.cadPart);
				FragmentCombine.Item lastItem = new FragmentCombine.Item();
				foreach (FragmentCombine.Item combineItem in fragmentCombine.items) {
					Object obj = combineItem.obj;
					int ofragmentIndex = obj.ofragment_index + combineItem.fragment_offset;
					Fragment oldFragment = obj.instanceCadPart.ofragments[ofragmentIndex];
					obj.instanceCadPart.ofragments[ofragmentIndex] = fragmentCombine;
					oldFragment.UnUse(obj.instanceCadPart.cadPart);
					lastItem = combineItem;
				}
				thread.loadLoopAdd(lastItem.obj.instanceCadPart.cadPart, fragmentCombine);
			} else {
				// A single-member group is not adopted; the member's own fragment is loaded
				// instead.
				FragmentCombine.Item singleItem = fragmentCombine.items[0];
				Object obj = singleItem.obj;
				fragment = obj.instanceCadPart.ofragments[obj.ofragment_index + singleItem.fragment_offset];
				if (fragment.IsNotLoaded)
					thread.loadLoopAdd(obj.instanceCadPart.cadPart, fragment);
			}
		}
		thread.PreLoadingList.Clear();
		renderList.ThreadToBuf();

		// Combines never adopted (one member or unused) are emptied for reuse; adopted ones stay
		// with their members and the slot gets a fresh combine.
		foreach (KeyValuePair<long, ThreadCombineSlot> pair in thread.combineMap) {
			ThreadCombineSlot slot = pair.Value;
			int itemsCount = slot.fragmentCombine.items.Count;
			if (itemsCount > 0) {
				if (itemsCount == 1 || slot.fragmentCombine.useCounter == 0) {
					slot.fragmentCombine.items.Clear();
					slot.fragmentCombine.memUsage.clear();
				} else {
					FragmentCombine usedCombine = slot.fragmentCombine;
					slot.fragmentCombine = fragmentCombine_New();
					slot.fragmentCombine.visible_color = usedCombine.visible_color;
					slot.fragmentCombine.materialMem = usedCombine.materialMem;
				}
			}
			slot.verticesCount = 0;
			slot.indicesCount = 0;
		}
	}

	/// <summary>
	/// Inverse square of the angle (or ortho world size) covered by 2 pixels, passed to the walkers
	/// as their priority limit. Example: a 60° field of view at 1,080 pixels gives 120 / 194,400 ≈
	/// 0.000617 and a limit of about 2.6 million.
	/// </summary>
	private float computeLimitPriority(Camera cam) {
		float pixels = 2.0f;
		if (cam.orthographic) {
			float size = 2.0f * cam.orthographicSize * pixels / cam.pixelHeight;
			return 1.0f / (size * size);
		}
		float angle = cam.fieldOfView * pixels / (180.0f * cam.pixelHeight);
		return 1.0f / (angle * angle);
	}

	/// <summary>
	/// One walk. Waits for a wakeup unless memory is over red. Copies the env snapshot, builds
	/// shadow planes when shadows reach past the near plane, pushes a part-space walker per
	/// instance (plus a shadow walker) into the root and processes it, combines the result, and
	/// evicts toward green with threadGC at most once per main-thread drain, waking itself to
	/// continue. The warning flag is cleared at the end.
	/// </summary>
	private void threadStepN() {
		try {
			if (strategy.cur_mem < strategy.red_mem)
				thread.threadEvent.WaitOne();
			thread.threadWakeuped = false;
			if (!thread.Run)
				return;
			strategyUpdate();
			float nearClipPlane, farClipPlane, shadowClipPlane;
			Plane[] frustumPlanes;
			Plane[] shadowPlanes = null;
			Plane[] boxPlanes = null;
			bool renderAll;
			Vector3 fromSun;
			lock (env.Lock) {
				renderList.ThreadCameraPosition = env.CameraLastPosition;
				renderList.ThreadCameraRotation = env.CameraLastRotation;
				thread.CameraOrtho = env.CameraOrtho;
				thread.CameraPos = env.CameraPos;
				thread.LimitPriority = env.LimitPriority;
				thread.NearClipPlane = env.NearClipPlane;
				frustumPlanes = env.FrustumPlanes;
				nearClipPlane = env.NearClipPlane;
				farClipPlane = env.FarClipPlane;
				shadowClipPlane = env.ShadowClipPlane;
				boxPlanes = env.BoxPlanes;
				if (env.FrustumPlanesClip != null) {
					if (env.FrustumPlanesClip.Length == 6) {
						thread.FrustumPlanesClip = thread.FrustumPlanesClip6;
						for (int i = 0; i < 6; i++)
							thread.FrustumPlanesClip6[6 + i] = env.FrustumPlanesClip[i];
					} else {
						thread.FrustumPlanesClip = thread.FrustumPlanesClip1;
						thread.FrustumPlanesClip1[6] = env.FrustumPlanesClip[0];
					}
				} else
					thread.FrustumPlanesClip = null;
				fromSun = env.FromSun;
				renderAll = env.RenderAll;
			}
			if (frustumPlanes == null)
				return;
			if (shadowClipPlane > nearClipPlane)
				shadowPlanes = makePlanesForShadows(frustumPlanes, nearClipPlane, shadowClipPlane, thread.CameraPos, fromSun);
			if (thread.FrustumPlanesClip != null) {
				// Frustum planes fill the first six slots and the clip planes were copied after
				// them, so one array carries both to the walkers.
				for (int i = 0; i < 6; i++)
					thread.FrustumPlanesClip[i] = frustumPlanes[i];
				frustumPlanes = thread.FrustumPlanesClip;
			}
			thread.MaxDistance = farClipPlane;
			renderList.ThreadItems.Clear();
			renderList.ThreadWorkItems.Clear();
			// The first add after this walk clears leftover load requests.
			thread.LoadListReset = true;
			strategy.cur_check_frustum_mem = strategy.min_frustum_mem;
			thread.WalkFragments = 0;
			thread.walkerRoot.Set(thread.priorityStackFB);
			thread.walkerRoot.Reset();
			if (renderAll) {
				if (boxPlanes != null && boxPlanes.Length == 6) {
					foreach (Cad cad in cads) {
						foreach (InstanceCadPart instanceCadPart in cad.instanceCadParts) {
							Matrix4x4 world_matrix = cad.matrix * instanceCadPart.matrix;
							Matrix4x4 matrix_inverse = world_matrix.inverse;
							Vector3 cameraPos = matrix_inverse.MultiplyPoint3x4(thread.CameraPos);
							Plane[] planes = instanceCadPart.plane6;
							for (int i = 0; i < 6; i++)
								planes[i] = matrix_inverse.TransformPlane(boxPlanes[i]);
							instanceCadPart.walkerFrontToBackPlanes.Set(instanceCadPart.cadPart.tree, instanceCadPart, thread.BvhFProcessObject, cameraPos, planes, !thread.CameraOrtho, thread.LimitPriority);
							thread.walkerRoot.PushRoot(instanceCadPart.walkerFrontToBackPlanes);
						}
					}
				}
			} else {
				foreach (Cad cad in cads) {
					foreach (InstanceCadPart instanceCadPart in cad.instanceCadParts) {
						Matrix4x4 matrix_inverse = instanceCadPart.world_matrix_inverse;
						Vector3 cameraPos = matrix_inverse.MultiplyPoint3x4(thread.CameraPos);
						int planesCount = frustumPlanes.Length;
						Plane[] planes = instanceCadPart.plane12;
						switch (planesCount) {
							case 6:
								planes = instanceCadPart.plane6;
								break;
							case 7:
								planes = instanceCadPart.plane7;
								break;
						}
						for (int i = 0; i < planesCount; i++)
							planes[i] = matrix_inverse.TransformPlane(frustumPlanes[i]);
						instanceCadPart.walkerFrontToBackPlanes.Set(instanceCadPart.cadPart.tree, instanceCadPart, thread.BvhFProcessObject, cameraPos, planes, !thread.CameraOrtho, thread.LimitPriority);
						thread.walkerRoot.PushRoot(instanceCadPart.walkerFrontToBackPlanes);
						if (shadowPlanes != null) {
							if (shadowPlanes.Length == 6)
								planes = instanceCadPart.shadow;
							else
								planes = new Plane[shadowPlanes.Length];
							for (int i = 0; i < shadowPlanes.Length; i++)
								planes[i] = matrix_inverse.TransformPlane(shadowPlanes[i]);
							instanceCadPart.walkerFrontToBackPlanesShadow.Set(instanceCadPart.cadPart.tree, instanceCadPart, thread.BvhFProcessObject, cameraPos, planes, !thread.CameraOrtho, thread.LimitPriority);
							thread.walkerRoot.PushRoot(instanceCadPart.walkerFrontToBackPlanesShadow);
						}
					}
				}
			}
			thread.walkerRoot.Process();
			if (!thread.Run)
				return;
			threadCombine();
			if (!thread.Run)
				return;
			// Bytes over the green mark; while positive the walk wakes itself again after
			// evicting.
			long remove_mem = strategy.cur_mem - strategy.green_mem;
			if (remove_mem > 0) {
				if (thread.GCworkExecCounter != workExecCounter) {
					threadGC(remove_mem);
					thread.GCworkExecCounter = workExecCounter;
				}
				thread.wakeup();
			}
			if (!thread.Run)
				return;
			strategy.LowMemoryWarning_activated = false;
		} catch (Exception e) {
			Log.Write("SceneBuilder3 thread: {0}", e.ToString());
		}
	}

	/// <summary>
	/// Ranks loaded objects not seen visible this walk by squared box diagonal over squared
	/// distance from the camera and unloads the lowest first until remove_mem bytes are freed.
	/// Example: diagonal² 4 at distance² 400 gives 0.01 and is evicted before 4 / 16 = 0.25.
	/// Unloads go to the front of worksList so they run before pending loads.
	/// </summary>
	private void threadGC(long remove_mem) {
		foreach (Cad cad in cads) {
			foreach (InstanceCadPart instanceCadPart in cad.instanceCadParts) {
				CadPart cadPart = instanceCadPart.cadPart;
				Matrix4x4 matrix_inverse = instanceCadPart.world_matrix_inverse;
				Vector3 cameraPos = matrix_inverse.MultiplyPoint3x4(thread.CameraPos);
				foreach (Object obj in instanceCadPart.objects) {
					if (obj.strategy_tick == strategy.cur_tick && VisibleColor.Visible(obj.thread_visible_color))
						continue;
					bool loaded = false;
					int ofragmentIndex = obj.ofragment_index;
					for (int i = 0; i < obj.fragment_count; i++) {
						Fragment fragment = instanceCadPart.ofragments[ofragmentIndex];
						if (fragment != null && fragment.IsLoaded) {
							loaded = true;
							break;
						}
						ofragmentIndex++;
					}
					if (!loaded)
						continue;
					ObjectMem objectMem = cadPart.getObject(obj.index);
					QuantizedBvh tree = cadPart.tree;
					QuantizedBvh.Node node = tree.m_quantizedContiguousNodes[objectMem.tree_index];
					Vector3 aabbMin = tree.unQuantize(ref node.aabbMin);
					Vector3 aabbMax = tree.unQuantize(ref node.aabbMax);
					float size = (aabbMax - aabbMin).sqrMagnitude;
					float distance = ((aabbMax + aabbMin) * 0.5f - cameraPos).sqrMagnitude;
					if (distance == 0)
						distance = 1;
					thread.priorityStackGC.Enqueue(new PriorityQueueGC.Item() {
						obj = obj,
						priority = size / distance
					});
				}
			}
		}
		strategy.cur_check_frustum_mem = 0;
		while (thread.priorityStackGC.Count > 0 && strategy.cur_check_frustum_mem < remove_mem) {
			Object obj = thread.priorityStackGC.Dequeue().obj;
			InstanceCadPart instanceCadPart = obj.instanceCadPart;
			CadPart cadPart = instanceCadPart.cadPart;
			int ofragmentIndex = obj.ofragment_index;
			for (int i = 0; i < obj.fragment_count; i++) {
				Fragment fragment = instanceCadPart.ofragments[ofragmentIndex];
				if (fragment != null && fragment.IsLoaded) {
					instanceCadPart.ofragments[ofragmentIndex] = null;
					fragment.UnUse(instanceCadPart.cadPart);
					if (fragment.IsUnloading) {
						lock (worksList) {
							worksList.AddFirst(new FragmentLoad() {
								cadPart = cadPart,
								fragment = fragment
							});
						}
						fragment.MemCheckFrustum(cadPart);
						if (strategy.cur_check_frustum_mem > remove_mem)
							break;
					}
				}
				ofragmentIndex++;
			}
		}
		thread.priorityStackGC.Clear();
	}

	/// <summary>
	/// Waits while an older builder's walk thread is alive (Guard above 1 means another besides
	/// this one), walks until stopped, then closes the storages and decrements Guard. Clearing
	/// thread.thread tells threadStop this thread has exited.
	/// </summary>
	private void threadLoop() {
		while (thread.Run) {
			bool busy;
			lock (ThreadData.GuardLock) {
				busy = ThreadData.Guard > 1;
			}
			if (!busy)
				break;
			Thread.Sleep(30);
		}
		while (thread.Run)
			threadStepN();
		try {
			foreach (Cad cad in cads) {
				foreach (CadPart cadPart in cad.cadParts) {
					if (cadPart.storage != null) {
						cadPart.storage.Close();
						cadPart.storage = null;
					}
				}
			}
		} catch {
		}
		lock (ThreadData.GuardLock) {
			ThreadData.Guard--;
		}
		thread.thread = null;
	}

	/// <summary>
	/// Guard is raised before Run is set so threadLoop counts itself; the load thread starts next
	/// and an initial wakeup triggers the first walk.
	/// </summary>
	private void threadStart() {
		thread.thread = new Thread(threadLoop);
		lock (ThreadData.GuardLock) {
			ThreadData.Guard++;
		}
		thread.Run = true;
		thread.thread.IsBackground = true;
		thread.thread.Start();
		new Thread(threadLoadLoop) {
			IsBackground = true
		}.Start();
		thread.wakeup();
	}

	/// <summary>
	/// Clears Run, signals both threads and spins until both exit, then deletes combines, fragments
	/// and materials and empties the pools. Close runs it before dropping file maps because the
	/// threads read through them.
	/// </summary>
	private void threadStop() {
		if (thread.Run) {
			thread.Run = false;
			thread.wakeup();
			thread.LoadListEvent.Set();
			while (thread.thread != null || thread.threadLoadingActive)
				Thread.Sleep(10);
		}
		if (cads != null) {
			foreach (Cad cad in cads) {
				foreach (InstanceCadPart instanceCadPart in cad.instanceCadParts) {
					foreach (Fragment fragment in instanceCadPart.ofragments) {
						if (fragment is FragmentCombine)
							fragment.delete(instanceCadPart.cadPart);
					}
				}
				foreach (CadPart cadPart in cad.cadParts) {
					foreach (FragmentMem fragmentMem in cadPart.fragments)
						fragmentMem.delete(cadPart);
					foreach (MaterialMem materialMem in cadPart.materials)
						materialMem.delete();
				}
			}
			cads = null;
		}
		fragmentBuf_PoolClear();
		fragmentCombine_PoolClear();
		thread.clear();
	}

	#endregion

	#region RayCast

	/// <summary>
	/// BVH ray query state reused across calls. nearest is a fraction of the current instance's
	/// segment, shrunk after each hit.
	/// </summary>
	private class RayCast {
		private int _layerMask;
		private bool check4solid;
		/// <summary>
		/// When the 256 bit is clear only Solid objects can be hit.
		/// </summary>
		public int layerMask {
			get { return _layerMask; }
			set {
				_layerMask = value;
				check4solid=(_layerMask&256) == 0;
			}
		}

		public bool check4transparency = true;
		public InstanceCadPart instanceCadPart;
		public float nearest;
		public Object nearestObj;
		public IntersectData data;

		public QuantizedBvh.NodeOverlapCallback bvhCallback;

		public RayCast() {
			bvhCallback = bvhCallBackEvent;
		}

		/// <summary>
		/// Skips hidden objects, transparent ones unless the check is off, and non-solid ones when
		/// required. Each hit pulls rayTarget to the hit, and nearest multiplies fractions so it
		/// stays relative to the original segment: hits at 0.5 then 0.4 give 0.2.
		/// </summary>
		private void bvhCallBackEvent(int subPart, int triangleIndex) {
			int objIndex = (subPart << 16) | triangleIndex;
			if (objIndex < 0 || objIndex >= instanceCadPart.objects.Length)
				return;
			Object obj = instanceCadPart.objects[objIndex];
			{
				int visible_color = obj.visible_color;
				if (!VisibleColor.Visible(visible_color))
					return;
				if (check4transparency && VisibleColor.Transparent(visible_color))
					return;
				if (check4solid && !VisibleColor.Solid(visible_color))
					return;
			}
			float res = intersect(obj);
			if (res >= 0 && res <= 1) {
				if (nearest < 0)
					nearest = res;
				else
					nearest *= res;
				nearestObj = obj;
				data.rayTarget = Vector3.Lerp(data.raySource, data.rayTarget, res);
			}
		}

		/// <summary>
		/// Moves the ray into object space and tests each fragment, shortening after each hit, then
		/// returns normal, backface flag and triangle vertices through the object matrix. The
		/// result is a fraction of the incoming segment or negative.
		/// </summary>
		public float intersect(Object obj) {
			CadPart cadPart = obj.instanceCadPart.cadPart;
			ObjectMem objectMem = cadPart.getObject(obj.index);
			Matrix4x4 matrix_inverse = objectMem.matrix.inverse;
			IntersectData data = new IntersectData() {
				raySource = matrix_inverse.MultiplyPoint3x4(this.data.raySource),
				rayTarget = matrix_inverse.MultiplyPoint3x4(this.data.rayTarget)
			};
			float res = -1;
			for (var fragment_index = 0; fragment_index < obj.fragment_count; fragment_index++) {
				float fragmentRes = cadPart.fragments[obj.fragment_index + fragment_index].Intersect(cadPart, ref data);
				if (fragmentRes >= 0 && fragmentRes <= 1) {
					if (res < 0)
						res = fragmentRes;
					else
						res *= fragmentRes;
					data.rayTarget = Vector3.Lerp(data.raySource, data.rayTarget, fragmentRes);
				}
			}
			if (res >= 0) {
				Matrix4x4 matrix = objectMem.matrix;
				this.data.normal = matrix.MultiplyVector( data.normal );
				this.data.backface = data.backface;
				this.data.vert0 = matrix.MultiplyPoint3x4( data.vert0 );
				this.data.vert1 = matrix.MultiplyPoint3x4( data.vert1 );
				this.data.vert2 = matrix.MultiplyPoint3x4( data.vert2 );
			}
			return res;
		}
	}

	#endregion

	#region Scene

	#region Renderer

	/// <summary>
	/// Builds a box around the segment pUp–pDown swept by motion and grown by radius, moves it into
	/// each instance's space and collects visible solid objects whose BVH nodes overlap. Example:
	/// pDown (0,0,0), pUp (0,2,0), motion (1,0,0), radius 0.5 give (−0.5,−0.5,−0.5)–(1.5,2.5,0.5).
	/// </summary>
	public override bool beginCollectTriangles(Vector3 pUp, Vector3 pDown, float radius, Vector3 motion, int layerMask) {
		collect.ItemsCount = 0;
		Vector3 a = pDown;
		Vector3 b = pUp;

		if (motion.x > 0)
			b.x += motion.x;
		else
			a.x += motion.x;
		if (motion.y > 0)
			b.y += motion.y;
		else
			a.y += motion.y;
		if (motion.z > 0)
			b.z += motion.z;
		else
			a.z += motion.z;

		Vector3 radiusVec=new Vector3(radius, radius, radius);

		a -= radiusVec;
		b += radiusVec;

		foreach (Cad cad in cads) {
			foreach (InstanceCadPart instanceCadPart in cad.instanceCadParts) {
				Matrix4x4 matrix_inverse =  instanceCadPart.world_matrix_inverse;
				Vector4 querySource4=matrix_inverse*(Vector4)a;
				Vector4 queryTarget4=matrix_inverse*(Vector4)b;
				// The corners are re-sorted with Min and Max after the transform so the query box
				// stays ordered.
				Vector3 querySource=Vector3.Min(querySource4, queryTarget4);
				Vector3 queryTarget=Vector3.Max(querySource4, queryTarget4);
				collect.instanceCadPart = instanceCadPart;
				instanceCadPart.cadPart.tree.reportAabbOverlappingNodex(collect.BvhProcess, querySource,queryTarget);
			}
		}
		return true;
	}

	/// <summary>
	/// Keeps visible solid objects, overwriting stale entries before growing the list.
	/// </summary>
	private void collectBvhItem(int subPart, int triangleIndex) {
		int objIndex = (subPart << 16) | triangleIndex;
		if (objIndex < 0 || objIndex >= collect.instanceCadPart.objects.Length)
			return;
		Object o = collect.instanceCadPart.objects[objIndex];
		int visible_color = o.visible_color;
		if (!VisibleColor.Visible(visible_color))
			return;
		if (!VisibleColor.Solid(visible_color))
			return;
		if (collect.ItemsCount < collect.Items.Count)
			collect.Items[collect.ItemsCount] = o;
		else 
			collect.Items.Add(o);
		collect.ItemsCount++;
	}

	/// <summary>
	/// Resets the count only; the list keeps its capacity for the next query.
	/// </summary>
	public override void endCollectTriangles() {
		collect.ItemsCount = 0;
	}

	/// <summary>
	/// For each collected object the query segment is moved into object space, each fragment is
	/// asked for its nearest pair, and the pair with the smallest separation after mapping back
	/// wins. Example with a uniform scale of 2: the inverse halves the X axis, so radius 1 becomes
	/// 0.5.
	/// </summary>
	protected override bool nearestPointInTrianglesCollected(Vector3 cUp, Vector3 cDown, float r, out Vector3 nearest, out Obj nearestObject) {
		bool res = false;
		nearest = new Vector3();
		nearestObject = null;
		Vector3 pnt0 = new Vector3();
		Vector3 pnt1 = new Vector3();
		float minSqrMagnitude = 1e+18f;
		int obCount = collect.ItemsCount;
		for (int i = 0; i < obCount; i++) {
			Object obj = collect.Items[i];
			CadPart cadPart = obj.instanceCadPart.cadPart;
			ObjectMem objectMem=cadPart.getObject(obj.index);

			Matrix4x4 matrix_inverse = obj.instanceCadPart.world_matrix_inverse * objectMem.matrix.inverse;
			Vector3 _cUp = matrix_inverse.MultiplyPoint3x4(cUp);
			Vector3 _cDown = matrix_inverse.MultiplyPoint3x4(cDown);

			Vector3 testR = matrix_inverse.MultiplyVector(new Vector3(1.0f, 0.0f, 0.0f));

			// The radius is scaled by the length the inverse matrix gives a unit vector.
			float _r = r * testR.magnitude;

			for (int j = 0; j < obj.fragment_count; j++) {
				if (cadPart.fragments[obj.fragment_index + j].Nearest(cadPart, _cUp, _cDown, _r, ref pnt0, ref pnt1)) {
					Matrix4x4 matrix = obj.instanceCadPart.world_matrix * objectMem.matrix;
					pnt0 = matrix.MultiplyPoint3x4(pnt0);
					pnt1 = matrix.MultiplyPoint3x4(pnt1);
					float sqrMagnitude = (pnt0 - pnt1).sqrMagnitude;
					if (minSqrMagnitude > sqrMagnitude) {
						minSqrMagnitude = sqrMagnitude;
						res = true;
						nearest = pnt0;
						nearestObject = obj;
					}
				}
			}
		}

		return res;
	}

	/// <summary>
	/// Tests collected objects in list order, shortening the world segment after each hit; the last
	/// object hit is reported with the shortened end as the hit point.
	/// </summary>
	protected override bool raycastCollected(Ray ray, out RaycastHitObj hit, float distance) {
		Vector3 rayBegin = ray.origin;
		Vector3 rayEnd = ray.GetPoint(distance);
		hit = new RaycastHitObj();
		int obCount = collect.ItemsCount;
		float minDist=-1;
		for (int i = 0; i < obCount; i++) {
			Object obj = collect.Items[i];
			CadPart cadPart = obj.instanceCadPart.cadPart;
			ObjectMem objectMem=cadPart.getObject(obj.index);
			Matrix4x4 matrix_inverse = obj.instanceCadPart.world_matrix_inverse * objectMem.matrix.inverse;
			IntersectData data = new IntersectData() {
				raySource = matrix_inverse.MultiplyPoint3x4( rayBegin ),
				rayTarget = matrix_inverse.MultiplyPoint3x4( rayEnd ),
			};
			for (var fragment_index = 0; fragment_index < obj.fragment_count; fragment_index++) {
				float distRes = cadPart.fragments[obj.fragment_index + fragment_index].Intersect(cadPart, ref data);
				if (distRes >= 0 && distRes <= 1) {
					if (minDist < 0)
						minDist = distRes;
					else
						minDist *= distRes;
					data.rayTarget = Vector3.Lerp(data.raySource, data.rayTarget, distRes);
					rayEnd = Vector3.Lerp(rayBegin, rayEnd, distRes);
					hit.obj = obj;
				}
			}
		}
		if (hit.obj != null) {
			hit.point = rayEnd;
			return true;
		}
		return false;
	}

	public override bool IsExistCollisions {
		get { return true; }
	}

	#endregion

	#region Obj

	/// <summary>
	/// Union of each instance's BVH bounds moved by its world matrix; with no instances the zero
	/// box is returned.
	/// </summary>
	public override bool GetAaBbObjects(out Vector3 aabbMin, out Vector3 aabbMax) {
		aabbMin = new Vector3();
		aabbMax = new Vector3();
		bool first = true;
		foreach (Cad cad in cads) {
			foreach (InstanceCadPart instanceCadPart in cad.instanceCadParts) {
				Vector3 p0 = instanceCadPart.world_matrix.MultiplyPoint3x4(instanceCadPart.cadPart.tree.m_bvhAabbMin);
				Vector3 p1 = instanceCadPart.world_matrix.MultiplyPoint3x4(instanceCadPart.cadPart.tree.m_bvhAabbMax);
				Vector3 partMin = Vector3.Min(p0, p1);
				Vector3 partMax = Vector3.Max(p0, p1);
				if (first) {
					aabbMin = partMin;
					aabbMax = partMax;
				} else {
					aabbMin = Vector3.Min(aabbMin, partMin);
					aabbMax = Vector3.Max(aabbMax, partMax);
				}
			}
		}
		return true;
	}

	/// <summary>
	/// Reads the object's BVH node and dequantizes its corners; objects that are not this
	/// builder's, or have no node, fall back to the base.
	/// </summary>
	public override bool Obj_GetAABB(Obj obj, out Vector3 aabbMin, out Vector3 aabbMax) {
		Object o = obj as Object;
		if (o == null)
			return base.Obj_GetAABB(obj, out aabbMin, out aabbMax);
		InstanceCadPart instanceCadPart = o.instanceCadPart;
		ObjectMem objectMem = instanceCadPart.cadPart.getObject(o.index);
		if (objectMem.tree_index < 0)
			return base.Obj_GetAABB(obj, out aabbMin, out aabbMax);
		QuantizedBvh tree = instanceCadPart.cadPart.tree;
		QuantizedBvh.Node node = tree.m_quantizedContiguousNodes[objectMem.tree_index];
		Vector3 p0 = tree.unQuantize(ref node.aabbMin);
		Vector3 p1 = tree.unQuantize(ref node.aabbMax);
		aabbMin = Vector3.Min(p0, p1);
		aabbMax = Vector3.Max(p0, p1);
		return true;
	}

	/// <summary>
	/// Center of the object's box.
	/// </summary>
	public override bool Obj_ComputePos(Obj obj, out Vector3 pos) {
		if (!(obj is Object))
			return base.Obj_ComputePos(obj, out pos);
		Vector3 aabbMin, aabbMax;
		if (!Obj_GetAABB(obj, out aabbMin, out aabbMax)) {
			pos = new Vector3();
			return false;
		}
		pos = (aabbMin + aabbMax) * 0.5f;
		return true;
	}

	/// <summary>
	/// Half the box diagonal.
	/// </summary>
	public override bool Obj_ComputeRadius(Obj obj, out float r) {
		if (!(obj is Object))
			return base.Obj_ComputeRadius(obj, out r);
		Vector3 aabbMin, aabbMax;
		if (!Obj_GetAABB(obj, out aabbMin, out aabbMax)) {
			r = 0;
			return false;
		}
		r = (aabbMax - aabbMin).magnitude * 0.5f;
		return true;
	}

	public override bool Obj_ComputePosAndRadius(Obj obj, out Vector3 pos, out float r) {
		if (!(obj is Object))
			return base.Obj_ComputePosAndRadius(obj, out pos, out r);
		Vector3 aabbMin, aabbMax;
		if (!Obj_GetAABB(obj, out aabbMin, out aabbMax)) {
			pos = new Vector3();
			r = 0;
			return false;
		}
		pos = (aabbMin + aabbMax) * 0.5f;
		r = (aabbMax - aabbMin).magnitude * 0.5f;
		return true;
	}

	/// <summary>
	/// Instance world matrix × object matrix, the transform the object's fragments are drawn with.
	/// </summary>
	public override Matrix4x4 Obj_GetInstanceMatrix(Obj obj) {
		Object o = obj as Object;
		if (o == null)
			return base.Obj_GetInstanceMatrix(obj);
		ObjectMem objectMem = o.instanceCadPart.cadPart.getObject(o.index);
		return o.instanceCadPart.world_matrix * objectMem.matrix;
	}

	/// <summary>
	/// Joins every triangle fragment (topology 0) of the object into new arrays, loading each
	/// through a temporary Buf and shifting indices by the running vertex base. exist is cleared on
	/// a local copy, leaving the stored definition unchanged. Any failure returns false with null
	/// arrays; vertices are in object space.
	/// </summary>
	public override bool Obj_GetMeshTriangles(Obj obj, out Vector3[] vertices, out int[] indexes) {
		Object o = obj as Object;
		if (o == null)
			return base.Obj_GetMeshTriangles(obj, out vertices, out indexes);
		vertices = null;
		indexes = null;
		int verticesCount = 0;
		int indexesCount = 0;
		CadPart cadPart = o.instanceCadPart.cadPart;
		for (int i = 0; i < o.fragment_count; i++) {
			FragmentMem fragmentMem = cadPart.fragments[o.fragment_index + i];
			if (fragmentMem.def.topology == 0) {
				verticesCount += fragmentMem.def.verticesCount;
				indexesCount += fragmentMem.def.indicesCount;
			}
		}
		if (verticesCount == 0 || indexesCount == 0)
			return false;
		vertices = new Vector3[verticesCount];
		indexes = new int[indexesCount];
		int verticesOffset = 0;
		int indexesOffset = 0;
		for (int i = 0; i < o.fragment_count; i++) {
			FragmentMem fragmentMem = cadPart.fragments[o.fragment_index + i];
			if (fragmentMem.def.topology != 0)
				continue;
			Fragment.Buf buf = new Fragment.Buf();
			Fragment3Def def = fragmentMem.def;
			def.exist = 0;
			if (!buf.create(def)) {
				vertices = null;
				indexes = null;
				break;
			}
			try {
				if (!buf.load(cadPart, def, 0, 0)) {
					vertices = null;
					indexes = null;
					break;
				}
				int baseVertex = verticesOffset;
				for (int v = 0; v < def.verticesCount; v++)
					vertices[verticesOffset++] = buf.vertices[v];
				for (int n = 0; n < def.indicesCount; n++)
					indexes[indexesOffset++] = buf.surface[n] + baseVertex;
			} catch (Exception e) {
				Log.Write(e.ToString());
				vertices = null;
				indexes = null;
				break;
			} finally {
				buf.clear();
			}
		}
		return vertices != null;
	}

	#endregion

	#endregion

	#region Raycast

	/// <summary>
	/// Uses the main camera's far clip as the ray length.
	/// </summary>
	public override bool Raycast(Ray ray, out RaycastHitObj hit) {
		return Raycast(ray, out hit, getMainCamera().farClipPlane);
	}

	/// <summary>
	/// The transparency filter is switched off only for this call and restored afterwards.
	/// </summary>
	public override bool Raycast_noCheckForTransparency(Ray ray, out RaycastHitObj hit, float distance, int layerMask) {
		rayCast.check4transparency = false;
		bool res= Raycast(ray, out hit, distance, layerMask, true);
		rayCast.check4transparency = true;
		return res;
	}

	/// <summary>
	/// Returns the hit triangle's vertices moved into world space by the hit object's instance
	/// matrix.
	/// </summary>
	public override bool Raycast(Ray ray, out RaycastHitObj hit, float distance, int layerMask,
	                             out Vector3 vert0, out Vector3 vert1, out Vector3 vert2) {
		bool r= Raycast(ray, out hit, distance, layerMask, false);
		if (r) {
			Matrix4x4 matrix = rayCast.nearestObj.instanceCadPart.world_matrix;
			vert0 = matrix.MultiplyPoint3x4( rayCast.data.vert0 );
			vert1 = matrix.MultiplyPoint3x4( rayCast.data.vert1 );
			vert2 = matrix.MultiplyPoint3x4( rayCast.data.vert2 );
			return r;
		}
		vert0 = new Vector3();
		vert1 = new Vector3();
		vert2 = new Vector3();
		return r;
	}

	/// <summary>
	/// With section or map clipping, the segment is clipped by each plane in turn; EMPTY means
	/// nothing is left, so no hit. The clipped segment is cast and the hit distance is recomputed
	/// from the original origin.
	/// </summary>
	public override bool Raycast(Ray ray, out RaycastHitObj hit,
								 float distance, int layerMask, bool usePhysics) {
		bool isClipped = Clipping && (IsSectionClipping || IsMapClipping);
		if (!isClipped) return raycast(ray, out hit, distance, layerMask, usePhysics);

		List<Plane> clippingPlanes = new List<Plane>();
		if (IsSectionClipping) {
			if (IsClippingCube)
				clippingPlanes.AddRange(clippingBoxPlanes);
			else
				clippingPlanes.Add(ClippingPlane);
		}
		if (IsMapClipping) clippingPlanes.Add(new Plane(Vector3.up, MapClippingLevel));
			
		Vector3 rayBegin = ray.origin;
		Vector3 rayEnd = ray.GetPoint(distance);
		bool isClippingApplied = false;
		foreach (var clippingPlane in clippingPlanes) {
			Vector3 clippedOut, clippedIn;
			var clippingTestType = clippingSegmentPlane(rayBegin, rayEnd, clippingPlane, out clippedOut, out clippedIn);
			switch (clippingTestType) {
				case ClippingSegmentPlaneType.NO_CLIP:
					continue;
				
				case ClippingSegmentPlaneType.EMPTY:
					hit = new RaycastHitObj();
					return false;

				case ClippingSegmentPlaneType.SEGMENT:
					break;
			}
			isClippingApplied = true;
			rayBegin = clippedOut;
			rayEnd = clippedIn;
		}
		if (!isClippingApplied) {
			return raycast(ray, out hit, distance, layerMask, usePhysics);
		}

		Vector3 newDirection = rayEnd - rayBegin;
		float maxDistance = newDirection.magnitude;
		newDirection.Normalize();
		Ray clippedRay = new Ray(rayBegin, newDirection);
		if (raycast(clippedRay, out hit, maxDistance, layerMask, usePhysics)) {
			hit.distance = (hit.point - ray.origin).magnitude;
			return true;
		}
		return false;
	}

	/// <summary>
	/// The scene BVH is tested first, then Unity physics; a physics hit at or before the scene hit
	/// replaces it. A hit on the object named InteractiveCamera is skipped by casting again from
	/// 0.1 past it and adding that offset to the distance.
	/// </summary>
	bool raycast(Ray ray, out RaycastHitObj hit, float distance, int layerMask, bool usePhysics) {
		raycast(ray, out hit, distance, layerMask);
		RaycastHit hitPhysics;
		if (usePhysics) {
			if (Physics.Raycast(ray, out hitPhysics, distance, layerMask)) {
				if (hit.obj == null || hit.distance >= hitPhysics.distance) {
					if (hitPhysics.transform.gameObject.name.Equals("InteractiveCamera")) {
						float rayOffset = hitPhysics.distance + 0.1f;
						Ray testRay = ray;
						testRay.origin = ray.GetPoint(rayOffset);
						if (Physics.Raycast(testRay, out hitPhysics, distance - rayOffset, layerMask)) {
							if (hit.obj == null || hit.distance >= hitPhysics.distance) {
								if (!hitPhysics.transform.gameObject.name.Equals("InteractiveCamera")) {
									hit.obj = hitPhysics.transform.gameObject;
									hit.distance = hitPhysics.distance + rayOffset;
									hit.point = hitPhysics.point;
									hit.normal = hitPhysics.normal;
									hit.backface = false;
								}
							}
						}
					} else {
						hit.obj = hitPhysics.transform.gameObject;
						hit.distance = hitPhysics.distance;
						hit.point = hitPhysics.point;
						hit.normal = hitPhysics.normal;
						hit.backface = false;
					}
				}
			}
		}
		return hit.obj != null;
	}

	/// <summary>
	/// For each instance the segment is moved into part space and queried. Each hit shortens the
	/// world segment p1, so later instances only report closer hits, and the last hit found is the
	/// nearest.
	/// </summary>
	private void raycast(Ray ray, out RaycastHitObj hit, float distance, int layerMask) {
		rayCast.layerMask = layerMask;
		hit = new RaycastHitObj();
		float d = -1;
		rayCast.nearestObj = null;
		Vector3 p0 = ray.origin;
		Vector3 p1 = ray.GetPoint(distance);
		foreach (Cad cad in cads) {
			foreach (InstanceCadPart instanceCadPart in cad.instanceCadParts) {
				rayCast.nearest = -1;
				rayCast.instanceCadPart = instanceCadPart;
				Matrix4x4 matrix_inverse = instanceCadPart.world_matrix_inverse;
				rayCast.data.raySource = matrix_inverse.MultiplyPoint3x4(p0);
				rayCast.data.rayTarget = matrix_inverse.MultiplyPoint3x4(p1);
				instanceCadPart.cadPart.tree.reportBoxCastOverlappingNodex(rayCast.bvhCallback, rayCast.data.raySource, rayCast.data.rayTarget);
				if (rayCast.nearest >= 0) {
					if (d < 0) 
						d = rayCast.nearest;
					else
						d *= rayCast.nearest;
					p1 = Vector3.Lerp(p0, p1, rayCast.nearest);
				}
			}
		}
		if (rayCast.nearestObj != null) {
			hit.obj = rayCast.nearestObj;
			hit.point = rayCast.data.rayTarget;
			hit.distance = (hit.point-ray.origin).magnitude;
			hit.backface = rayCast.data.backface;
			InstanceCadPart icp = rayCast.nearestObj.instanceCadPart;
			hit.normal = icp.world_matrix.MultiplyVector( rayCast.data.normal );
		}
	}

	#region RaycastClash

	/// <summary>
	/// Tests one given object only, with every layer accepted.
	/// </summary>
	public override bool RaycastClash(Ray ray, Obj _obj, out RaycastHitObj hit, float distance) {
		rayCast.layerMask = -1;
		hit = new RaycastHitObj();
		Object obj = _obj as Object;
		if (obj == null)
			return false;
		Vector3 p0 = ray.origin;
		Vector3 p1 = ray.GetPoint(distance);
		InstanceCadPart instanceCadPart = obj.instanceCadPart;
		rayCast.nearest = -1;
		rayCast.nearestObj = null;
		rayCast.instanceCadPart = instanceCadPart;
		rayCast.data.raySource = instanceCadPart.world_matrix.MultiplyPoint3x4(p0);
		rayCast.data.rayTarget = instanceCadPart.world_matrix.MultiplyPoint3x4(p1);
		float m= rayCast.intersect(obj);
		if (m >= 0) {
			p1 = Vector3.Lerp(p0, p1, m);
			hit.obj = obj;
			hit.point = p1;
			hit.distance = (hit.point-ray.origin).magnitude;
			hit.backface = rayCast.data.backface;
			hit.normal = instanceCadPart.world_matrix.MultiplyVector( rayCast.data.normal );
			return true;
		}
		return false;
	}
	#endregion

	#endregion

	#region Convert

	/// <summary>
	/// Converts the older folder storage into the scene3 layout when no scene3 storage can be
	/// opened.
	/// </summary>
	public class Convert {
		#region helpers

		/// <summary>
		/// BVH node visitor that writes each leaf's node index into the matching Object3Def.
		/// </summary>
		internal sealed class ObjectsTreeIndexer {
			public List<Object3Def> objects;

			internal void setTreeIndex(int nodeIndex, ref SceneBuilder.QuantizedBvh.Node node, int subPart, int triangleIndex) {
				int objIndex = (subPart << 16) | triangleIndex;
				if (objIndex >= 0 && objIndex < objects.Count) {
					Object3Def o = objects[objIndex];
					o.tree_index = nodeIndex;
					objects[objIndex] = o;
				}
			}
		}

		/// <summary>
		/// Returns the struct's marshalled bytes, the same layout that the CreateAll readers read
		/// back with Marshal.SizeOf and FileMap.Read.
		/// </summary>
		byte[] ToByteArray<T>(T obj) where T : struct {
			IntPtr ptr = IntPtr.Zero;
			try {
				int size = Marshal.SizeOf(typeof(T));
				ptr = Marshal.AllocHGlobal(size);
				Marshal.StructureToPtr<T>(obj, ptr, true);
				byte[] bytes = new byte[size];
				Marshal.Copy(ptr, bytes, 0, size);
				return bytes;
			} finally {
				if (ptr != IntPtr.Zero) 
					Marshal.FreeHGlobal(ptr);
				
			}
		}

		/// <summary>
		/// Copies length bytes in buffer-sized chunks, stopping early if the source runs out.
		/// </summary>
		void Copy(Stream source, Stream destination, long length, byte[] buffer) {
			bool running = true;
			long bytesToRead = Math.Min(buffer.Length, length);
			long readIndex = 0;
			while (running) {
				int readCount=source.Read(buffer, 0, (int) bytesToRead);

				if (readCount > 0) {
					readIndex += readCount;
					destination.Write(buffer, 0, readCount);
					bytesToRead = Math.Min(buffer.Length, length - readIndex);
				} else {
					destination.Flush();
					running = false;
				}
			}
		}

		/// <summary>
		/// Builds one leaf per triangle over the whole vertex range. Any axis of a leaf box thinner
		/// than 0.002 is widened by 0.001 each side, so a triangle flat in z gets a box 0.002 deep.
		/// </summary>
		SceneBuilder.QuantizedBvh createBvh(Vector3[] vertices, ushort[] indices) {
			Vector3 aabbMin = new Vector3(1e18f, 1e18f, 1e18f);
			Vector3 aabbMax = new Vector3(-1e18f, -1e18f, -1e18f);
			for (int i = 0; i < vertices.Length; i++) {
				Vector3 pos = vertices[i];
				aabbMin = Extension.min(aabbMin, ref pos);
				aabbMax = Extension.max(aabbMax, ref pos);
			}
			SceneBuilder.QuantizedBvh tree = new SceneBuilder.QuantizedBvh();		
			tree.useExNode = true;
			tree.setQuantizationValues(aabbMin, aabbMax);

			int count = indices.Length / 3;
			tree.quantizedLeafNodes=new SceneBuilder.QuantizedBvh.Node[count];
			int node_indx = 0;
			for (int i = 0; i < indices.Length; i += 3) {
				Vector3 pnt0 = vertices[indices[i]];
				Vector3 pnt1 = vertices[indices[i+1]];
				Vector3 pnt2 = vertices[indices[i+2]];

				Vector3 nodeAabbMin = new Vector3(1e18f, 1e18f, 1e18f);
				Vector3 nodeAabbMax = new Vector3(-1e18f, -1e18f, -1e18f);
				nodeAabbMin = Extension.min(nodeAabbMin, ref pnt0);
				nodeAabbMax = Extension.max(nodeAabbMax, ref pnt0);
				nodeAabbMin = Extension.min(nodeAabbMin, ref pnt1);
				nodeAabbMax = Extension.max(nodeAabbMax, ref pnt1);
				nodeAabbMin = Extension.min(nodeAabbMin, ref pnt2);
				nodeAabbMax = Extension.max(nodeAabbMax, ref pnt2);

				const float MinDistanceNice = 0.002f;
				const float ErrorEps = 0.001f;
				if (nodeAabbMax.x - nodeAabbMin.x < MinDistanceNice) {
					nodeAabbMax.x += ErrorEps;
					nodeAabbMin.x -= ErrorEps;
				}
				if (nodeAabbMax.y - nodeAabbMin.y < MinDistanceNice) {
					nodeAabbMax.y += ErrorEps;
					nodeAabbMin.y -= ErrorEps;
				}
				if (nodeAabbMax.z - nodeAabbMin.z < MinDistanceNice) {
					nodeAabbMax.z += ErrorEps;
					nodeAabbMin.z -= ErrorEps;
				}

				SceneBuilder.QuantizedBvh.Node node = new SceneBuilder.QuantizedBvh.Node();
				tree.quantize(ref node.aabbMin, ref nodeAabbMin, false);
				tree.quantize(ref node.aabbMax, ref nodeAabbMax, true);
				node.m_escapeIndexOrTriangleIndex = (0 | (i/3));
				tree.quantizedLeafNodes[node_indx++] = node;
			}
			tree.buildInternal();
			return tree;
		}

		#endregion

		/// <summary>
		/// Opens the existing scene3 storage first and converts only if that fails. Blobs are
		/// appended in a fixed order, texture defs and bodies, material defs, fragment defs and
		/// bodies, tree, object defs, and each record's blob_index is the list count at that
		/// moment. Returns null on any failure.
		/// </summary>
		public FolderStorage3 Do( ralveto.Project project ) {
			try {
				return FolderStorage3.Open( project.Prj4_FolderPath(), "scene3" );
			} catch (Exception e1) {
				Log.Write( e1.ToString() );
			}
			FolderStorage storage;
			try {
				storage=FolderStorage.Open(project.Prj4_FolderPath(), project.Prj4_ViewerScene_DefinitionLocalFileName());

				if (storage == null)
					return null;

				SceneDef sceneDef = storage.sceneDef;

				FolderStorage3 storage3 = FolderStorage3.Create(project.Prj4_FolderPath(), false);
				Scene3Def scene3Def = storage3.scene3Def;

				var buf = new byte[4096]; // 4 KB

				// textures 
				{
					Blob3Def blob_textures_def = new Blob3Def {
						path = "texture3Defs",
					};
					scene3Def.blobs.Add(blob_textures_def);

					using (Stream textures_def_stream = storage3.CreateEntry(blob_textures_def.path)) {

						Storage3Def storage_textures_def = new Storage3Def {
							blob_index = scene3Def.blobs.Count-1,
						};

						StorageItems3Def textures_def = new StorageItems3Def {
							storage = storage_textures_def,
						};

						Blob3Def blob_textures_body = new Blob3Def {
							path = "texture3Bodis",
						};
						scene3Def.blobs.Add(blob_textures_body);

						int blob_textures_body_index = scene3Def.blobs.Count-1;

						using (Stream texture_bodys_stream = storage3.CreateEntry(blob_textures_body.path)) {

							foreach (TextureDef textureDef in sceneDef.textures) { 
								Texture3Def def = new Texture3Def {
									storage = new Storage3Def {
										blob_index = blob_textures_body_index,
										offset = texture_bodys_stream.Position,
										lenght = textureDef.storage.lenght,
									},
									width = textureDef.width,
									height = textureDef.height,
									format = (int)textureDef.format
								};

								using (Stream stream = storage.OpenEntry(sceneDef.blobs[textureDef.storage.blob_index].path)) {
									stream.Position = textureDef.storage.offset;
									Copy(stream, texture_bodys_stream, textureDef.storage.lenght, buf);
								}
								byte[] res = ToByteArray(def);
								textures_def_stream.Write(res, 0, res.Length);

								textures_def.items_count++;
							} 
						}

						textures_def.storage.lenght = textures_def_stream.Position;
						scene3Def.textures.Add(textures_def);
					
					}

				}
				// material
				{
					Blob3Def blob_materials_def = new Blob3Def {
						path = "material3Defs",
					};
					scene3Def.blobs.Add(blob_materials_def);
					using (var materials_def_stream = storage3.CreateEntry(blob_materials_def.path)) {

						Storage3Def storage_materials_def = new Storage3Def() {
							blob_index = scene3Def.blobs.Count-1,
						};
						StorageItems3Def materials_def = new StorageItems3Def {
							storage = storage_materials_def,
						};

						foreach ( MaterialDef materialDef in sceneDef.materials ) {
							Material3Def def = new Material3Def {
								materialType = (int)materialDef.materialType,
								flags = materialDef.flags,
								diffuse = materialDef.diffuse,
								specular = materialDef.specular,
								glossness = materialDef.glossness,
								transparency = materialDef.transparency,
								alphaTestValue = materialDef.alphaTestValue,
								bumpAmount = materialDef.bumpAmount,
								diffuseMap_index = materialDef.diffuseMap_index,
								normalMap_index =  materialDef.normalMap_index,
								angle = materialDef.angle,
								offset = materialDef.offset,
								scale = materialDef.scale,
								emission = materialDef.emission,
							};
							byte[] res= ToByteArray(def);
							materials_def_stream.Write(res, 0, res.Length);
							materials_def.items_count++;
						}
						materials_def.storage.lenght = materials_def_stream.Position;
						scene3Def.materials.Add(materials_def);
					}
				}

				// fragments
				{
					Blob3Def blob_fragments_def = new Blob3Def {
						path = "fragment3Defs",
					};
					scene3Def.blobs.Add(blob_fragments_def);

					using (Stream fragments_def_stream = storage3.CreateEntry(blob_fragments_def.path)) {

						Storage3Def storage_fragments_def = new Storage3Def {
							blob_index = scene3Def.blobs.Count-1,
						};

						StorageItems3Def fragments_def = new StorageItems3Def {
							storage = storage_fragments_def,
						};

						Blob3Def blob_fragments_body = new Blob3Def {
							path = "fragment3Bodis",
						};
						scene3Def.blobs.Add(blob_fragments_body);

						int blob_fragment_body_index = scene3Def.blobs.Count-1;
						using (Stream fragments_body_stream = storage3.CreateEntry(blob_fragments_body.path)) {

							// Only LOD 0 and its first surface are converted. Each fragment body
							// holds its own BVH first, then positions, indices, colors widened to
							// 4 bytes, uvs, normals, tangents and lights; tree_len records the BVH
							// size that readers skip.
							foreach (MeshDef meshDef in sceneDef.meshes) {

								LodDef lodDef = meshDef.lods[0];
								Fragment3Def fragment = new Fragment3Def {
									storage = new Storage3Def {
										blob_index = blob_fragment_body_index,
										offset = fragments_body_stream.Position,
									},
									exist = lodDef.exist,
									verticesCount = lodDef.verticesCount,
								};

								using (Stream stream = storage.OpenEntry(sceneDef.blobs[lodDef.storage.blob_index].path)) {
									BinaryReader reader = new BinaryReader(stream);
									BinaryWriter writer = new BinaryWriter(fragments_body_stream);
									// Bytes of per-vertex attributes between positions and indices
									// in the source. Example: 100 vertices with colors and uv1
									// give 300 + 800 = 1,100.
									int offSetVertices = 0;
									if (lodDef.exist_colors)
										offSetVertices += fragment.verticesCount * 3;
									if (lodDef.exist_uv1)
										offSetVertices += fragment.verticesCount * 2 * 4;
									if (lodDef.exist_uv2)
										offSetVertices += fragment.verticesCount * 2 * 4;
									if (lodDef.exist_normals)
										offSetVertices += fragment.verticesCount * 3 * 4;
									if (lodDef.exist_tangents)
										offSetVertices += fragment.verticesCount * 4 * 4;

									//vertices
									stream.Position = lodDef.storage.offset;
									Vector3[] vertices = new Vector3[fragment.verticesCount];
									for (int i = 0; i < vertices.Length; i++) {
										vertices[i] = new Vector3( reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle() );
									}
									
									stream.Position += offSetVertices;

									// indexes
									SurfaceDef lodSurface = lodDef.surfaces[0];
									ushort[] indices = new ushort[lodSurface.indicesCount];
									for (int i = 0; i < indices.Length; i++) {
										indices[i] = reader.ReadUInt16();
									}

									SceneBuilder.QuantizedBvh tree=createBvh(vertices, indices);
									long begin_offset = fragments_body_stream.Position;
									tree.Serialize( writer );
									writer.Flush();
									long end_offset = fragments_body_stream.Position;
									fragment.tree_len=(int)(end_offset - begin_offset);

									stream.Position = lodDef.storage.offset;
									Copy( stream, fragments_body_stream, fragment.verticesCount*3*4, buf ); // vertices

									// The position after the positions is saved, indices are
									// copied from past the attributes, then the stream returns to
									// read the attributes.
									long tmp = stream.Position;
									stream.Position += offSetVertices;

									fragment.indicesCount = lodSurface.indicesCount;
									fragment.material_index = lodSurface.material_index;

									Copy( stream, fragments_body_stream, fragment.indicesCount*2, buf ); // indexes
									stream.Position = tmp;
									if (lodDef.exist_colors) {
										for (int i = 0; i < fragment.verticesCount; i++) {
											fragments_body_stream.WriteByte(reader.ReadByte());
											fragments_body_stream.WriteByte(reader.ReadByte());
											fragments_body_stream.WriteByte(reader.ReadByte());
											fragments_body_stream.WriteByte(0);
										}
									}
									if (lodDef.exist_uv1)
										Copy(stream, fragments_body_stream, fragment.verticesCount*2*4, buf); // uvs1
									if (lodDef.exist_uv2)
										Copy(stream, fragments_body_stream, fragment.verticesCount*2*4, buf); // uvs2
									if (lodDef.exist_normals)
										Copy(stream, fragments_body_stream, fragment.verticesCount*3*4, buf); // normals
									if (lodDef.exist_tangents)
										Copy(stream, fragments_body_stream, fragment.verticesCount*4*4, buf); // tangents
									if (lodDef.exist_lights) {
										// Lights follow every surface's indices in the source, so
										// all index blocks are skipped first.
										for (int sindex = 0; sindex < lodDef.surfaces.Count; sindex++) {
											SurfaceDef surface = lodDef.surfaces[sindex];
											stream.Position += surface.indicesCount*2;
										}

										Copy(stream, fragments_body_stream, fragment.verticesCount*4, buf); // lights
									}
								}

								// The stored length covers the BVH and all data written for this
								// fragment.
								fragment.storage.lenght = fragments_body_stream.Position-fragment.storage.offset;
								byte[] res = ToByteArray(fragment);
								fragments_def_stream.Write(res, 0, res.Length);
								fragments_def.items_count++;
							}
						}
						fragments_def.storage.lenght = fragments_def_stream.Position;
						scene3Def.fragments.Add(fragments_def);
					}
				}
				// Tree 
				{
					Blob3Def blob_tree_def = new Blob3Def {
						path = "tree3",
					};
					scene3Def.blobs.Add(blob_tree_def);
					using (var tree_def_stream = storage3.CreateEntry(blob_tree_def.path)) {

						Tree3Def tree_def = new Tree3Def {
							storage = new Storage3Def {
								blob_index = scene3Def.blobs.Count-1,
								lenght = sceneDef.tree_objects.storage.lenght,
							}
						};
						using (Stream stream = storage.OpenEntry(sceneDef.blobs[sceneDef.tree_objects.storage.blob_index].path)) {
							stream.Position = sceneDef.tree_objects.storage.offset;
							Copy(stream, tree_def_stream, sceneDef.tree_objects.storage.lenght, buf);
						}

						scene3Def.tree = tree_def;
					}
				}

				// Objects
				{
					// One record per source object with exactly one fragment, its mesh index, and
					// a matrix built from rotation, position and scale.
					ObjectsTreeIndexer mb = new ObjectsTreeIndexer {
						objects = new List<Object3Def>(sceneDef.objects.Count),
					};
					for (var obj_indx = 0; obj_indx < sceneDef.objects.Count; obj_indx++) {
						var obj=sceneDef.objects[obj_indx];
						Object3Def def = new Object3Def() {
							fragment_index = obj.mesh_index,
							fragment_count = 1,
						};
						Matrix4x4 matrix = Extension.toUnity2(obj.rotation, obj.position, obj.scale);
						def.matrix = new Matrix4_4() {
							m00 = matrix.m00, m01 = matrix.m01, m02 = matrix.m02, m03 = matrix.m03,
							m10 = matrix.m10, m11 = matrix.m11, m12 = matrix.m12, m13 = matrix.m13,
							m20 = matrix.m20, m21 = matrix.m21, m22 = matrix.m22, m23 = matrix.m23,
							m30 = matrix.m30, m31 = matrix.m31, m32 = matrix.m32, m33 = matrix.m33,
						};
						mb.objects.Add(def);
					}
					SceneBuilder.QuantizedBvh tree=new SceneBuilder.QuantizedBvh();
					using (var tree_stream = storage.OpenEntry(sceneDef.blobs[sceneDef.tree_objects.storage.blob_index].path)) {
						tree_stream.Position = sceneDef.tree_objects.storage.offset;
						BinaryReader reader = new BinaryReader(tree_stream);
						tree.DeSerialize( reader, (int) (sceneDef.tree_objects.storage.lenght) );
					}
					// Visiting the source BVH fills each record's tree_index before the records
					// are written.
					tree.reportNodex(mb.setTreeIndex);

					Blob3Def blob_objects_def = new Blob3Def {
						path = "object3Defs",
					};
					scene3Def.blobs.Add(blob_objects_def);
					using (var objects_stream = storage3.CreateEntry(blob_objects_def.path)) {

						Storage3Def storage_objects = new Storage3Def {
							blob_index = scene3Def.blobs.Count-1,
						};

						StorageItems3Def objects_def = new StorageItems3Def {
							storage = storage_objects,
						};

						objects_def.items_count = mb.objects.Count;

						for (int i = 0; i < mb.objects.Count; i++) {
							Object3Def def = mb.objects[i];
							byte[] res = ToByteArray(def);
							objects_stream.Write(res, 0, res.Length);
						}

						objects_def.storage.lenght = objects_stream.Position;
						scene3Def.objs.Add(objects_def);
					}

				}
				// save scene3 definition
				using (Stream scene3DefStream= storage3.CreateEntry("scene3")) { 
					// The definition is written last, once every run's count and length is final.
					Scene3Def.Serialize(scene3DefStream, scene3Def);
				}

				return storage3;
			} catch (Exception e11) {
				Log.Write(e11.ToString());
				return null;
			}
		}
	}

	#endregion

	#endregion
}
