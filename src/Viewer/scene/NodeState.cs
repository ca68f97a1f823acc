/*
 * Identifies nodes in the scene hierarchy and holds per-node state trees for color and visibility.
 * NodeId packs a tree type plus scene, level, category, family and object indices, with -1 meaning
 * "not set". The deepest field that is set decides the node kind, and equality and hashing compare
 * every field except Index. NodeState builds a tree of states keyed by NodeId, with lookup and
 * removal either by id or by partial index match. NodeColor and NodeVisibility add a color or flag
 * payload, deep cloning and indented dumps.
 */
using System.Collections.Generic;


namespace scene
{

public partial struct NodeId
{
	public TreeTypeEnum TreeType { get; private set; }
	public int SceneId { get; private set; }
	public int LevelId { get; private set; }
	public int CategoryId { get; private set; }
	public int FamilyId { get; private set; }
	public int ObjectId { get; private set; }
	public int Index { get; private set; }

	/// <summary>
	/// Checked from most specific to least. For example, CreateGroup(2, 5) leaves CategoryId at -1,
	/// so the result is Level. With every index at -1 the id is a Root.
	/// </summary>
	public NodeTypeEnum NodeType
	{
		get
		{
			if (ObjectId != -1)
			{
				return NodeTypeEnum.Object;
			}
			else if (FamilyId != -1)
			{
				return NodeTypeEnum.Family;
			}
			else if (CategoryId != -1)
			{
				return NodeTypeEnum.Category;
			}
			else if (LevelId != -1)
			{
				return NodeTypeEnum.Level;
			}
			else if (SceneId != -1)
			{
				return NodeTypeEnum.Scene;
			}
			else
			{
				return NodeTypeEnum.Root;
			}
		}
	}

	/// <summary>
	/// Both roots have every index at -1 and differ only in TreeType, so they compare unequal.
	/// </summary>
	public static NodeId InvalidRoot = NodeId.CreateRoot(TreeTypeEnum.None);
	public static NodeId Root = NodeId.CreateRoot(TreeTypeEnum.Visibility);

	public override string ToString()
	{
		switch (NodeType)
		{
		case NodeTypeEnum.Root:
			if (TreeType != TreeTypeEnum.None)
			{
				return string.Format("Root Id - {0}", TreeType);
			}
			else
			{
				return string.Format("Root Id - InvalidId");
			}
		case NodeTypeEnum.Scene:
			return string.Format("Scene Id - {0}", SceneId);
		case NodeTypeEnum.Level:
			return string.Format("Level Id - {0}", LevelId);
		case NodeTypeEnum.Category:
			return string.Format("Category Id - {0}:{1}:{2}", SceneId, LevelId, CategoryId);
		case NodeTypeEnum.Family:
			return string.Format("Family Id - {0}:{1}:{2}:{3}", SceneId, LevelId, CategoryId, FamilyId);
		case NodeTypeEnum.Object:
			return string.Format("Object Id - {0}:{1}:{2}:{3}", SceneId, LevelId, CategoryId, ObjectId);
		}
		// Reached only if NodeType returns a value that none of the cases above handle.
		return string.Format("Id - {0}:{1}:{2}:{3}", SceneId, LevelId, CategoryId, FamilyId);
	}

	/// <summary>
	/// Index is left out, so two ids with the same fields but different Index values are equal.
	/// </summary>
	static bool equals(NodeId x, NodeId y)
	{
		return x.TreeType == y.TreeType &&
			x.SceneId == y.SceneId &&
			x.LevelId == y.LevelId &&
			x.CategoryId == y.CategoryId &&
			x.FamilyId == y.FamilyId &&
			x.ObjectId == y.ObjectId;
	}

	public override bool Equals(object obj)
	{
		if (obj is NodeId)
		{
			var id = (NodeId)obj;
			return equals(this, id);
		}
		return false;
	}

