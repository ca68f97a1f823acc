/*
 * Converts a scene definition older than version 1.2 that has colliders into a newer layout,
 * writing everything into one new blob entry. prepare44 writes three things in order: a
 * length-prefixed extension record for each collider, a deduplicated, 4-byte-aligned UTF-16 string
 * list, and a tree that groups colliders under Root, Category and Family nodes. The tree helpers
 * share state through fields: blobWriter, strings, colliders, nodes, limb and limbType. They must
 * run after the string list is complete, because makeTree looks up every node name in strings. On
 * success the new structures replace sceneDef.objectsCollider and the entry is appended to
 * sceneDef.blobs; on failure an error ResultInfo is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using vim;
using System.IO;
using SilentOrbit.ProtocolBuffers;
using ralveto;

namespace amazon.lib
{
	public class ViewerScene44
	{
		SceneDef sceneDef;

		/// <summary>
		/// Open only inside prepare44's using block; every helper that writes must be called from
		/// there.
		/// </summary>
		BinaryWriter blobWriter;
		/// <summary>
		/// Maps each string to its single record, so a repeated string is written once and shares
		/// an offset.
		/// </summary>
		Dictionary<string, StringBlobRecord> strings = new Dictionary<string, StringBlobRecord>(); 
		StringListDef stringList;
		/// <summary>
		/// Gives each distinct family name a sequential index that matches its position in familes.
		/// </summary>
		Dictionary<string, int> familesMap = new Dictionary<string, int>();
		List<string> familes;
		List<ObjectCollider> colliders;
		/// <summary>
		/// Collider nodes come first, numbered by collider index; group nodes created by createNode
		/// are appended after them.
		/// </summary>
		List<Node> nodes;
		/// <summary>
		/// Next node number handed to a created group node; fillColliderNodes sets it to
		/// colliders.Count.
		/// </summary>
		int node_index;
		/// <summary>
		/// Cache of the most recent node at each tree level, indexed the same way as limbType, so
		/// consecutive sorted colliders can reuse their group nodes.
		/// </summary>
		List<Node> limb;
		List<NodeType> limbType;

		enum NodeType {
			Collider,
			Family,
			Level,
			Category,
			Scene,
			Root,
		};

		class StringBlobRecord
		{
			/// <summary>
			/// Offset from the start of the string list, in 4-byte units; the byte length excludes
			/// the length prefix and the padding.
			/// </summary>
			public uint offset_div_4;
			public uint len_bytes;
		}

		class ObjectCollider
		{
			public ObjectColliderDef def;
			public int family_index;

			/// <summary>
			/// Collider and Root fall through to 0, so every Root node gets index_in_type 0.
			/// </summary>
			public int indexInType(NodeType nodeType)
			{
				switch (nodeType)
				{
					case NodeType.Family: return family_index;
					case NodeType.Level: return def.level_index;
					case NodeType.Category: return def.semanticType;
					case NodeType.Scene: return def.descriptor_index;
				}
				return 0;
			}
		}

		class Node
		{
			public NodeType nodeType;
			/// <summary>
			/// index is the node's number in the written tree, while index_in_type indexes the
			/// table for its type: colliders, familes, levels, semanticTypes or db_scenes.
			/// </summary>
			public int index;
			public Node parent;
			public List<Node> children;
			public int index_in_type;
			
		}

		
		/// <summary>
		/// Each record is a uint32 byte length, then the UTF-16 characters (two bytes per char from
		/// the Unicode writer), then zero padding.
		/// </summary>
		uint addString(string str)
		{
			StringBlobRecord record;
			if (!strings.TryGetValue(str, out record))
			{
				record = new StringBlobRecord();
				strings.Add(str, record);
				// Relative to the string list start; since every earlier record ends 4-aligned,
				// the division by 4 is exact.
				long offset = blobWriter.Seek(0, SeekOrigin.Current) - stringList.storage.offset;
				record.offset_div_4 = (uint)(offset / 4);
				record.len_bytes = (uint)(str.Length*2);

				blobWriter.Write(record.len_bytes);
				blobWriter.Write(str.ToCharArray());
				// Padding is 2 bytes when the byte length leaves a remainder of 2, otherwise 4, so
				// a record always ends aligned with at least two zero bytes. For example, "abc"
				// takes 4+6+2=12 bytes and "ab" takes 4+4+4=12.
				if ((record.len_bytes + 2) % 4 == 0)
				{
					blobWriter.Write((UInt16)0);
				}
				else
				{
					blobWriter.Write((UInt32)0);
				}
			}
			return record.offset_div_4;
		}

		int addFamily(string str)
		{
			int index;
			if (! familesMap.TryGetValue(str, out index))
			{
				index = familesMap.Count;
				familesMap.Add(str, index);
				familes.Add(str);
			}
			return index;
		}

		/// <summary>
		/// Orders collider nodes level by level along limbType, comparing names, so that colliders
		/// sharing a category and family become adjacent for getParent.
		/// </summary>
		int compareColliderNodes(Node node0, Node node1)
		{

			ObjectCollider collider0 = colliders[node0.index_in_type];
			ObjectCollider collider1 = colliders[node1.index_in_type];
			// Starts at 1 to skip the Root level, which every collider shares.
			for (int i = 1; i < limbType.Count; i++ )
			{
				int res = 0;
				switch(limbType[i])
				{
					case NodeType.Collider: // name
						res = String.Compare(collider0.def.name, collider1.def.name);
						break;
					case NodeType.Family:
						res = String.Compare(collider0.def.family_name, collider1.def.family_name);
						break;
					case NodeType.Level:
					{
						if (sceneDef.levels != null)
						{
							int l0 = collider0.def.level_index;
							int l1 = collider1.def.level_index;
							// An index out of range or negative leaves res at 0, so the comparison
							// moves on to the next level.
							if (l0 >= 0 && l1 >= 0 && l0 < sceneDef.levels.Count && l1 < sceneDef.levels.Count)
							{
								res = String.Compare(sceneDef.levels[l0].name, sceneDef.levels[l1].name);
							}
						}
					}
						break;
					case NodeType.Category:
					{
						if (sceneDef.semanticTypes != null)
						{
							int c0 = collider0.def.semanticType;
							int c1 = collider1.def.semanticType;
							if (c0 >= 0 && c1 >= 0 && c0 < sceneDef.semanticTypes.Count && c1 < sceneDef.semanticTypes.Count)
							{
								res = String.Compare(sceneDef.semanticTypes[c0], sceneDef.semanticTypes[c1]);
							}
						}
					}
						break;
					case NodeType.Scene:
					{
						if (sceneDef.db_scenes != null)
						{
							int s0 = collider0.def.descriptor_index;
							int s1 = collider1.def.descriptor_index;
							if (s0 >= 0 && s1 >= 0 && s0 < sceneDef.db_scenes.Count && s1 < sceneDef.db_scenes.Count)
							{
								res = String.Compare(sceneDef.db_scenes[s0].name, sceneDef.db_scenes[s1].name);
							}
						}
					}
						break;
					default:
						return 0;
				}
				if (res != 0)
				{
					return res;
				}
			}
			// Colliders whose names match at every level keep collider-index order.
			return node0.index_in_type - node1.index_in_type;
		}

		string getNodeName(Node node)
		{
			// A negative index, an out-of-range level, category or scene index, and Root nodes all
			// give an empty string; addString registers the empty string first, so the strings
			// lookups in makeTree find it.
			if (node.index_in_type >= 0)
			{
				switch (node.nodeType)
				{
					case NodeType.Collider:
						{
							ObjectCollider collider = colliders[node.index_in_type];
							return collider.def.name;
						}
					case NodeType.Family:
						return familes[node.index_in_type];
					case NodeType.Level:
						if (sceneDef.levels != null && node.index_in_type < sceneDef.levels.Count)
						{
							return sceneDef.levels[node.index_in_type].name;
						}
						break;
					case NodeType.Category:
						if (sceneDef.semanticTypes != null && node.index_in_type < sceneDef.semanticTypes.Count)
						{
							return sceneDef.semanticTypes[node.index_in_type];
						}

						break;
					case NodeType.Scene:
						if (sceneDef.db_scenes != null && node.index_in_type < sceneDef.db_scenes.Count)
						{
							return sceneDef.db_scenes[node.index_in_type].name;
						}
						break;
				}
			}
			return String.Empty;
		}

		/// <summary>
		/// Orders every node by name, then by a higher nodeType value first, then by a higher index
		/// first, so the comparison never reports two distinct nodes as equal.
		/// </summary>
		int compareNodes(Node node0, Node node1)
		{
			int res = String.Compare(getNodeName(node0), getNodeName(node1));
			if (res == 0)
			{
				res = node1.nodeType - node0.nodeType;
			}

			if (res == 0)
			{
				res = node1.index - node0.index;
			}
			return res;
		}

		Node createNode(ObjectCollider collider, NodeType nodeType)
		{
			Node node = new Node();
			// Post-increments, so group nodes continue numbering after the colliders.
			node.index = node_index++;
			node.nodeType = nodeType;
			node.children = new List<Node>();
			node.index_in_type = collider.indexInType(nodeType);
			nodes.Add(node);
			return node;

		}
		/// <summary>
		/// Walks the cached limb from this level down to level 1, checking that each cached node
		/// matches the collider's index for that level. At level 0 a non-null Root node is enough.
		/// </summary>
		bool checkParent(ObjectCollider collider, int indx_in_limb)
		{
			Node node = limb[indx_in_limb];
			if (node == null)
			{
				return false;
			}
			if (indx_in_limb == 0)
			{
				return true;
			}
			if (node.index_in_type != collider.indexInType(limbType[indx_in_limb]))
			{
				return false;
			}
			return checkParent(collider, indx_in_limb - 1);
		}

		/// <summary>
		/// Reuses the cached node at this level only when it matches the collider and so do all of
		/// its cached ancestors. Otherwise it creates a node, recursively gets or creates the
		/// parent one level up, links the two, and caches the new node. For the first collider this
		/// creates Family, then Category, then Root; the Root node keeps a null parent.
		/// </summary>
		Node getParent(ObjectCollider collider, int indx_in_limb)
		{
			Node node = limb[indx_in_limb];
			
			if (node != null)
			{
				if (node.index_in_type != collider.indexInType(limbType[indx_in_limb])) {
					node = null;
				}
				else if (indx_in_limb > 0 && !checkParent(collider, indx_in_limb - 1))
				{
					node = null;
				}
			}

			if (node == null)
			{
				node = createNode(collider, limbType[indx_in_limb]);
				if (indx_in_limb > 0)
				{
					Node parent = getParent(collider, indx_in_limb - 1);
					node.parent = parent;
					node.parent.children.Add(node);
				}
				limb[indx_in_limb] = node;
			}
			return node;
		}

		/// <summary>
		/// Adds a Collider node for each collider whose family is not "Rooms". For every collider,
		/// Rooms included, it writes a placeholder record made of a parent index, a name offset and
		/// a family index, which makeTree overwrites for the tree members.
		/// </summary>
		void fillColliderNodes()
		{
			nodes.Clear();
			for (int collider_indx = 0; collider_indx < colliders.Count; collider_indx++)
			{
				UInt32 name_string_list_offset_div4 = 0;
				if (colliders[collider_indx].def.family_name != "Rooms")
				{
					nodes.Add(new Node()
					{
						nodeType = NodeType.Collider,
						index = collider_indx,
						index_in_type = collider_indx
					});
				}
				else
				{
					// A Rooms collider stays out of the tree, and its record keeps parent -1 and
					// family -1 but gets its real name offset.
					name_string_list_offset_div4 = strings[colliders[collider_indx].def.name].offset_div_4;
				}

				SortedTreeObjectsDef.ColliderNode colliderNode = new SortedTreeObjectsDef.ColliderNode
				{
					parent_node_index = -1,
					name_string_list_offset_div4 = name_string_list_offset_div4,
					family_index = -1
				};
				blobWriter.Write(colliderNode.parent_node_index);
				blobWriter.Write(colliderNode.name_string_list_offset_div4);
				blobWriter.Write(colliderNode.family_index);
			}
			node_index = colliders.Count;
		}


		/// <summary>
		/// Writes the tree into the blob at the current position in this order: collider records,
		/// group node records, children index lists, and a list of every node index sorted by
		/// compareNodes. All offsets stored in the records are relative to storage.offset.
		/// </summary>
		SortedTreeObjectsDef makeTree(SortedTreeObjectsDef.TreeType tree_type)
		{
			SortedTreeObjectsDef sorted_tree_object = new SortedTreeObjectsDef();
			sorted_tree_object.tree_type = tree_type;
			sorted_tree_object.storage = new StorageDef
			{
				format = StorageDef.Format.Binary,
				offset = blobWriter.Seek(0, SeekOrigin.Current),
				blob_index = sceneDef.blobs.Count()
			};

			fillColliderNodes();
			// End of the collider records; the group node records start here.
			long group_offset = blobWriter.Seek(0, SeekOrigin.Current);
			// The collider nodes must be sorted before getParent runs, because limb reuse only
			// merges groups for adjacent colliders.
			nodes.Sort(compareColliderNodes);

			// The second-to-last level, Family with the current limbType, which is the direct
			// parent of each collider node.
			int root_node_limb_index = limbType.Count - 2;
			// Number of collider nodes, taken before getParent appends the group nodes.
			int group_nodes_count = nodes.Count;
			
			for (int i = 0; i < group_nodes_count; i++)
			{
				Node node = nodes[i];
				ObjectCollider collider = colliders[node.index_in_type];
				node.parent = getParent(collider, root_node_limb_index);
				node.parent.children.Add(node);
			}


			for (int i = 0; i < group_nodes_count; i++)
			{
				Node node = nodes[i];
				SortedTreeObjectsDef.ColliderNode colliderNode = new SortedTreeObjectsDef.ColliderNode
				{
					parent_node_index = node.parent.index,
					name_string_list_offset_div4 = strings[getNodeName(node)].offset_div_4,
					family_index = colliders[node.index_in_type].family_index
				};

				
				// Each collider record is 12 bytes, placed at index_in_type*12; for example,
				// collider 5 starts 60 bytes after storage.offset.
				long offset = sorted_tree_object.storage.offset + node.index_in_type * 3 * 4;
				// Flushes before moving the stream so buffered bytes land at their intended
				// positions.
				blobWriter.Flush();
				blobWriter.BaseStream.Position = offset;
				blobWriter.Write(colliderNode.parent_node_index);
				blobWriter.Write(colliderNode.name_string_list_offset_div4);
				blobWriter.Write(colliderNode.family_index);
			}
			blobWriter.Flush();
			// Returns the stream to the end of the collider records after the in-place rewrites.
			blobWriter.BaseStream.Position = group_offset;

			sorted_tree_object.colliders_count      = colliders.Count;
			// Counts only the created group nodes, the ones past the collider nodes.
			sorted_tree_object.group_nodes_count    = nodes.Count - group_nodes_count;
			sorted_tree_object.all_nodes_count      = nodes.Count;
			if(nodes.Count > 0)
			{
				// limb[0] holds the single Root node created for the first collider; when every
				// collider is a Rooms collider, nodes is empty and the index becomes -1.
				sorted_tree_object.root_node_index      = limb[0].index;
			}
			else
			{
				sorted_tree_object.root_node_index = -1;
			}
			if (nodes.Count > 0)
			{
				// The children lists start right after the group records, which are 32 bytes each.
				// For example, 10 collider records (120 bytes) plus 3 group nodes put them at 216,
				// so the first childrens_offset_div4 is 54.
				long children_offset = group_offset - sorted_tree_object.storage.offset + sorted_tree_object.group_nodes_count * 8 * 4;
				for (int i = group_nodes_count; i < nodes.Count; i++)
				{
					Node node = nodes[i];
					SortedTreeObjectsDef.Node node_record = new SortedTreeObjectsDef.Node
					{
						parent_node_index = node.parent != null?node.parent.index:-1,
						name_string_list_offset_div4 = strings[getNodeName(node)].offset_div_4,
						category_index = -1,
						family_index = -1,
						level_index = -1,
						scene_index = -1
					};

					// Climbs the ancestors up to Root, copying each ancestor's own index into the
					// matching field; a Family node gets its category from its parent, and the
					// Root record keeps every field at -1.
					Node current = node;
					while (current.nodeType != NodeType.Root)
					{
						switch (current.nodeType)
						{
							case NodeType.Category: node_record.category_index = current.index_in_type; break;
							case NodeType.Family: node_record.family_index = current.index_in_type; break;
							case NodeType.Level: node_record.level_index = current.index_in_type; break;
							case NodeType.Scene: node_record.scene_index = current.index_in_type; break;
						}
						current = current.parent;
					}
					node_record.childrens_count = node.children.Count();
					node_record.childrens_offset_div4 = (uint)(children_offset/ 4);
					

					blobWriter.Write(node_record.parent_node_index);          
					blobWriter.Write(node_record.name_string_list_offset_div4);          
					blobWriter.Write(node_record.scene_index);          
					blobWriter.Write(node_record.level_index);          
					blobWriter.Write(node_record.category_index);          
					blobWriter.Write(node_record.family_index);          
					blobWriter.Write(node_record.childrens_count);          
					blobWriter.Write(node_record.childrens_offset_div4);


					// Each child is one 4-byte index, so the next node's list begins right after
					// this one; the loop below writes the lists in the same order.
					children_offset += node_record.childrens_count * 4;
				}

	         
				for (int i = group_nodes_count; i < nodes.Count; i++)
				{
					Node node = nodes[i]; 
					foreach (Node child in node.children)
					{
						blobWriter.Write(child.index);
					}
				}

				// Re-sorts all nodes, colliders and groups together, after the children lists are
				// written, so the earlier node positions were not affected.
				nodes.Sort(compareNodes);
				sorted_tree_object.sorted_list_offset_div4 = (UInt32)(children_offset / 4);
				for (int i = 0; i < nodes.Count; i++)
				{
					Node node = nodes[i];
					blobWriter.Write(node.index);
				}

			}

			blobWriter.Flush();
			sorted_tree_object.storage.lenght = blobWriter.Seek(0, SeekOrigin.Current) - sorted_tree_object.storage.offset;
			return sorted_tree_object;
		}




		/// <summary>
		/// Returns Ok without changes when the scene is already version 1.2 or later, or when it
		/// has no colliders.
		/// </summary>
		public ResultInfo prepare44(ralveto.Project project44, FolderStorage storage)
		{
			ResultInfo res = ResultInfo.Ok;
			ralveto.Project current_project = project44;

			sceneDef = storage.sceneDef;
			if (sceneDef.major_version == 1 && sceneDef.minor_version >= 2)
			{
				return res;
			}

			if (sceneDef.objectsCollider == null || sceneDef.objectsCollider.Count == 0)
			{
				return res;
			}

			using (new ralveto.Utils.LogStopwatch("Convert Viewer Scene to 4.4"))
			{
				try
				{
					// A new unique name for the blob entry that holds every structure written
					// below.
					string entryName = Guid.NewGuid().ToString();
					List<ObjectColliderDef44> objectsCollider44 = new List<ObjectColliderDef44>(sceneDef.objectsCollider.Count);

					StorageDef objectsColliderExt = new StorageDef();
					List<SortedTreeObjectsDef> sorted_tree_objects = new List<SortedTreeObjectsDef>();
					
					stringList = new StringListDef();
					using (blobWriter = new BinaryWriter(storage.CreateEntry(entryName), Encoding.Unicode))
					{
						//write object collider ext
						objectsColliderExt.offset = blobWriter.BaseStream.Position;
						// The blob index equals the count before sceneDef.blobs.Add runs at the
						// end, so it points to this entry.
						objectsColliderExt.blob_index = sceneDef.blobs.Count();
						for (int i = 0; i < sceneDef.objectsCollider.Count; ++i)
						{
							ObjectColliderDef collider = sceneDef.objectsCollider[i];
							ObjectColliderDef44 coll44 = new ObjectColliderDef44
							{
								objectType = collider.objectType,

								collider_index = collider.collider_index,

								rotation = collider.rotation,
								position = collider.position,
								scale = collider.scale,

								db_scene_index = collider.DB_SceneIndex,
								level_index = collider.level_index,
								semanticType_index = collider.semanticType,
								phase_created_index = collider.phase_created_index,
								phase_demolished_index = collider.phase_demolished_index,

								evvirel_id = collider.evvirel_id,
								
								discipline = collider.discipline,

								unique_evvirel_id = collider.unique_evvirel_id,

								ext_offset_div4 = (uint)((blobWriter.BaseStream.Position - objectsColliderExt.offset) / 4)
							};
							// -1 unless the first baked mesh info points at a valid object, in
							// which case that object's scene_index is used.
							coll44.scene_index = -1;

							if (collider.baked_mesh_info != null && collider.baked_mesh_info.Count > 0)
							{
								BakedMeshInfo bmf = collider.baked_mesh_info[0];
								int obj_indx = bmf.object_index;
								if (obj_indx >= 0 && obj_indx < sceneDef.objects.Count)
								{
									ObjectDef obj = sceneDef.objects[obj_indx];
									coll44.scene_index = obj.scene_index;
								}
							}
							objectsCollider44.Add(coll44);
							ObjectColliderDefExt extContent = new ObjectColliderDefExt
							{
								obj_descriptor_index64 = collider.obj_descriptor_index64,
								parent_group_index64 = collider.parent_group_index64,
								authoring_tool_id = collider.authoring_tool_id,
								baked_mesh_info = collider.baked_mesh_info
								
							};

							byte[] data_ext = ObjectColliderDefExt.SerializeToBytes(extContent);
							// The extension is written as a protocol-buffer varint length followed
							// by the serialized bytes.
							ProtocolParser.WriteUInt32(blobWriter.BaseStream, (UInt32)data_ext.Length);
							blobWriter.BaseStream.Write(data_ext, 0, data_ext.Length);

							// Pads to a multiple of 4 from the extension start, so the next
							// collider's ext_offset_div4 divides exactly; a remainder of 3 adds
							// one zero byte.
							long ext_len = blobWriter.BaseStream.Position - objectsColliderExt.offset;
							int rem = (int)(ext_len % 4);
							if (rem != 0)
							{
								while (rem++ < 4)
								{
									blobWriter.BaseStream.WriteByte(0);
								}
							}
						}
						objectsColliderExt.lenght = blobWriter.BaseStream.Position - objectsColliderExt.offset;

						// create string list
						stringList.storage = new StorageDef
						{
							format = StorageDef.Format.Binary,
							offset = blobWriter.Seek(0, SeekOrigin.Current),
							blob_index = sceneDef.blobs.Count()
						};

						// Added first, so the empty string is at offset 0 and serves as the name
						// for Root and any unresolved nodes.
						addString(String.Empty);
						// Scene names
						int countScenes = -1;
						if (sceneDef.db_scenes != null && sceneDef.db_scenes.Count > 0)
						{
							countScenes = sceneDef.db_scenes.Count;
							for (int i = 0; i < sceneDef.db_scenes.Count; i++)
							{
								addString(sceneDef.db_scenes[i].name);
							}
						}

						//setup rooms semantic index
						for (int i = 0; i < sceneDef.objectsCollider.Count; i++)
						{
							// Takes the semantic type of the first Rooms collider found.
							if (sceneDef.objectsCollider[i].family_name == "Rooms")
							{
								sceneDef.roomsIndexInSemanticTypes = sceneDef.objectsCollider[i].semanticType;
								break;
							}
						}

						foreach (string semantic in sceneDef.semanticTypes)
						{
							addString(semantic);
						}

						foreach (LevelDef currLevel in sceneDef.levels)
						{
							addString(currLevel.name);
						}

						 

						// Also sanitizes the source collider definitions in place, and these
						// changes stay even if a later step throws.
						familes = new List<string>();
						colliders = new List<ObjectCollider>(sceneDef.objectsCollider.Count);
						foreach (ObjectColliderDef collider in sceneDef.objectsCollider)
						{
							ObjectCollider c = new ObjectCollider();
							c.def = collider;

							// prevent index out of range errors
							if (collider.descriptor_index < 0)
							{
								collider.descriptor_index = 0;
							}

							// Null names become empty strings, because they are used as Dictionary
							// keys in strings and familesMap, which reject null.
							if (collider.name == null)
							{
								collider.name = string.Empty;
							}

							if (collider.family_name == null)
							{
								collider.family_name = string.Empty;
							}

							c.family_index = addFamily(collider.family_name);

							addString(collider.name);

							addString(collider.family_name);

							colliders.Add(c);
						}


						blobWriter.Flush();
						// The string list has to be complete here, because makeTree only looks
						// strings up and never adds them.
						stringList.storage.lenght = blobWriter.Seek(0, SeekOrigin.Current) - stringList.storage.offset;

						{
							// Create tree
							nodes = new List<Node>(colliders.Count*2);
							// Levels from the root down; makeTree depends on Collider being last
							// and Family being second-to-last.
							limbType = new List<NodeType>() {
								NodeType.Root,
								NodeType.Category,
								NodeType.Family,
								NodeType.Collider,
							};
							// One empty cache slot for each entry in limbType.
							limb = new List<Node>() {null, null, null, null};

							SortedTreeObjectsDef sorted_tree_object = makeTree(SortedTreeObjectsDef.TreeType.Group);
							sorted_tree_objects.Add(sorted_tree_object);

						}
					}


					sceneDef.string_list = stringList;
					sceneDef.sorted_tree_obects = sorted_tree_objects;
					sceneDef.objectsCollider44 = objectsCollider44;
					sceneDef.objectsColliderExt = objectsColliderExt;
					// These fields are replaced only after the writer is closed without an
					// exception; on failure the old colliders stay in sceneDef.
					sceneDef.objectsCollider = null;



					BlobDef entry = new BlobDef
					{
						path = entryName,
						format = BlobDef.Format.Zip
					};
					// Appended last, matching the blob_index values recorded while writing.
					sceneDef.blobs.Add(entry);
				}
				catch (IOException ex)
				{
					Log.Write(ex.ToString());
					// IO failures are reported as DataCorruption, and any other exception below as
					// UnknownError.
					res = new ResultInfo(Result.DataCorruption, ex.Message, ex);
				}
				catch (Exception ex)
				{
					Log.Write(ex.ToString());
					res = new ResultInfo(Result.UnknownError, ex.Message, ex);
				}
			}

			return res;
		}
	}

}
