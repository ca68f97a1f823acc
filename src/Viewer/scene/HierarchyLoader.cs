/*
 * Reads the object hierarchy of the scene that SceneBuilder2 has open, using its blob files,
 * through one process-wide instance. Public calls open lazily: readers for the string list, the
 * first sorted tree and the collider extension blob are created from the scene definition, and
 * closing drops them together with the weak caches of strings and nodes. The by-category tree is
 * read record by record from the tree blob. By-level and by-scene roots are built in memory from
 * the scene's level and scene lists. Name searches run on a thread-pool worker with their own
 * readers and append matches to SearchResult under locks; changing or clearing SearchRequest
 * cancels the running search.
 */
using amazon.lib;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using UnityEngine;
using vim;
using aux;
using FolderStorage = ralveto.FolderStorage;

namespace scene
{
	public class HierarchyLoader
	{
		/// <summary>
		/// Returns the string stored at the given offset, in 4-byte units, of the string-list blob.
		/// Each record is an Int32 byte length followed by UTF-16 chars, so a length of 10 yields 5
		/// chars. The lock on stringsReader guards both the cache and the shared stream position. A
		/// read failure is logged, gives an empty string and is not cached.
		/// </summary>
		public string GetString(uint string_list_offset_div4)
		{
			if (!tryOpen())
				return string.Empty;

			WeakReference wref = null;
			string result = null;

			lock (stringsReader)
			{
				if (stringsCache.TryGetValue(string_list_offset_div4, out wref))
				{
					result = (string)wref.Target;
					if (result != null)
						return result;
				}

				try
				{
					// Example: offset_div4 = 3 with the storage at byte 100 seeks to byte 112.
					long offset = stringList.storage.offset + string_list_offset_div4 * 4;

					stringsReader.BaseStream.Position = offset;
					int lenght = stringsReader.ReadInt32();
					if (lenght > 0)
						result = new string(stringsReader.ReadChars(lenght / 2));
					else
						result = string.Empty;
				}
				catch(Exception ex)
				{
					Log.Write(ex.ToString());
					return string.Empty;
				}

				// An entry whose target was collected is refilled rather than replaced.
				if (wref == null)
				{
					wref = new WeakReference(result);
					stringsCache[string_list_offset_div4] = wref;
				}
				else
					wref.Target = result;
			}

			return result;
		}

		/// <summary>
		/// Cache-only lookup used by the search worker. It returns null unless the string is still
		/// held in the cache, and it never moves the stream.
		/// </summary>
		private string tryGetString(uint string_list_offset_div4)
		{
			WeakReference wref = null;
			string result = null;

			lock (stringsReader)
			{
				if (stringsCache.TryGetValue(string_list_offset_div4, out wref))
				{
					result = (string)wref.Target;
					if (result != null)
						return result;
				}
			}

			return null;
		}

		/// <summary>
		/// Reads childrens_count consecutive Int32 node indices starting at the given 4-byte offset
		/// into the sorted-tree storage. Any failure, including a negative count that fails the
		/// array allocation inside the try, is logged and yields an empty array.
		/// </summary>
		public int[] GetChildren(int childrens_count, uint childrens_offset_div4)
		{
			if (!tryOpen())
				return new int[0];

			if (treeReader == null)
				return new int[0];

			try
			{
				long offset = sortedTreeObjects.storage.offset + childrens_offset_div4 * 4;

				treeReader.BaseStream.Position = offset;
				int[] result = new int[childrens_count];
				for (int i = 0; i < childrens_count; i++)
					result[i] = treeReader.ReadInt32();
				return result;
			}
			catch (Exception ex)
			{
				Debug.LogError(ex.ToString());
				return new int[0];
			}
		}

