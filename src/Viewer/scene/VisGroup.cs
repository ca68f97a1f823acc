/*
 * Provides SceneNode types backed either by loaded hierarchy data or by memory. ObjectNode and
 * GroupNode keep offsets and indices into data held by HierarchyLoader, resolving titles, parents
 * and children through it on demand. GroupNodeMem keeps its title, parent and child list directly
 * and can be filled and sorted by title.
 */
using System;
using System.Collections.Generic;

using vim;
using UnityEngine;



namespace scene
{
internal sealed class ObjectNode : SceneNode
{
	public ObjectNode(SortedTreeObjectsDef.ColliderNode node, int index)
	{
		// Scene, level and category come from the collider at the same index, while the family
		// comes from the tree node.
		var o = SceneBuilder2.Instance.GetAllObjectColliders()[index];
		Id = NodeId.CreateObject(o.scene_index, o.level_index, o.semanticType_index, node.family_index, index);
		parent_node_index = node.parent_node_index;
		name_string_list_offset_div4 = node.name_string_list_offset_div4;
	}

	int parent_node_index;
	uint name_string_list_offset_div4;

	public override string Title { get { return HierarchyLoader.Instance.GetString(name_string_list_offset_div4); } }

	public override INode Parent { get { return HierarchyLoader.Instance.GetSceneNode(parent_node_index); } }
}

internal sealed class GroupNode : SceneNode
{
	int parent_node_index;
	uint name_string_list_offset_div4;
	int childrens_count;
	uint childrens_offset_div4;
	int[] childrens;

	public override string Title
	{
		get
		{
			var title = HierarchyLoader.Instance.GetString(name_string_list_offset_div4);
			if (!string.IsNullOrEmpty(title))
			{
				return title;
			}

 			// An empty name falls back to "ALL" for roots and "No family" for families. Other
 			// kinds return the empty or null title unchanged.
 			switch (Id.NodeType) {
 				case NodeTypeEnum.Root: {
 					title = "ALL";
 					break;
 				}
 				case NodeTypeEnum.Family: {
 					title = "No family";
 					break;
 				}
 				default: {
 					break;
 				}
 			}
			return title;
		}
	}

	public override INode Parent { get { return HierarchyLoader.Instance.GetSceneNode(parent_node_index); } }

	public override int ChildrenCount { get { return childrens_count; } }

	/// <summary>
	/// Child indices are read from the loader on first use and then cached. The index argument is
	/// not range-checked here.
	/// </summary>
	public override INode GetChild(int index)
	{
		INode child = null;
		if (childrens_count > 0)
		{
			if (childrens == null)
			{
				childrens = HierarchyLoader.Instance.GetChildren(childrens_count, childrens_offset_div4);
			}
			child = HierarchyLoader.Instance.GetSceneNode(childrens[index]);
		}
		return child;
	}

	public override int IndexOf(INode child)
	{
		int index = -1;
		var node = child as SceneNode;
		if (node != null && childrens_count > 0)
		{
			if (childrens == null)
			{
				childrens = HierarchyLoader.Instance.GetChildren(childrens_count, childrens_offset_div4);
			}
			// Relies on a child's Id.Index matching the value stored in the cached index list.
			// Returns -1 for input that is not a SceneNode, or when there are no children.
			index = Array.IndexOf(childrens, node.Id.Index);
		}
		return index;
	}

	void set(SortedTreeObjectsDef.Node node)
	{
		parent_node_index = node.parent_node_index;
		name_string_list_offset_div4 = node.name_string_list_offset_div4;
		childrens_offset_div4 = node.childrens_offset_div4;

		// Category and family groups report no children even when the data lists some, so the tree
		// stops expanding at those levels.
		switch(Id.NodeType)
		{
		case NodeTypeEnum.Category:
		case NodeTypeEnum.Family:
			childrens_count = 0;
			break;
		default:
			childrens_count = node.childrens_count;
			break;
		}
	}

	public GroupNode(SortedTreeObjectsDef.Node node, int index) 
	{
		Id = NodeId.CreateGroup(node.scene_index, node.level_index, node.category_index, node.family_index, index);
		set(node);
	}

	public GroupNode(TreeTypeEnum treeType, SortedTreeObjectsDef.Node node, int index)
	{
		// Root ids take the caller's index instead of the one derived from the tree type.
		Id = NodeId.CreateRoot(treeType, index);
		set(node);
	}

}

internal sealed class GroupNodeMem : SceneNode
{
	string title;
 	SceneNode parent;
 	List<SceneNode> childs;

	public override string Title { get { return title; } }
 	public override INode Parent { get { return parent; } }
 	public override int ChildrenCount { get { return childs == null ? 0 : childs.Count; } }

 	public override INode GetChild(int index)
 	{
		if (childs == null) return null;
		if (index < 0 || index >= childs.Count) return null;
		return childs[index];
	}

 	public override int IndexOf(INode child)
 	{
		if (childs == null || child == null) return -1;
		for (int i = 0; i < childs.Count; ++i)
		{
			// Compares by Id.Index rather than by reference, so a different node object with the
			// same Index also matches.
			if ((child as SceneNode).Id.Index == childs[i].Id.Index) return i;
		}
		return -1;
	}

 	/// <summary>
 	/// Searches by node Index rather than by position in the list, and does so linearly.
 	/// </summary>
 	public INode GetChildByNodeIndex(int index)
 	{
		if (childs == null) return null;
		// Rejects negative index values before searching.
		if (index < 0) return null;
		for (int i = 0; i < childs.Count; ++i)
		{
			if (index == childs[i].Id.Index) return childs[i];
		}
		return null;
	}


	public void addChild(GroupNodeMem child)
	{
		childs.Add(child);
	}

	public void sortChilds()
	{
		// Orders children by title using culture-sensitive string.Compare, where null titles sort
		// first.
		childs.Sort(compare);
	}

	static int compare (SceneNode node0, SceneNode node1)
	{
		return string.Compare(node0.Title, node1.Title);
	}

	/// <summary>
	/// Leaves the child list null, so this node reports no children.
	/// </summary>
	public GroupNodeMem(NodeId id, string title, SceneNode parent)
	{
		Id = id;
		this.title = title;
		this.parent = parent;
	}

	/// <summary>
	/// Only root nodes start with an empty child list and no parent.
	/// </summary>
	public GroupNodeMem(TreeTypeEnum treeType, string title)
	{
		Id = NodeId.CreateRoot(treeType);
		this.title = title;
		childs = new List<SceneNode>();
	}
}

}
