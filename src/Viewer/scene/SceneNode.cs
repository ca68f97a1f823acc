/*
 * Base for scene hierarchy nodes exposed through INode. Its defaults describe an untitled node
 * with no parent and no children, which subclasses override. ToString dumps the subtree, indented
 * four spaces per level.
 */
using System;
using UnityEngine;
using vim;


//only data classes are here
//no algorythmic part
//provide access to the data and basic info query only
namespace scene
{
	public abstract class SceneNode : INode
	{
		protected const char indentSymbol = ' ';
		protected const int indentMultiplyer = 4;
		public NodeId Id { get; protected set; }
		//INode implementation
		public virtual string Title { get { return string.Empty; } }
		public virtual INode Parent { get { return null; } }
		public virtual int ChildrenCount { get { return 0; } }
		public virtual INode GetChild(int index) { return null; }
		public virtual int IndexOf(INode child) { return -1; }

		public override string ToString() { return ToString(0); }

		/// <summary>
		/// Children that are null or have no children of their own are counted as empty and not
		/// printed, and object nodes are never expanded. Nested lines are appended before the
		/// placeholders are filled, so the single Format call fills only this node's fields.
		/// </summary>
		string ToString(int indent)
		{
			string s = "{0}{1:0000000}: {2} ({3}) - children count: {4} (empty: {5})";
			int empty = 0;
			for (int i = 0; i < ChildrenCount; ++i)
			{
				var child = GetChild(i);
				if (child == null || child.ChildrenCount == 0)
				{
					empty++;
					continue;
				}
				var node = child as SceneNode;
				if (node != null && node.Id.NodeType != NodeTypeEnum.Object)
				{
					s = s + "\n" + node.ToString(indent + 1);
				}
			}
			return string.Format(s, indent > 0 ? new string(' ', indent * indentMultiplyer) : string.Empty, Id, Title, Id.NodeType, ChildrenCount, empty);
		}
	}
}
