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
    public enum SceneType { NONE, ALL, NWD, REVIT, AUTOCAD, DWF, IFC, NWC, DGN, STEP, AVEVA, RHINO, RECAP, FARO }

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