	/// <summary>
	/// Hashes the same fields that equality compares, so equal ids get equal hashes in
	/// dictionaries and sets.
	/// </summary>
	public override int GetHashCode()
	{
		unchecked
		{
			// Arithmetic wraps instead of throwing. A -1 field simply adds -1 at its step.
			int hash = (int)TreeType;
			hash = hash * 31 + SceneId;
			hash = hash * 31 + LevelId;
			hash = hash * 31 + CategoryId;
			hash = hash * 31 + FamilyId;
			hash = hash * 31 + ObjectId;
			return hash;
		}
	}

	static public bool operator ==(NodeId x, NodeId y)
	{
		return equals(x, y);
	}
	static public bool operator !=(NodeId x, NodeId y)
	{
		return !equals(x, y);
	}



	/// <summary>
	/// Lets the caller choose Index, unlike the overload below.
	/// </summary>
	public static NodeId CreateRoot(TreeTypeEnum treeType, int index)
	{
		return new NodeId {
			TreeType = treeType,
			SceneId = -1,
			LevelId = -1,
			CategoryId = -1,
			FamilyId = -1,
			ObjectId = -1,
			Index = index,
		};
	}

	/// <summary>
	/// Index is derived from the enum value: 0 gives -2 and 1 gives -3. For non-negative enum
	/// values it therefore stays below -1, apart from real node indices.
	/// </summary>
	public static NodeId CreateRoot(TreeTypeEnum TreeType)
	{
		return new NodeId {
			TreeType = TreeType,
			SceneId = -1,
			LevelId = -1,
			CategoryId = -1,
			FamilyId = -1,
			ObjectId = -1,
			Index = -((int)TreeType + 2),
		};
	}


	/// <summary>
	/// ObjectId stays -1, so the node kind follows the deepest group index passed in.
	/// </summary>
	public static NodeId CreateGroup(int sceneId = -1, int levelId = -1, int categoryId = -1, int familyId = -1, int index = -1)
	{
		return new NodeId {
			TreeType = TreeTypeEnum.None,
			SceneId = sceneId,
			LevelId = levelId,
			CategoryId = categoryId,
			FamilyId = familyId,
			ObjectId = -1,
			Index = index,
		};
	}

	/// <summary>
	/// The object index fills both ObjectId and Index, so NodeType is Object whenever index is not
	/// -1.
	/// </summary>
	public static NodeId CreateObject(int sceneId = -1, int levelId = -1, int categoryId = -1, int familyId = -1, int index = -1)
	{
		return new NodeId {
			TreeType = TreeTypeEnum.None,
			SceneId = sceneId,
			LevelId = levelId,
			CategoryId = categoryId,
			FamilyId = familyId,
			ObjectId = index,
			Index = index,
		};
	}
}

//infrastructure for id system

public abstract class NodeState
{
	/// <summary>
	/// Fixed once built, while Children may be replaced or edited by callers.
	/// </summary>
	public readonly NodeId Id;
	public IList<NodeState> Children;

	public NodeState(NodeId id)
	{
		Id = id;
	}

	/// <summary>
	/// Matches through NodeId equality, so Index is ignored. When the match is deeper down, it
	/// returns the direct child whose subtree holds the id, not the deeper node itself.
	/// </summary>
	public NodeState Find(NodeId id)
	{
		if (id.Equals(Id))
		{
			return this;
		}

		if (Children == null)
		{
			return null;
		}

		foreach (var child in Children)
		{
			if(child.Find(id) != null)
			{
				return child;
			}
		}

		return null;
	}

	/// <summary>
	/// Checks only direct children and removes only the first match. Any argument left at -1 acts
	/// as a wildcard; with all four at -1 nothing is removed. FamilyId is not among the criteria.
	/// </summary>
	public bool Remove(int sceneId = -1, int levelId = -1, int categoryId = -1, int objectId = -1)
	{
		if (sceneId == -1 && levelId == -1 && categoryId == -1 && objectId == -1)
		{
			return false;
		}

		if (Children == null)
		{
			return false;
		}

		for (int i = 0; i < Children.Count; i++)
		{
			var child = Children[i];
			var childId = child.Id;

			// The non-short-circuit & evaluates every term, which gives the same result as &&
			// because each term is a plain comparison.
			bool found = (sceneId == -1 || childId.SceneId == sceneId) &
				(levelId == -1 || childId.LevelId == levelId) &
				(categoryId == -1 || childId.CategoryId == categoryId) &
				(objectId == -1 || childId.ObjectId == objectId);

			if (found)
			{
				Children.RemoveAt(i);
				return true;
			}
		}

		return false;
	}