		/// <summary>
		/// The tree storage holds colliders_count 12-byte collider records followed by 32-byte
		/// group records, so an index selects its record by position. Example: with 100 colliders,
		/// index 105 starts 100*12 + 5*32 = 1360 bytes past the storage offset.
		/// </summary>
		private SceneNode createSceneNode(int index)
		{
			if (index < 0)
				return null;

			long colliders_size = 12;
			long size = 32;

			var fileOffset = sortedTreeObjects.storage.offset;
			if (index < sortedTreeObjects.colliders_count)
			{// read object collider node
				fileOffset += index * colliders_size;
				treeReader.BaseStream.Position = fileOffset;

				// A collider record holds parent index, name offset in 4-byte units and family
				// index, read in that file order.
				var colliderNode = new SortedTreeObjectsDef.ColliderNode
				{
					parent_node_index = treeReader.ReadInt32(),
					name_string_list_offset_div4 = treeReader.ReadUInt32(),
					family_index = treeReader.ReadInt32(),
				};

				return new ObjectNode(colliderNode, index);
			}
			else
			{// read another node
				fileOffset += (sortedTreeObjects.colliders_count) * colliders_size +
					(index - sortedTreeObjects.colliders_count) * size;
				treeReader.BaseStream.Position = fileOffset;

				{
					// The fields must be read in this order, because it is the record layout in
					// the file.
					SortedTreeObjectsDef.Node node = new SortedTreeObjectsDef.Node();
					node.parent_node_index = treeReader.ReadInt32();
					node.name_string_list_offset_div4 = treeReader.ReadUInt32();
					node.scene_index = treeReader.ReadInt32();
					node.level_index = treeReader.ReadInt32();
					node.category_index = treeReader.ReadInt32();
					node.family_index = treeReader.ReadInt32();
					node.childrens_count = treeReader.ReadInt32();
					node.childrens_offset_div4 = treeReader.ReadUInt32();

					// A parent index of -1 marks the root group, which also carries the tree's
					// type; any other file tree type leaves None.
					if (node.parent_node_index == -1)
					{// root element
						TreeTypeEnum treeType = TreeTypeEnum.None;
						switch(sortedTreeObjects.tree_type)
						{
						case SortedTreeObjectsDef.TreeType.ByCategory:
							treeType = TreeTypeEnum.ByCategory;
							break;
						case SortedTreeObjectsDef.TreeType.ByLevel:
							treeType = TreeTypeEnum.ByLevel;
							break;
						case SortedTreeObjectsDef.TreeType.ByScene:
							treeType = TreeTypeEnum.ByScene;
							break;
						}

						return new GroupNode(treeType, node, index);
					}
					else
						return new GroupNode(node, index);
				}
			}
		}

		/// <summary>
		/// Returns the node at a tree index, reading and caching it on a miss. The cache holds weak
		/// references, so a node no caller keeps may be read again. A negative index, an unopened
		/// scene or a read failure gives null.
		/// </summary>
		public SceneNode GetSceneNode(int index)
		{
			SceneNode node = null;
			using (new ActionDisposer(() =>
			{
			}))
			{
				if (index < 0)
				{
					return null;
				}

				if (!tryOpen())
				{
					return null;
				}

				if (treeReader == null)
				{
					return null;
				}

				WeakReference wref = null;
				if (nodesCache.TryGetValue(index, out wref))
				{
					node = wref.Target as SceneNode;
					if (node != null)
						return node;
				}

				try
				{
					node = createSceneNode(index);
				}
				catch(Exception ex)
				{
					Debug.LogError(ex.ToString());
					return null;
				}

				if(node != null)
				{
					if (wref == null)
					{
						wref = new WeakReference(node);
						nodesCache[index] = wref;
					}
					else
						wref.Target = node;
				}

				return node;
			}
		}

		/// <summary>
		/// Resolves an id against the root set by GetRoot, which must already exist. By-category
		/// ids go back to the tree file. By-scene and by-level ids are looked up among the
		/// in-memory root's children by Id.Index; such an id with a negative scene or level id
		/// gives null.
		/// </summary>
		public SceneNode GetSceneNode(NodeId Id)
		{
			switch (curRoot.Id.TreeType)
			{
			case TreeTypeEnum.ByCategory:
				return GetSceneNode(Id.Index);

			case TreeTypeEnum.ByScene:
				if (Id.NodeType == NodeTypeEnum.Root)
					return curRoot;
				else if (Id.SceneId >= 0)
					return (curRoot as GroupNodeMem).GetChildByNodeIndex(Id.Index) as SceneNode;
				break;

			case TreeTypeEnum.ByLevel:
				if (Id.NodeType == NodeTypeEnum.Root)
					return curRoot;
				else if (Id.LevelId >= 0)
					return (curRoot as GroupNodeMem).GetChildByNodeIndex(Id.Index) as SceneNode;
				break;
			}

			return null;
		}

