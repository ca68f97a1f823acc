/*
 * Converts a scene's per-section visibility and color states to and from group trees, and compares
 * a group tree with a scene. Each direction works on fixed sections: scene, level and category,
 * plus object for visibility only. Each section is a root state with one flat list of child node
 * states. VisGroup and ColorGroup identify children by hash and unique id, and the N-prefixed
 * groups identify them by node index, all resolved through HierarchyLoader.Instance. Children that
 * cannot be identified are dropped in both directions. Loading first resets the scene sections, so
 * any group that is missing leaves its section as a fresh root with no children.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using scene;
using UnityEngine;
using vim;
using Color32 = UnityEngine.Color32;

public static class SceneObjectHelper
{
    #region Scene states to VisGroup

    /// <summary>
    /// Maps node types one-to-one onto group types of the same name; Room and any other unlisted
    /// type become None.
    /// </summary>
    private static VisGroup.GroupType convert2GroupType(this NodeTypeEnum type)
    {
        switch (type)
        {
            case NodeTypeEnum.Object:
                return VisGroup.GroupType.Object;
            case NodeTypeEnum.Family:
                return VisGroup.GroupType.Family;
            case NodeTypeEnum.Category:
                return VisGroup.GroupType.Category;
            case NodeTypeEnum.Level:
                return VisGroup.GroupType.Level;
            case NodeTypeEnum.Scene:
                return VisGroup.GroupType.Scene;
            case NodeTypeEnum.Root:
                return VisGroup.GroupType.Root;
            default:
                return VisGroup.GroupType.None;
        }
    }

    /// <summary>
    /// Appends one section group under rootGroup holding the section flags and, when saveChildren
    /// is set, one child per child state. A null section adds nothing, so the root then has fewer
    /// than four children. The foreach casts each element of root.Children to NodeVisibility.
    /// </summary>
    private static void statesAddVisGroup(VisGroup rootGroup, NodeTypeEnum nodeType, NodeVisibility root, bool saveChildren = true)
    {
        if (root == null)
            return;
        VisGroup group = new VisGroup
        {
            flags = root.Flags,
            type = nodeType.convert2GroupType()
        };
        if (saveChildren && root.Children != null)
        {
            group.childs = new List<VisGroup>(root.Children.Count);
            foreach (NodeVisibility child in root.Children)
            {
                VisGroup childGroup = new VisGroup
                {
                    flags = child.Flags,
                    type = child.Id.NodeType.convert2GroupType(),
                    hash = HierarchyLoader.Instance.GetNodeHash(child.Id),
                    unique = HierarchyLoader.Instance.GetNodeUnique(child.Id),
                };
                // A child is written only if it can be found again on load, which requires a
                // nonzero hash or unique id from HierarchyLoader.
                if(childGroup.hash != 0 || childGroup.unique != 0)
                    group.childs.Add(childGroup);
            }
        }
        // The section group is added even when every child was dropped, so its flags are still
        // saved, with an empty child list.
        rootGroup.childs.Add(group);
    }

    /// <summary>
    /// Builds a Root group with up to four section children in the fixed order scene, level,
    /// category, object; scene must not be null.
    /// </summary>
    public static VisGroup SceneStates2VisGroup(Scene scene)
    {
        VisGroup rootGroup = new VisGroup
        {
            type = VisGroup.GroupType.Root,
            childs = new List<VisGroup>()
        };
        statesAddVisGroup(rootGroup, NodeTypeEnum.Scene, scene.SceneStates);
        statesAddVisGroup(rootGroup, NodeTypeEnum.Level, scene.LevelStates);
        statesAddVisGroup(rootGroup, NodeTypeEnum.Category, scene.CategoryStates);
        statesAddVisGroup(rootGroup, NodeTypeEnum.Object, scene.ObjectStates);
        return rootGroup;
    }
    #endregion

    #region VisGroup to Scene 
    /// <summary>
    /// Inverse of convert2GroupType; None and any unlisted group type map to NodeTypeEnum.None,
    /// which the loaders then skip.
    /// </summary>
    private static NodeTypeEnum convert2NodeType(this VisGroup.GroupType type)
    {
        switch (type)
        {
            case VisGroup.GroupType.Object:
                return NodeTypeEnum.Object;
            case VisGroup.GroupType.Family:
                return NodeTypeEnum.Family;
            case VisGroup.GroupType.Category:
                return NodeTypeEnum.Category;
            case VisGroup.GroupType.Level:
                return NodeTypeEnum.Level;
            case VisGroup.GroupType.Scene:
                return NodeTypeEnum.Scene;
            case VisGroup.GroupType.Root:
                return NodeTypeEnum.Root;
            default:
                return NodeTypeEnum.None;
        }
    }

    /// <summary>
    /// Rebuilds a group named "Root" into the sectioned layout: Visible scene, level and object
    /// sections, plus a category section holding only the old children whose flags are neither
    /// Visible nor Undefined. Any other input, including null, is returned unchanged. E.g. old
    /// children A Visible and B Invisible give a category section containing only B. Old children
    /// are added by reference, not copied.
    /// </summary>
    public static VisGroup VisGroup43to44(VisGroup rootGroup)
    {
        if (rootGroup != null && rootGroup.name == "Root")
        {
            VisGroup visGroup44 = new VisGroup
            {
                type = VisGroup.GroupType.Root,
                childs = new List<VisGroup>()
            };
            visGroup44.childs.Add(new VisGroup { flags = VisGroup.Flags.Visible, type = VisGroup.GroupType.Scene });
            visGroup44.childs.Add(new VisGroup { flags = VisGroup.Flags.Visible, type = VisGroup.GroupType.Level });
            VisGroup categorys44 = new VisGroup { flags = VisGroup.Flags.Visible, type = VisGroup.GroupType.Category };
            foreach (var category in rootGroup.childs ?? new List<VisGroup>())
            {
                if (category.flags != VisGroup.Flags.Visible && category.flags != VisGroup.Flags.Undefined)
                {
                    // childs stays null when every old category is Visible or Undefined, which
                    // leaves the category section with no children.
                    if (categorys44.childs == null)
                        categorys44.childs = new List<VisGroup>();
                    categorys44.childs.Add(category);
                }
            }
            visGroup44.childs.Add(categorys44);
            visGroup44.childs.Add(new VisGroup { flags = VisGroup.Flags.Visible, type = VisGroup.GroupType.Object });
            return visGroup44;
        }
        return rootGroup;
    }

    /// <summary>
    /// Reports whether any group in the tree, the root included, carries a nonzero color; null or
    /// an all-zero tree gives false. E.g. root 0 with one child 0xFF00FF00 gives true.
    /// </summary>
    public static bool IsColorGroupChangeScene(ColorGroup root)
    {
        if (root == null)
            return false;
        if (root.color_argb != 0)
            return true;
        if (root.childs == null)
            return false;
        foreach (var child in root.childs)
            if (IsColorGroupChangeScene(child))
                return true;
        return false;
    }

    /// <summary>
    /// Reports whether any non-Root group in the tree has flags other than Visible or Undefined;
    /// the Root group's own flags are ignored. E.g. a Visible level section with one Invisible
    /// child gives true.
    /// </summary>
    public static bool DoesVisGroupChangeScene(VisGroup root)
    {
        if (root == null)
            return false;
        if (root.type != VisGroup.GroupType.Root && root.flags != VisGroup.Flags.Visible && root.flags != VisGroup.Flags.Undefined)
            return true;
        if (root.childs == null)
            return false;
        foreach (var child in root.childs)
            if (DoesVisGroupChangeScene(child))
                return true;
        return false;
    }

    /// <summary>
    /// Replaces all four visibility sections with fresh Visible roots before reading. A null or
    /// empty tree therefore leaves the scene fully visible, and sections missing from the tree stay
    /// that way.
    /// </summary>
    public static void FillSceneVisibilityFromVisGroup(VisGroup rootGroup, Scene scene)
    {
        scene.SceneStates = new NodeVisibility(NodeId.Root) {Flags = VisGroup.Flags.Visible};
        scene.LevelStates = new NodeVisibility(NodeId.Root) {Flags = VisGroup.Flags.Visible};
        scene.CategoryStates = new NodeVisibility(NodeId.Root) {Flags = VisGroup.Flags.Visible};
        scene.ObjectStates = new NodeVisibility(NodeId.Root) {Flags = VisGroup.Flags.Visible};
        if(rootGroup == null || rootGroup.childs == null)
            return;
        foreach (var group in rootGroup.childs)
        {
            NodeVisibility root = null;
            // Only scene, level, category and object groups are read, and Family, Root or None
            // groups are skipped. A second group of the same type overwrites the first group's
            // flags, and its children too when it has any.
            switch (group.type.convert2NodeType())
            {
                case NodeTypeEnum.Scene:
                    root = scene.SceneStates;
                    break;
                case NodeTypeEnum.Level:
                    root = scene.LevelStates;
                    break;
                case NodeTypeEnum.Category:
                    root = scene.CategoryStates;
                    break;
                case NodeTypeEnum.Object:
                    root = scene.ObjectStates;
                    break;
            }
            if (root != null)
            {
                root.Flags = group.flags;
                if (group.childs != null && group.childs.Count > 0)
                {
                    root.Children = new List<NodeState>(group.childs.Count);
                    foreach (var child in group.childs)
                    {
                        NodeTypeEnum nodeType = child.type.convert2NodeType();
                        NodeId childId;
                        // Children resolve by type, name, hash and unique id through
                        // HierarchyLoader; any child it cannot resolve is dropped.
                        if(HierarchyLoader.Instance.GetNodeId(nodeType, child.name, child.hash, child.unique, out childId))
                            root.Children.Add(new NodeVisibility(childId) { Flags = child.flags});
                    }
                    // A list whose children were all dropped is set back to null, so the section
                    // reads as having no children, which the missing-group case of isEquals
                    // accepts.
                    if (root.Children.Count == 0)
                        root.Children = null;
                }
            }
        }
    }

    /// <summary>
    /// Compares one saved section with the scene's section. A match needs the same flags and the
    /// same set of children with equal flags, matched by unique id when the node has one and
    /// otherwise by hash. A missing group equals a missing section or a childless Visible one.
    /// </summary>
    private static bool isEquals(VisGroup group, NodeVisibility root)
    {
        if (group == null)
        {
            if (root == null)
                return true;
            if (root.Children == null && root.Flags == VisGroup.Flags.Visible)
                return true;
            return false;
        }
        if (root == null)
            return false;
        if (group.flags != root.Flags)
            return false;
        // Null and empty child lists count as the same.
        if (group.childs == null || group.childs.Count == 0)
        {
            if (root.Children == null || root.Children.Count == 0)
                return true;
            return false;
        }
        if (root.Children == null || root.Children.Count == 0)
            return false;
        // The counts must match before lookup, so an extra saved child fails the comparison even
        // when every scene child is found.
        if (group.childs.Count != root.Children.Count)
            return false;
        // The lookup maps are built once and stored on the group, and later comparisons reuse
        // them; they are not rebuilt if childs changes afterwards.
        if (group.childsMap == null)
        {
            group.childsMap = new Dictionary<ulong, VisGroup>(group.childs.Count);
            group.childsMapUnique = new Dictionary<ulong, VisGroup>(group.childs.Count);
            foreach (var child in group.childs)
            {
                ulong h = child.hash;
                // A child saved with a zero hash falls back to the hash of its lower-cased name. A
                // later child with the same key replaces an earlier one in the map.
                if (h == 0 && !string.IsNullOrEmpty(child.name))
                    h = Hash.Long(child.name.ToLowerInvariant());
                if (h != 0)
                    group.childsMap[h] = child;
                if (child.unique != 0)
                    group.childsMapUnique[child.unique] = child;
            }
        }
        foreach (NodeVisibility child in root.Children)
        {
            VisGroup otherChild;
            // A node that has a unique id must match by unique id only, with no fallback to its
            // hash.
            ulong u = HierarchyLoader.Instance.GetNodeUnique(child.Id);
            if (u != 0)
            {
                if (!group.childsMapUnique.TryGetValue(u, out otherChild))
                    return false;
            }
            else if(!group.childsMap.TryGetValue(HierarchyLoader.Instance.GetNodeHash(child.Id), out otherChild))
                return false;
            if (child.Flags != otherChild.flags)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Returns the first child section of the given type, or null when there is none or the tree is
    /// null.
    /// </summary>
    private static VisGroup findVisGroup(VisGroup rootGroup, VisGroup.GroupType groupType)
    {
        if (rootGroup == null || rootGroup.childs == null)
            return null;
        foreach (var group in rootGroup.childs)
            if (group.type == groupType)
                return group;
        return null;
    }


    /// <summary>
    /// Compares the scene, level and category sections in turn; object states are not part of the
    /// comparison.
    /// </summary>
    public static bool IsEquals(VisGroup rootGroup, Scene scene)
    {
        if (!isEquals(findVisGroup(rootGroup, VisGroup.GroupType.Scene), scene.SceneStates))
            return false;
        if (!isEquals(findVisGroup(rootGroup, VisGroup.GroupType.Level), scene.LevelStates))
            return false;
        if (!isEquals(findVisGroup(rootGroup, VisGroup.GroupType.Category), scene.CategoryStates))
            return false;
        return true;
    }

    /// <summary>
    /// Formats the tree for logging after a fixed prefix, with nested lines indented one more space
    /// per level, starting at two spaces.
    /// </summary>
    public static string ToString2(this VisGroup root)
    {
        string str = "vim.VisGroup:";
        if (root == null)
            str += " is null";
        else
            str += root.ToString(2);
        return str;
    }

    /// <summary>
    /// Each group adds one line with its name, type, flags and child count, followed by its
    /// children depth-first; a null group adds nothing.
    /// </summary>
    private static string ToString(this VisGroup item, int indent)
    {
        if (item == null)
            return string.Empty;
        var str = string.Format("\n{0}{1} ({2}): {3}, number of chilren - {4}", new string(' ', indent), item.name, item.type, item.flags, item.childs != null? item.childs.Count : 0);
        if (item.childs == null)
            return str;
        foreach (var child in item.childs)
        {
            str += child.ToString(indent + 1);
        }
        return str;
    }


    /// <summary>
    /// Like statesAddVisGroup, but children are identified by node index, and only children whose
    /// index is zero or more are written.
    /// </summary>
    private static void statesAddNVisGroup(NVisGroup rootGroup, NodeTypeEnum nodeType, NodeVisibility root)
    {
        if (root == null)
            return;
        NVisGroup group = new NVisGroup
        {
            flags = root.Flags,
            type = nodeType.convert2GroupType()
        };
        if (root.Children != null)
        {
            group.childs = new List<NVisGroup>(root.Children.Count);
            foreach (NodeVisibility child in root.Children)
            {
                NVisGroup childGroup = new NVisGroup
                {
                    flags = child.Flags,
                    type = child.Id.NodeType.convert2GroupType(),
                    index = HierarchyLoader.Instance.GetNodeIndex(child.Id),
                };
                if (childGroup.index >= 0)
                    group.childs.Add(childGroup);
            }
        }
        rootGroup.childs.Add(group);
    }

    /// <summary>
    /// Index-based counterpart of SceneStates2VisGroup, with the same four sections in the same
    /// order.
    /// </summary>
    public static NVisGroup SceneStates2NVisGroup(Scene scene)
    {
        NVisGroup rootGroup = new NVisGroup
        {
            type = VisGroup.GroupType.Root,
            childs = new List<NVisGroup>()
        };
        statesAddNVisGroup(rootGroup, NodeTypeEnum.Scene, scene.SceneStates);
        statesAddNVisGroup(rootGroup, NodeTypeEnum.Level, scene.LevelStates);
        statesAddNVisGroup(rootGroup, NodeTypeEnum.Category, scene.CategoryStates);
        statesAddNVisGroup(rootGroup, NodeTypeEnum.Object, scene.ObjectStates);
        return rootGroup;
    }

    /// <summary>
    /// Index-based counterpart of FillSceneVisibilityFromVisGroup, with the same reset, section
    /// selection and dropping of unresolved children, but lookup by type and index.
    /// </summary>
    public static void FillSceneVisibilityFromNVisGroup(NVisGroup rootGroup, Scene scene)
    {
        scene.SceneStates = new NodeVisibility(NodeId.Root) { Flags = VisGroup.Flags.Visible };
        scene.LevelStates = new NodeVisibility(NodeId.Root) { Flags = VisGroup.Flags.Visible };
        scene.CategoryStates = new NodeVisibility(NodeId.Root) { Flags = VisGroup.Flags.Visible };
        scene.ObjectStates = new NodeVisibility(NodeId.Root) { Flags = VisGroup.Flags.Visible };
        if (rootGroup == null || rootGroup.childs == null)
            return;
        foreach (var group in rootGroup.childs)
        {
            NodeVisibility root = null;
            switch (group.type.convert2NodeType())
            {
                case NodeTypeEnum.Scene:
                    root = scene.SceneStates;
                    break;
                case NodeTypeEnum.Level:
                    root = scene.LevelStates;
                    break;
                case NodeTypeEnum.Category:
                    root = scene.CategoryStates;
                    break;
                case NodeTypeEnum.Object:
                    root = scene.ObjectStates;
                    break;
            }
            if (root != null)
            {
                root.Flags = group.flags;
                if (group.childs != null && group.childs.Count > 0)
                {
                    root.Children = new List<NodeState>(group.childs.Count);
                    foreach (var child in group.childs)
                    {
                        NodeTypeEnum nodeType = child.type.convert2NodeType();
                        NodeId childId;
                        if (HierarchyLoader.Instance.GetNodeId(nodeType, child.index, out childId))
                            root.Children.Add(new NodeVisibility(childId) { Flags = child.flags });
                    }
                    if (root.Children.Count == 0)
                        root.Children = null;
                }
            }
        }
    }
    #endregion

    #region Scene colors to ColorGroup 
    /// <summary>
    /// Maps node types onto color group types of the same name; Room and any other unlisted type
    /// become None.
    /// </summary>
    private static ColorGroup.GroupType convert2ColorGroupType(this NodeTypeEnum type)
    {
        switch (type)
        {
            case NodeTypeEnum.Object:
                return ColorGroup.GroupType.Object;
            case NodeTypeEnum.Family:
                return ColorGroup.GroupType.Family;
            case NodeTypeEnum.Category:
                return ColorGroup.GroupType.Category;
            case NodeTypeEnum.Level:
                return ColorGroup.GroupType.Level;
            case NodeTypeEnum.Scene:
                return ColorGroup.GroupType.Scene;
            case NodeTypeEnum.Root:
                return ColorGroup.GroupType.Root;
            default:
                return ColorGroup.GroupType.None;
        }
    }

    /// <summary>
    /// Packs the color as ARGB with alpha in the top byte, e.g. r 0x11, g 0x22, b 0x33, a 0xFF
    /// gives 0xFF112233. The alpha shift can produce a negative int, and the uint cast in an
    /// unchecked context keeps the same bits.
    /// </summary>
    private static uint conertColor2Int(this Color32 c)
    {
        return (uint)((c.a << 24) | (c.r << 16) | (c.g << 8) | (c.b));
    }

    /// <summary>
    /// Color version of statesAddVisGroup that writes the section color and its children. A child
    /// is kept only when its hash is nonzero, so a child that has only a unique id is not saved.
    /// </summary>
    private static void colorsAddColorGroup(ColorGroup rootGroup, NodeTypeEnum nodeType, NodeColor root)
    {
        if(root == null)
            return;
        ColorGroup group = new ColorGroup
        {
            color_argb = root.Color.conertColor2Int(),
            type = nodeType.convert2ColorGroupType()
        };
        if (root.Children != null)
        {
            group.childs = new List<ColorGroup>(root.Children.Count);
            foreach (NodeColor child in root.Children)
            {
                ColorGroup childGroup = new ColorGroup
                {
                    color_argb = child.Color.conertColor2Int(),
                    type = child.Id.NodeType.convert2ColorGroupType(),
                    hash = HierarchyLoader.Instance.GetNodeHash(child.Id),
                    unique = HierarchyLoader.Instance.GetNodeUnique(child.Id),
                };
                if(childGroup.hash != 0)
                    group.childs.Add(childGroup);
            }
        }
        rootGroup.childs.Add(group);
    }

    /// <summary>
    /// Saves only the scene, level and category color sections; object colors have no section here.
    /// </summary>
    public static ColorGroup SceneColors2ColorGroup(Scene scene)
    {
        ColorGroup rootGroup = new ColorGroup
        {
            type = ColorGroup.GroupType.Root,
            childs = new List<ColorGroup>()
        };
        colorsAddColorGroup(rootGroup, NodeTypeEnum.Scene, scene.SceneColors);
        colorsAddColorGroup(rootGroup, NodeTypeEnum.Level, scene.LevelColors);
        colorsAddColorGroup(rootGroup, NodeTypeEnum.Category, scene.CategoryColors);
        return rootGroup;
    }
    #endregion

    #region ColorGroup to Scene 
    private static NodeTypeEnum convert2ColorNodeType(this ColorGroup.GroupType type)
    {
        switch (type)
        {
            case ColorGroup.GroupType.Object:
                return NodeTypeEnum.Object;
            case ColorGroup.GroupType.Family:
                return NodeTypeEnum.Family;
            case ColorGroup.GroupType.Category:
                return NodeTypeEnum.Category;
            case ColorGroup.GroupType.Level:
                return NodeTypeEnum.Level;
            case ColorGroup.GroupType.Scene:
                return NodeTypeEnum.Scene;
            case ColorGroup.GroupType.Root:
                return NodeTypeEnum.Root;
            default:
                return NodeTypeEnum.None;
        }
    }

    /// <summary>
    /// Inverse of conertColor2Int: 0xFF112233 unpacks to a 0xFF, r 0x11, g 0x22, b 0x33.
    /// </summary>
    private static Color32 convertInt2Color(uint c)
    {
        return new Color32
        {
            a = (byte)((c >> 24) & 0xFF),
            r = (byte)((c >> 16) & 0xFF),
            g = (byte)((c >> 8) & 0xFF),
            b = (byte)(c & 0xFF),
        };
    }

    /// <summary>
    /// Color version of the visibility isEquals, comparing packed ARGB values. A missing group
    /// equals a missing section, or any section with null children whatever its color.
    /// </summary>
    private static bool isEquals(ColorGroup group, NodeColor root)
    {
        if (group == null)
        {
            if (root == null)
                return true;
            if (root.Children == null)
                return true;
            return false;
        }
        if (root == null)
            return false;
        if (group.color_argb != root.Color.conertColor2Int())
            return false;
        if (group.childs == null || group.childs.Count == 0)
        {
            if (root.Children == null || root.Children.Count == 0)
                return true;
            return false;
        }
        if (root.Children == null || root.Children.Count == 0)
            return false;
        if (group.childs.Count != root.Children.Count)
            return false;
        // Same key rules as the visibility maps: a zero hash falls back to the lower-cased name
        // hash, and unique ids go to the second map.
        if (group.childsMap == null)
        {
            group.childsMap = new Dictionary<ulong, ColorGroup>(group.childs.Count);
            group.childsMapUnique = new Dictionary<ulong, ColorGroup>(group.childs.Count);
            foreach (var child in group.childs)
            {
                ulong h = child.hash;
                if (h == 0 && !string.IsNullOrEmpty(child.name))
                    h = Hash.Long(child.name.ToLowerInvariant());
                if (h != 0)
                    group.childsMap[h] = child;
                if (child.unique != 0)
                    group.childsMapUnique[child.unique] = child;
            }
        }
        foreach (NodeColor child in root.Children)
        {
            ColorGroup otherChild;
            ulong u = HierarchyLoader.Instance.GetNodeUnique(child.Id);
            if (u != 0)
            {
                if (!group.childsMapUnique.TryGetValue(u, out otherChild))
                    return false;
            }
            else if (!group.childsMap.TryGetValue(HierarchyLoader.Instance.GetNodeHash(child.Id), out otherChild))
                return false;
            if (child.Color.conertColor2Int() != otherChild.color_argb)
                return false;
        }
        return true;
    }

    private static ColorGroup findColorGroup(ColorGroup rootGroup, ColorGroup.GroupType groupType)
    {
        if (rootGroup == null || rootGroup.childs == null)
            return null;
        foreach (var group in rootGroup.childs)
            if (group.type == groupType)
                return group;
        return null;
    }

    /// <summary>
    /// Resets the three color sections to fresh roots and then loads the scene, level and category
    /// groups. Object and other groups are ignored, and unresolved children are dropped, with an
    /// emptied list set back to null.
    /// </summary>
    public static void ColorGroup2SceneColors(ColorGroup rootGroup, Scene scene)
    {
        scene.SceneColors = new NodeColor(NodeId.Root);
        scene.LevelColors = new NodeColor(NodeId.Root);
        scene.CategoryColors = new NodeColor(NodeId.Root);
        if (rootGroup == null || rootGroup.childs == null)
            return;
        foreach (var group in rootGroup.childs)
        {
            NodeColor root = null;
            switch (group.type.convert2ColorNodeType())
            {
                case NodeTypeEnum.Scene:
                    root = scene.SceneColors;
                    break;
                case NodeTypeEnum.Level:
                    root = scene.LevelColors;
                    break;
                case NodeTypeEnum.Category:
                    root = scene.CategoryColors;
                    break;
            }
            if (root != null)
            {
                root.Color = convertInt2Color(group.color_argb);
                if (group.childs != null && group.childs.Count > 0)
                {
                    root.Children = new List<NodeState>(group.childs.Count);
                    foreach (var child in group.childs)
                    {
                        NodeTypeEnum nodeType = child.type.convert2ColorNodeType();
                        NodeId childId;
                        if (HierarchyLoader.Instance.GetNodeId(nodeType, child.name, child.hash, child.unique, out childId))
                            root.Children.Add(new NodeColor(childId) { Color = convertInt2Color(child.color_argb) });
                    }
                    if (root.Children.Count == 0)
                        root.Children = null;
                }
            }
        }
    }

    /// <summary>
    /// Compares the scene, level and category color sections in turn and fails on the first
    /// mismatch.
    /// </summary>
    public static bool IsEquals(ColorGroup rootGroup, Scene scene)
    {
        if (!isEquals(findColorGroup(rootGroup, ColorGroup.GroupType.Scene), scene.SceneColors))
            return false;
        if (!isEquals(findColorGroup(rootGroup, ColorGroup.GroupType.Level), scene.LevelColors))
            return false;
        if (!isEquals(findColorGroup(rootGroup, ColorGroup.GroupType.Category), scene.CategoryColors))
            return false;
        return true;
    }

    /// <summary>
    /// Index-based color counterpart of colorsAddColorGroup; children with a negative index are not
    /// written.
    /// </summary>
    private static void colorsAddNColorGroup(NColorGroup rootGroup, NodeTypeEnum nodeType, NodeColor root)
    {
        if (root == null)
            return;
        NColorGroup group = new NColorGroup
        {
            color_argb = root.Color.conertColor2Int(),
            type = nodeType.convert2ColorGroupType()
        };
        if (root.Children != null)
        {
            group.childs = new List<NColorGroup>(root.Children.Count);
            foreach (NodeColor child in root.Children)
            {
                NColorGroup childGroup = new NColorGroup
                {
                    color_argb = child.Color.conertColor2Int(),
                    type = child.Id.NodeType.convert2ColorGroupType(),
                    index = HierarchyLoader.Instance.GetNodeIndex(child.Id),
                };
                if (childGroup.index >= 0)
                    group.childs.Add(childGroup);
            }
        }
        rootGroup.childs.Add(group);
    }

    /// <summary>
    /// Same three sections as SceneColors2ColorGroup, with children keyed by node index.
    /// </summary>
    public static NColorGroup SceneColors2NColorGroup(Scene scene)
    {
        NColorGroup rootGroup = new NColorGroup
        {
            type = ColorGroup.GroupType.Root,
            childs = new List<NColorGroup>()
        };
        colorsAddNColorGroup(rootGroup, NodeTypeEnum.Scene, scene.SceneColors);
        colorsAddNColorGroup(rootGroup, NodeTypeEnum.Level, scene.LevelColors);
        colorsAddNColorGroup(rootGroup, NodeTypeEnum.Category, scene.CategoryColors);
        return rootGroup;
    }

    /// <summary>
    /// Index-based counterpart of ColorGroup2SceneColors, with the same reset and section rules and
    /// lookup by type and index.
    /// </summary>
    public static void NColorGroup2SceneColors(NColorGroup rootGroup, Scene scene)
    {
        scene.SceneColors = new NodeColor(NodeId.Root);
        scene.LevelColors = new NodeColor(NodeId.Root);
        scene.CategoryColors = new NodeColor(NodeId.Root);
        if (rootGroup == null || rootGroup.childs == null)
            return;
        foreach (var group in rootGroup.childs)
        {
            NodeColor root = null;
            switch (group.type.convert2ColorNodeType())
            {
                case NodeTypeEnum.Scene:
                    root = scene.SceneColors;
                    break;
                case NodeTypeEnum.Level:
                    root = scene.LevelColors;
                    break;
                case NodeTypeEnum.Category:
                    root = scene.CategoryColors;
                    break;
            }
            if (root != null)
            {
                root.Color = convertInt2Color(group.color_argb);
                if (group.childs != null && group.childs.Count > 0)
                {
                    root.Children = new List<NodeState>(group.childs.Count);
                    foreach (var child in group.childs)
                    {
                        NodeTypeEnum nodeType = child.type.convert2ColorNodeType();
                        NodeId childId;
                        if (HierarchyLoader.Instance.GetNodeId(nodeType, child.index, out childId))
                            root.Children.Add(new NodeColor(childId) { Color = convertInt2Color(child.color_argb) });
                    }
                    if (root.Children.Count == 0)
                        root.Children = null;
                }
            }
        }
    }
    #endregion
}