	/// <summary>
	/// Uses the same wildcard matching as Remove but tests this node first, then recurses. A deeper
	/// hit returns the direct child on its path, and with every argument at -1 this node itself
	/// matches.
	/// </summary>
	public NodeState Find(int sceneId = -1, int levelId = -1, int categoryId = -1, int objectId = -1)
	{
		bool found = (sceneId == -1 || Id.SceneId == sceneId) &
			(levelId == -1 || Id.LevelId == levelId) &
			(categoryId == -1 || Id.CategoryId == categoryId) &
			(objectId == -1 || Id.ObjectId == objectId);

		if (found)
		{
			return this;
		}

		if (Children == null)
		{
			return null;
		}

		for (int i = 0; i < Children.Count; i++) 
		{
			var child = Children[i];
			if (child.Find(sceneId, levelId, categoryId, objectId) != null)
			{
				return child;
			}
		}

		return null;
	}

	/// <summary>
	/// The public overload starts at indent 2, and each level adds one more space.
	/// </summary>
	protected abstract string ToString(int indent);

	public override string ToString()
	{
		return ToString(2);
	}

	/// <summary>
	/// Subclasses copy the payload and rebuild the child list recursively, so the copy shares no
	/// lists with the original.
	/// </summary>
	public abstract NodeState Clone();
}


public sealed class NodeColor : NodeState
{
	/// <summary>
	/// All-zero color with zero alpha, used as the default for new nodes.
	/// </summary>
	static public UnityEngine.Color32 ColorNone = new UnityEngine.Color32(0, 0, 0, 0);

	public UnityEngine.Color32 Color = ColorNone;

	public NodeColor(NodeId id) : base(id)
	{
	}

	protected override string ToString(int indent)
	{
		var s = string.Format("{0}{1}, {2}, number of chilren - {3}", new string(' ', indent), 
			Id, Color, Children != null ? Children.Count : 0);

		if(Children == null)
		{
			return s;
		}

		// Each child is cast to NodeColor, so this tree is expected to hold only NodeColor nodes.
		foreach (NodeColor child in Children)
		{
			s += "\n" + child.ToString(indent + 1);
		}
		return s;
	}

	public override NodeState Clone()
	{
		var clone = new NodeColor(Id);
		clone.Color = Color;
		if (Children == null)
		{
			return clone;
		}
		// A null child list stays null in the copy, keeping "no children" distinct from an empty
		// list.
		clone.Children = new List<NodeState>(Children.Count);
		foreach (var child in Children)
		{
			clone.Children.Add(child.Clone());
		}
		return clone;
	}
}

public sealed class NodeVisibility : NodeState
{
	public vim.VisGroup.Flags Flags;

	public NodeVisibility(NodeId id) : base(id)
	{
	}

	protected override string ToString(int indent)
	{
		var s = string.Format("{0}{1}, {2}, number of chilren - {3}", new string(' ', indent), 
			Id, Flags, Children != null ? Children.Count : 0);

		if(Children == null)
		{
			return s;
		}

		// Each child is cast to NodeVisibility, so this tree is expected to hold only
		// NodeVisibility nodes.
		foreach (NodeVisibility child in Children)
		{
			s += "\n" + child.ToString(indent + 1);
		}
		return s;
	}

	public override NodeState Clone()
	{
		var clone = new NodeVisibility(Id);
		clone.Flags = Flags;
		if (Children == null)
		{
			return clone;
		}
		clone.Children = new List<NodeState>(Children.Count);
		foreach (var child in Children)
		{
			clone.Children.Add(child.Clone());
		}
		return clone;
	}
}
}