		/// <summary>
		/// Maps the viewer tree type to the file's tree type. It returns false for any other value,
		/// and the out value is then ByCategory.
		/// </summary>
		private bool convert(TreeTypeEnum _treeType, out SortedTreeObjectsDef.TreeType treeType)
		{
			treeType = SortedTreeObjectsDef.TreeType.ByCategory;
			switch (_treeType)
			{
			case TreeTypeEnum.ByScene:
				treeType = SortedTreeObjectsDef.TreeType.ByScene;
				return true;

			case TreeTypeEnum.ByLevel:
				treeType = SortedTreeObjectsDef.TreeType.ByLevel;
				return true;

			case TreeTypeEnum.ByCategory:
				treeType = SortedTreeObjectsDef.TreeType.ByCategory;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Only the first sorted tree in the scene is checked, and it must exist for any type. The
		/// category tree exists if that tree is of category type. Level and scene trees need major
		/// version exactly 1 with minor version 2 or later, plus the matching list.
		/// </summary>
		public bool IsExist(TreeTypeEnum _treeType)
		{
			if (!tryOpen())
				return false;

			SortedTreeObjectsDef.TreeType treeType;
			if (!convert(_treeType, out treeType))
				return false;

			var sceneDef = SceneBuilder2.Instance.sceneDef;

			if (sceneDef.sorted_tree_obects == null || sceneDef.sorted_tree_obects.Count == 0)
				return false;

			if (treeType == SortedTreeObjectsDef.TreeType.ByCategory)
				return sceneDef.sorted_tree_obects[0].tree_type == treeType;

			if (treeType == SortedTreeObjectsDef.TreeType.ByLevel)
				return (sceneDef.major_version == 1 && sceneDef.minor_version >= 2 &&
					sceneDef.levels != null);

			if (treeType == SortedTreeObjectsDef.TreeType.ByScene)
				return (sceneDef.major_version == 1 && sceneDef.minor_version >= 2 &&
					sceneDef.db_scenes != null);

			return false;
		}

		/// <summary>
		/// Returns the cached root when its tree type matches. Otherwise it clears the root and any
		/// running search, then builds the new root.
		/// </summary>
		public SceneNode GetRoot(TreeTypeEnum _treeType)
		{
			if (!tryOpen())
				return null;

			SortedTreeObjectsDef.TreeType treeType;

			if (curRoot != null)
				if (curRoot.Id.TreeType == _treeType)
					return curRoot;

			// Clearing SearchRequest stops a search that was bound to the old root.
			curRoot = null;
			this.SearchRequest = null;

			if (!convert(_treeType, out treeType))
				return null;

			try
			{
				var sceneDef = SceneBuilder2.Instance.sceneDef;

				switch (treeType)
				{
				case SortedTreeObjectsDef.TreeType.ByCategory:
					{
						// The category root is read from the file at root_node_index, through the
						// node cache.
						curRoot = this.GetSceneNode(sortedTreeObjects.root_node_index);
					}
					break;

				case SortedTreeObjectsDef.TreeType.ByLevel:
					{
						// A missing list returns null, and curRoot has already been cleared.
						if (sceneDef.levels == null)
							return null;

						// In-memory root titled "All" with one child per level. Each child's id
						// passes the level index both as the level id and as the last argument,
						// and the children are reordered by sortChilds.
						GroupNodeMem root = new GroupNodeMem(TreeTypeEnum.ByLevel, "All");
						for (int i = 0; i < sceneDef.levels.Count; i++)
						{
							GroupNodeMem child = new GroupNodeMem(NodeId.CreateGroup(-1, i, -1, -1, i),
								sceneDef.levels[i].name, root);
							root.addChild(child);
						}
						root.sortChilds();

						curRoot = root;
					}
					break;

				case SortedTreeObjectsDef.TreeType.ByScene:
					{
						if (sceneDef.db_scenes == null)
							return null;

						GroupNodeMem root = new GroupNodeMem(TreeTypeEnum.ByScene, "All");
						for(int i = 0; i < sceneDef.db_scenes.Count; i++)
						{
							GroupNodeMem child = new GroupNodeMem(NodeId.CreateGroup(i, -1, -1, -1, i),
								sceneDef.db_scenes[i].name, root);
							root.addChild(child);
						}
						root.sortChilds();

						curRoot = root;
					}
					break;

				default:
					curRoot = null;
					break;
				}
			}
			catch (Exception ex)
			{
				// Each branch assigns curRoot only as its last step, so an exception logged here
				// leaves the root null.
				Debug.LogError(ex.ToString());
			}

			return curRoot;
		}

		/// <summary>
		/// Deserializes one length-delimited ObjectColliderDefExt at the given 4-byte offset of the
		/// extension blob, locking extStream so the seek and read happen together. Any failure
		/// gives false with a freshly constructed default value.
		/// </summary>
		public bool GetExt(uint ext_offset_div4, out ObjectColliderDefExt ext)
		{
			if (!tryOpen())
			{
				ext = new ObjectColliderDefExt();
				return false;
			}

			if (extStream == null)
			{
				ext = new ObjectColliderDefExt();
				return false;
			}

			try
			{
				lock (extStream)
				{
					long offset = objectsColliderExt.offset + ext_offset_div4 * 4;

					extStream.Position = offset;
					ext = ObjectColliderDefExt.DeserializeLengthDelimited(extStream);
				}

				return true;
			}
			catch (Exception ex)
			{
				Log.Write(ex.ToString());
				ext = new ObjectColliderDefExt();
				return false;
			}
		}

		/// <summary>
		/// Closes readers and clears caches; the next public call reopens from whatever scene
		/// SceneBuilder2 then has open.
		/// </summary>
		public void Reset()
		{
			close();
		}

		private Stream extStream;
		private BinaryReader stringsReader;
		private BinaryReader treeReader;

		private StorageDef objectsColliderExt;
		private StringListDef stringList;
		private SortedTreeObjectsDef sortedTreeObjects;

		/// <summary>
		/// Lazy tables from lower-case name hash to list index, or from unique id in
		/// sceneMapUnique, filled on first use by the get*Index methods.
		/// </summary>
		private Dictionary<ulong, int> sceneMap;
		private Dictionary<ulong, int> sceneMapUnique;
		private Dictionary<ulong, int> levelMap;
		private Dictionary<ulong, int> categoryMap;

		/// <summary>
		/// Root of the tree last requested through GetRoot; NodeId lookups, GetSearchResult and new
		/// searches resolve against it.
		/// </summary>
		private SceneNode curRoot;

		/// <summary>
		/// Weak caches keyed by string offset and by node index, cleared on close.
		/// </summary>
		private Dictionary<uint, WeakReference> stringsCache = new Dictionary<uint, WeakReference>();

		private Dictionary<int, WeakReference> nodesCache = new Dictionary<int, WeakReference>();

		public bool Open()
		{
			return tryOpen();
		}

		/// <summary>
		/// Open state is tracked by stringsReader alone.
		/// </summary>
		private bool tryOpen()
		{
			if (isOpen())
				return true;

			return open();
		}

		/// <summary>
		/// Needs SceneBuilder2 to have an opened scene with collider extension data. It opens three
		/// entries from the storage as FolderStorage: the string list, the extension blob and the
		/// first sorted tree. On any exception it logs, closes what was opened and returns false.
		/// </summary>
		private bool open()
		{
			close();

			if (SceneBuilder2.Instance == null || !SceneBuilder2.Instance.IsOpened ||
				SceneBuilder2.Instance.sceneDef.objectsColliderExt == null)
				return false;

			try
			{
				var folder = SceneBuilder2.Instance.storage as FolderStorage;
				var sceneDef = SceneBuilder2.Instance.sceneDef;

				objectsColliderExt = sceneDef.objectsColliderExt;
				stringList = sceneDef.string_list;
				stringsReader = new BinaryReader(folder.OpenEntry(sceneDef.blobs[stringList.storage.blob_index].path),
					Encoding.Unicode);

				extStream = folder.OpenEntry(sceneDef.blobs[objectsColliderExt.blob_index].path);

				sortedTreeObjects = sceneDef.sorted_tree_obects[0];
				treeReader = new BinaryReader(folder.OpenEntry(sceneDef.blobs[sortedTreeObjects.storage.blob_index].path),
					Encoding.Unicode);

				return true;
			}
			catch (Exception ex)
			{
				Debug.LogError(ex.ToString());
				close();
				return false;
			}
		}

		private bool isOpen()
		{
			return stringsReader != null;
		}

		/// <summary>
		/// Does nothing when stringsReader is null. Otherwise it first cancels the search through
		/// SearchRequest, then drops caches, readers and lookup tables, ignoring errors from each
		/// close.
		/// </summary>
		private void close()
		{
			if (stringsReader == null)
				return;

			try
			{
				// stop search if was started
				SearchRequest = null;

				stringsCache.Clear();
				nodesCache.Clear();
				// close streams
				if(extStream != null)
				{
					try
					{
						extStream.Close();
					}catch{}
				}

				if (stringsReader != null)
				{
					try
					{
						stringsReader.Close();
					}
					catch { }
				}
				stringsReader = null;

				if (treeReader != null)
				{
					try
					{
						treeReader.Close();
					}
					catch { }
				}
				treeReader = null;

				curRoot = null;

				stringList = null;
				sortedTreeObjects = null;

				sceneMap = null;
				levelMap = null;
				categoryMap = null;
			}
			catch (Exception ex)
			{
				Debug.LogError(ex.ToString());
			}
		}

		/// <summary>
		/// Builds the scene tables on first call, mapping lower-case name hash and non-zero unique
		/// id to list index; on duplicates the first occurrence wins. Lookup tries a non-zero
		/// unique id first, then the given hash, then a hash of the lower-cased name, and returns
		/// -1 when nothing matches. If the scene list is missing, the tables remain allocated but
		/// empty, so later calls also find nothing.
		/// </summary>
		private int getSceneIndex(string name, ulong hash_name, ulong unique)
		{
			int index;
			if (sceneMap == null)
			{
				sceneMap = new Dictionary<ulong, int>();
				sceneMapUnique = new Dictionary<ulong, int>();

				var builder = SceneBuilder2.Instance;
				if (builder.sceneDef.db_scenes != null)
				{
					int count = builder.sceneDef.db_scenes.Count;
					for (int i = 0; i < count; i++)
					{
						var dbScene = builder.sceneDef.db_scenes[i];
						if (!string.IsNullOrEmpty(dbScene.name))
						{
							ulong currentHashName = Hash.Long(dbScene.name.ToLowerInvariant());
							if (!sceneMap.ContainsKey(currentHashName))
								sceneMap.Add(currentHashName, i);
						}

						if (dbScene.unique_id != 0)
							if (!sceneMapUnique.ContainsKey(dbScene.unique_id))
								sceneMapUnique.Add(dbScene.unique_id, i);
					}
				}
				else
					return -1;
			}

			int indexById;
			if (unique != 0)
				if (sceneMapUnique.TryGetValue(unique, out indexById))
					return indexById;

			if (hash_name == 0)
			{
				if (string.IsNullOrEmpty(name))
					return -1;

				hash_name = Hash.Long(name.ToLowerInvariant());
			}

			if (sceneMap.TryGetValue(hash_name, out index))
				return index;
			else
				return -1;
		}

		/// <summary>
		/// Same scheme as getSceneIndex for levels, without unique ids.
		/// </summary>
		private int getLevelIndex(string name, ulong hash_name)
		{
			int index;
			if (levelMap == null)
			{
				levelMap = new Dictionary<ulong, int>();

				var builder = SceneBuilder2.Instance;
				if (builder.sceneDef.levels != null)
				{
					int count = builder.sceneDef.levels.Count;
					for (int i = 0; i < count; i++)
					{
						var level = builder.sceneDef.levels[i];
						if (!string.IsNullOrEmpty(level.name))
						{
							ulong currentHashName = Hash.Long(level.name.ToLowerInvariant());
							if (!levelMap.ContainsKey(currentHashName))
								levelMap.Add(currentHashName, i);
						}
					}
				}
				else
					return -1;
			}

			if (hash_name == 0)
			{
				if (string.IsNullOrEmpty(name))
					return -1;

				hash_name = Hash.Long(name.ToLowerInvariant());
			}

			if (levelMap.TryGetValue(hash_name, out index))
				return index;
			else
				return -1;
		}

		/// <summary>
		/// Same scheme for semantic type names, which are plain strings.
		/// </summary>
		private int getCategoryIndex(string name, ulong hash_name)
		{
			int index;
			if (categoryMap == null)
			{
				categoryMap = new Dictionary<ulong, int>();

				var builder = SceneBuilder2.Instance;
				if (builder.sceneDef.semanticTypes != null)
				{
					int count = builder.sceneDef.semanticTypes.Count;
					for (int i = 0; i < count; i++)
					{
						var semanticType = builder.sceneDef.semanticTypes[i];
						if (!string.IsNullOrEmpty(semanticType))
						{
							ulong currentHashName = Hash.Long(semanticType.ToLowerInvariant());
							if (!categoryMap.ContainsKey(currentHashName))
								categoryMap.Add(currentHashName, i);
						}
					}
				}
				else
					return -1;
			}

			if (hash_name == 0)
			{
				if (string.IsNullOrEmpty(name))
					return -1;

				hash_name = Hash.Long(name.ToLowerInvariant());
			}

			if (categoryMap.TryGetValue(hash_name, out index))
				return index;
			else
				return -1;
		}

		/// <summary>
		/// Linear scan of all object colliders for the given unique id, compared as long. GetNodeId
		/// uses the resulting position as a tree index.
		/// </summary>
		private int getObjectIndex(ulong unique)
		{
			var list = SceneBuilder2.Instance.GetAllObjectColliders();
			for (int i = 0; i < list.Count; i++)
				if (list[i].unique_evvirel_id == (long)unique)
					return i;

			return -1;
		}

		/// <summary>
		/// Resolves a node from a name, name hash or unique id. A group id holds only the matched
		/// index, while an object takes the id of the node read from the tree. When nothing
		/// matches, it returns false with NodeId.InvalidRoot.
		/// </summary>
		public bool GetNodeId(NodeTypeEnum NodeType, string name,
			ulong hash_name, ulong unique, out NodeId id)
		{
			switch (NodeType)
			{
			case NodeTypeEnum.Scene:
				id = NodeId.CreateGroup(getSceneIndex(name, hash_name, unique), -1, -1, -1, -1);
				return id.SceneId >= 0;

			case NodeTypeEnum.Level:
				id = NodeId.CreateGroup(-1, getLevelIndex(name, hash_name), -1, -1, -1);
				return id.LevelId >= 0;

			case NodeTypeEnum.Category:
				id = NodeId.CreateGroup(-1, -1, getCategoryIndex(name, hash_name), -1, -1);
				return id.CategoryId >= 0;

			case NodeTypeEnum.Object:
				{
					int index = getObjectIndex(unique);
					if (index >= 0)
					{
						var node = GetSceneNode(index);
						if (node != null)
						{
							id = node.Id;
							return true;
						}
					}
				}
				break;
			}

			id = NodeId.InvalidRoot;
			return false;
		}

		/// <summary>
		/// Like the overload above but starting from a list index, which is checked against the
		/// length of the matching scene-definition list. A negative or out-of-range index gives
		/// false and InvalidRoot.
		/// </summary>
		public bool GetNodeId(NodeTypeEnum NodeType, int index, out NodeId id)
		{
			if (index >= 0)
			{
				var builder = SceneBuilder2.Instance;
				if (builder != null && builder.sceneDef != null)
				{
					switch (NodeType)
					{
					case NodeTypeEnum.Scene:
						if (builder.sceneDef.db_scenes != null)
							if (index < builder.sceneDef.db_scenes.Count)
							{
								id = NodeId.CreateGroup(index, -1, -1, -1, -1);
								return id.SceneId >= 0;
							}
						break;

					case NodeTypeEnum.Level:
						if (builder.sceneDef.levels != null)
							if (index < builder.sceneDef.levels.Count)
							{
								id = NodeId.CreateGroup(-1, index, -1, -1, -1);
								return id.LevelId >= 0;
							}
						break;

					case NodeTypeEnum.Category:
						if (builder.sceneDef.semanticTypes != null)
							if (index < builder.sceneDef.semanticTypes.Count)
							{
								id = NodeId.CreateGroup(-1, -1, index, -1, -1);
								return id.CategoryId >= 0;
							}
						break;

					case NodeTypeEnum.Object:
						{
							var list = builder.GetAllObjectColliders();
							if (list != null && index >= 0 && index < list.Count)
							{
								var node = GetSceneNode(index);
								if (node != null)
								{
									id = node.Id;
									return true;
								}
							}
						}
						break;
					}
				}
			}

			id = NodeId.InvalidRoot;
			return false;
		}

		/// <summary>
		/// Hash of the lower-cased name for scene, level and category ids, matching the keys of the
		/// lookup tables. Other node types or a missing list give 0.
		/// </summary>
		public ulong GetNodeHash(NodeId id)
		{
			string name = null;
			switch (id.NodeType)
			{
			case NodeTypeEnum.Scene:
				if (SceneBuilder2.Instance.sceneDef.db_scenes != null)
					name = SceneBuilder2.Instance.sceneDef.db_scenes[id.SceneId].name;
				break;

			case NodeTypeEnum.Level:
				if (SceneBuilder2.Instance.sceneDef.levels != null)
					name = SceneBuilder2.Instance.sceneDef.levels[id.LevelId].name;
				break;

			case NodeTypeEnum.Category:
				if (SceneBuilder2.Instance.sceneDef.semanticTypes != null)
					name = SceneBuilder2.Instance.sceneDef.semanticTypes[id.CategoryId];
				break;
			}

			if (name != null)
				return Hash.Long(name.ToLowerInvariant());
			else
				return 0;
		}

		/// <summary>
		/// Unique id of a scene, or of an object found by Id.Index in the collider list; 0 when
		/// there is none.
		/// </summary>
		public ulong GetNodeUnique(NodeId id)
		{
			switch (id.NodeType)
			{
			case NodeTypeEnum.Scene:
				if (SceneBuilder2.Instance.sceneDef.db_scenes != null)
					return SceneBuilder2.Instance.sceneDef.db_scenes[id.SceneId].unique_id;
				break;

			case NodeTypeEnum.Object:
				{
					var list = SceneBuilder2.Instance.GetAllObjectColliders();
					var index = id.Index;
					if (list != null && index >= 0 && index < list.Count)
						return (ulong)list[index].unique_evvirel_id;
				}
				break;
			}
			return 0;
		}

		/// <summary>
		/// Returns -1 for other node types or a missing list.
		/// </summary>
		public int GetNodeIndex(NodeId id)
		{
			int index = -1;
			switch (id.NodeType)
			{
			case NodeTypeEnum.Scene:
				if (SceneBuilder2.Instance.sceneDef.db_scenes != null)
					index = id.SceneId;
				break;

			case NodeTypeEnum.Level:
				if (SceneBuilder2.Instance.sceneDef.levels != null)
					index = id.LevelId;
				break;

			case NodeTypeEnum.Category:
				if (SceneBuilder2.Instance.sceneDef.semanticTypes != null)
					index = id.CategoryId;
				break;

			case NodeTypeEnum.Object:
				index = id.ObjectId;
				break;
			}

			return index;
		}

		/// <summary>
		/// Single shared instance; the search worker reaches the loader's state through it.
		/// </summary>
		private static HierarchyLoader instance = new HierarchyLoader();
		private HierarchyLoader() { }
		public static HierarchyLoader Instance { get { return instance; } }

		public StringBuilder logBuffer = new StringBuilder();

		/// <summary>
		/// Setting the same value again does nothing. Any other value cancels the current search
		/// and empties SearchResult under searchLock. A non-empty value then starts a new search
		/// over curRoot if the loader is open. The request is recorded only when that search opens,
		/// so a failed open leaves SearchRequest null.
		/// </summary>
		public string SearchRequest
		{
			get { return searchRequest; }
			set
			{
				if (string.Equals(searchRequest, value))
					return;

				lock (searchLock)
				{
					search = null;
					searchRequest = null;

					lock (SearchResult)
					{
						SearchResult.Clear();
					}
				}

				if (!string.IsNullOrEmpty(value))
				{
					if (isOpen())
					{
						var newSearch = new Search();
						if (newSearch.open(curRoot, value))
						{
							search = newSearch;
							searchRequest = value;
							search.start();
						}
					}
				}
			}
		}

		public bool SearchInProgress { get { return search != null; } }

		/// <summary>
		/// The worker clears search when it finishes but keeps the request, so this is true once a
		/// started request has run to its end.
		/// </summary>
		public bool SearchIsEnded { get { return search == null && !string.IsNullOrEmpty(SearchRequest); } }

		/// <summary>
		/// Holds tree node indices for a category search, or each matching child's Id.Index for an
		/// in-memory root. Lock it when reading, because the worker appends from another thread.
		/// </summary>
		public List<int> SearchResult = new List<int>();

		/// <summary>
		/// Turns one SearchResult entry back into a node. For an in-memory root it is a child
		/// checked against the child count; otherwise it is a tree node read from the file.
		/// </summary>
		public SceneNode GetSearchResult(int searchIndex)
		{
			if(curRoot is GroupNodeMem)
			{
				if (searchIndex >= curRoot.ChildrenCount || searchIndex < 0)
					return null;

				return (curRoot as GroupNodeMem).GetChildByNodeIndex(searchIndex) as SceneNode;
			}
			else
				return GetSceneNode(searchIndex);
		}

		private object searchLock = new object();
		private string searchRequest;
		private Search search;
		/// <summary>
		/// One search run over a snapshot of the loader's string-list and tree definitions, with
		/// its own readers so the loader's stream positions stay untouched. It counts as current
		/// only while loader.search refers to it. Each result is added under searchLock after that
		/// check, so a replaced search adds nothing more.
		/// </summary>
		private class Search
		{
			SceneNode root;
			string request;

			BinaryReader stringsReader;
			BinaryReader treeReader;

			StringListDef stringList;
			SortedTreeObjectsDef sortedTreeObjects;

			int curIndex;
			char[] buffer = new char[128];

			/// <summary>
			/// Case-insensitive search for request, which open has already lower-cased, in the
			/// first n chars of buffer. Only start positions up to n minus the request length are
			/// tried; for example, n = 5 with a 3-char request tries positions 0 to 2.
			/// </summary>
			private int indexOf(int n)
			{
				n -= request.Length;
				if (n < 0)
					return -1;

				for (int i = 0; i <= n; i++)
				{
					if (char.ToLowerInvariant(buffer[i]) == request[0])
					{
						var eq = true;
						for (int j = 1; j < request.Length; j++)
							if (char.ToLowerInvariant(buffer[i + j]) != request[j])
							{
								eq = false;
								break;
							}
						if (eq)
							return i;
					}
				}
				return -1;
			}

			/// <summary>
			/// Takes the curIndex-th entry of the sorted index list and locates that node's record
			/// with the same 12/32-byte layout as createSceneNode. The name is matched from the
			/// loader's string cache when present, and otherwise read straight from the string blob
			/// into buffer. Returns false to end the loop on an out-of-range node index or once
			/// this search is no longer current.
			/// </summary>
			private bool step()
			{
				treeReader.BaseStream.Position = sortedTreeObjects.storage.offset +
					(sortedTreeObjects.sorted_list_offset_div4 + curIndex) * 4;
				int node_index = treeReader.ReadInt32();

				long colliders_size = 12;
				long size = 32;

				long offset = sortedTreeObjects.storage.offset;
				if (node_index < 0 ||
					node_index >= sortedTreeObjects.colliders_count + sortedTreeObjects.group_nodes_count)
					return false;

				if (node_index < sortedTreeObjects.colliders_count)
					offset += node_index * colliders_size;
				else
					offset += (sortedTreeObjects.colliders_count) * colliders_size +
						(node_index - sortedTreeObjects.colliders_count) * size;

				// Both record kinds start with parent index and then name offset, so +4 reaches
				// the name offset in either.
				treeReader.BaseStream.Position = offset + 4;
				uint name_string_list_offset_div4 = treeReader.ReadUInt32();

				var loader = HierarchyLoader.Instance;

				string name = loader.tryGetString(name_string_list_offset_div4);
				
				bool was = false;

				if (!string.IsNullOrEmpty(name))
				{
					was = name.IndexOf(request, StringComparison.OrdinalIgnoreCase) >= 0;
				}
				else
				{
					offset = stringList.storage.offset + name_string_list_offset_div4 * 4;
					stringsReader.BaseStream.Position = offset;
					int lenght = stringsReader.ReadInt32();

					if (lenght > 0)
					{
						int charsCount = lenght / 2;
						// The buffer only grows, so a long name is read whole.
						if (buffer.Length < charsCount)
							buffer = new char[charsCount];

						stringsReader.Read(buffer, 0, charsCount);

						was = indexOf(charsCount) >= 0;
					}
				}

				if (was)
					lock (loader.searchLock)
					{
						if (this == loader.search)
						{
							lock(loader.SearchResult)
							{
								loader.SearchResult.Add(node_index);
							}
						}
					}

				return this == loader.search;
			}

			/// <summary>
			/// For an in-memory root, only the titles of its direct children are matched. For a
			/// category tree, the sorted list is walked until all_nodes_count or until step stops.
			/// Exceptions are logged, and in either case the readers are closed and the loader's
			/// search is cleared.
			/// </summary>
			void loop()
			{
				try
				{
					if (root is GroupNodeMem)
					{// by scene, level

						var loader = HierarchyLoader.Instance;
						for (int i = 0; i < root.ChildrenCount; i++)
						{
							var child = root.GetChild(i) as SceneNode;
							if (child.Title.IndexOf(request, StringComparison.OrdinalIgnoreCase) >= 0)
								lock (loader.searchLock)
								{
									if (this == loader.search)
									{
										lock (loader.SearchResult)
										{
											loader.SearchResult.Add(child.Id.Index);
										}
									}
								}
						}
					}
					else
					{// by category
						while (curIndex < sortedTreeObjects.all_nodes_count)
						{
							if (!step())
								break;
							curIndex++;
						}
					}
				}
				catch (Exception ex)
				{
					Log.Write(ex.ToString());
				}

				close(true);
			}

			/// <summary>
			/// Runs loop on a thread-pool thread; open must have succeeded first.
			/// </summary>
			public void start()
			{
				ThreadPool.QueueUserWorkItem((_state) => 
				{
					loop();
				});
			}

			/// <summary>
			/// Copies the loader's current definitions and opens its own readers on the same blob
			/// entries. On failure it closes them with false, leaving loader.search alone, because
			/// this search was never made current.
			/// </summary>
			public bool open(SceneNode root, string request)
			{
				try
				{
					this.root = root;
					this.request = request.ToLowerInvariant();

					var loader = HierarchyLoader.Instance;
					stringList = loader.stringList;
					sortedTreeObjects = loader.sortedTreeObjects;

					var folder = SceneBuilder2.Instance.storage as FolderStorage;
					var sceneDef = SceneBuilder2.Instance.sceneDef;

					stringsReader = new BinaryReader(folder.OpenEntry(sceneDef.blobs[stringList.storage.blob_index].path),
						Encoding.Unicode);

					treeReader = new BinaryReader(folder.OpenEntry(sceneDef.blobs[sortedTreeObjects.storage.blob_index].path),
						Encoding.Unicode);

					curIndex = 0;
				}
				catch (Exception ex)
				{
					Debug.LogError(ex.ToString());
					close(false);
					return false;
				}

				return true;
			}

			/// <summary>
			/// The worker passes true so that loader.search is also cleared if it still refers to
			/// this search, which ends SearchInProgress.
			/// </summary>
			private void close(bool isWorkThread = true)
			{
				if (stringsReader != null)
				{
					try
					{
						stringsReader.Close();
					}
					catch { }
				}
				stringsReader = null;

				if (treeReader != null)
				{
					try
					{
						treeReader.Close();
					}
					catch { }
				}
				treeReader = null;

				if (isWorkThread)
				{
					var loader = HierarchyLoader.Instance;
					lock (loader.searchLock)
					{
						if (loader.search == this)
							loader.search = null;
					}
				}
			}
		}
	}
}
