// Names 008's files use from the plug-in's own libraries (vmx/vmiLib: the 4x4 matrix, which Core holds
// as ralveto.Matrix4) and the small types its exporter shares between files (scene types, the document
// stack's entries, the parent-property flags).
global using Matrix4 = ralveto.Matrix4;

namespace vmx { }
namespace vmiLib { }
namespace nwc2.vimnwc { }
namespace DBG { }
namespace amazon.lib.STEP { }
namespace vb { }

namespace Evvirel
{
    /// <summary>The authoring tool of a model, read from its file extension or creator (ClashUtils.GetModelType).</summary>
    public enum SceneType { NONE, ALL, NWD, REVIT, AUTOCAD, DWF, IFC, NWC, DGN, STEP, AVEVA, RHINO, RECAP, FARO, NON_INSTANTIATE_SUITE }

    /// <summary>How the item tree is built (PosComponent); nothing here builds a non-instantiated suite.</summary>
    static class BuildTreeStates
    {
        public const SceneType NON_INSTANTIATE_SUITE = SceneType.NON_INSTANTIATE_SUITE;
    }

    /// <summary>
    /// The kinds of scene node the Navisworks exporter tells apart (PosComponent.m_node_type,
    /// State.nodeType): the names its files use, over the numbers Core's vim.Vimexp2.NodeType gives
    /// the kinds both know (Layer 2 ... Category 11).
    /// </summary>
    public enum NodeType
    {
        VIBNT_INVALID = 0, Layer = 2, Collection = 3, Family = 4, Composite = 5, Insert = 6, Body = 7,
        DirectionalLight = 8, RevitGroup = 10, Category = 11,
        Root = 100, ModelItem, Element, Room, GenericMetadata, MESH, ND_OBJECT, ND_LAYER, ND_GROUP,
        VIBNT_CONTAINER_NODE, VIBNT_LAYER_NODE, VIBNT_MAPPING_NODE, VIBNT_NAMED_CONTAINER_NODE,
        VIBNT_RESERVOIR_NODE, VIBNT_SHEET_NODE,
    }

    /// <summary>Properties already given by a parent item (State.existProps).</summary>
    [System.Flags]
    public enum ExistPropsFlags { None = 0, Level = 1 }

    /// <summary>An entry of vimexpProject.m_docstack: the Navisworks model of an open scene and its scene node.</summary>
    public class DocNode
    {
        public Autodesk.Navisworks.Api.Model model;
        public vim.VimedTreeNode node;
    }
}
