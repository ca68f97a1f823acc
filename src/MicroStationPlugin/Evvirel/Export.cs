/*
 * Exports the active model's 3D graphics into the current scene. Export3D first adds a document
 * property component. Collect then walks the model and, recursively, its usable attachments,
 * gathering every displayable element with its parent properties and a placement in the active
 * model's coordinates. Each element is then faceted through ElementProcessor. Only when the
 * processor produced facets are the element's properties, materials, mesh, mesh object and
 * position added to the scene.
 */
using System.Collections.Generic;
using System.Linq;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using Bentley.MstnPlatformNET;
using DorviLin;

namespace Evvirel
{
    /// <summary>
    /// The 3D export of the active model into the current scene (written from BentleyToEvvirel.OnExport): each
    /// displayable element of the model and of its displayed attachments (placed by their transforms) is faceted
    /// through ElementProcessor into a mesh with its materials, position and properties.
    /// </summary>
    class Export
    {
        ViewInformation m_view;

        public Export(ViewInformation view)
        {
            m_view = view;
        }

        struct Part
        {
            public DisplayableElement element;
            public PropComponent parent;
            public DTransform3d placement;
        }

        public void Export3D(ProgressBar pb)
        {
            DgnModel model = Session.Instance.GetActiveDgnModel();
            PropComponent doc = new PropComponent(model);
            vimexpProject.m_current_scene.Add(doc);

            var parts = new List<Part>();
            Collect(model, doc, DTransform3d.Identity, parts, new HashSet<DgnModel>());
            // The progress bar may already hold steps, so one step per part is added on top: a
            // value of 5 with 20 parts gives a maximum of 25.
            pb.Maximum = pb.Value + parts.Count;
            foreach (Part part in parts)
            {
                // Cancelling stops before the next element, but elements already exported stay in
                // the scene.
                if (pb.isCanceled)
                    break;
                pb.PerformStep(string.Format("Export: {0}", part.element.TypeName));
                ExportElement(part);
            }
            SLog.Write("Export3D: {0} elements of {1}", parts.Count, model.GetDgnFile().GetFileName());
        }

        /// <summary>The model's elements, then its displayed attachments' (each file walked once), in the active model's coordinates.</summary>
        static void Collect(DgnModel model, PropComponent parent, DTransform3d placement, List<Part> parts, HashSet<DgnModel> seen)
        {
            // A model reached again through another attachment is skipped, so it keeps the
            // placement of its first path, and attachment cycles end here.
            if (!seen.Add(model))
                return;
            foreach (var el in model.GetElements().OfType<DisplayableElement>())
                parts.Add(new Part { element = el, parent = parent, placement = placement });
            foreach (DgnAttachment att in model.GetDgnAttachments())
            {
                // Missing, hidden or unloaded attachments contribute neither elements nor a
                // property component.
                if (att.IsMissingFile || !att.IsDisplayed || att.GetDgnModel() == null)
                    continue;
                att.GetTransformToParent(out DTransform3d toParent, false);
                PropComponent att_prop = new PropComponent(att.GetDgnModel());
                att_prop.AddProperty("Logical Name", att.LogicalName, "Attachment");
                att_prop.SetParent(parent);
                vimexpProject.m_current_scene.Add(att_prop);
                // Composing placement with toParent maps the attachment's coordinates into its
                // parent's, then on into the active model's.
                Collect(att.GetDgnModel(), att_prop, placement * toParent, parts, seen);
            }
        }

        static void ExportElement(Part part)
        {
            var scene = vimexpProject.m_current_scene;
            PropComponent prop = new PropComponent(part.element, part.parent);
            ElementProcessor processor = new ElementProcessor(part.element, prop);
            ElementGraphicsOutput.Process(part.element, processor, part.placement);
            // No facets means nothing for this element reaches the scene, not even its property
            // component.
            if (!processor.Close())
                return;
            Mesh mesh = processor.m_mesh;
            MeshObjectDesc model = new MeshObjectDesc(mesh.Id, mesh.m_mat_linker.Id, prop.Id);
            Position pos = processor.m_pos;
            // The position is tied to its mesh object and properties only by these ids.
            pos.data_model_id = model.Id;
            pos.data_prop_id = prop.Id;

            scene.Add(prop);
            foreach (MaterialDesc mat in mesh.m_materials)
                scene.Add(mat);
            scene.Add(mesh.m_mat_linker);
            scene.Add(mesh);
            scene.Add(model);
            scene.Add(pos);
        }
    }

    /// <summary>An element's properties (type, description, level, id) under its document's.</summary>
    partial class PropComponent
    {
        public PropComponent(Element element, PropComponent parent)
        {
            string group = "Element";
            AddProperty("Type", element.TypeName, group);
            AddProperty("Element Type", element.ElementType.ToString(), group);
            AddProperty("Description", element.Description, group);
            AddProperty("Element Id", element.ElementId.ToString(), group);
            var displayable = element as DisplayableElement;
            // Only displayable elements get a level lookup, and an unknown level adds no Level
            // property.
            LevelHandle level = displayable == null ? null : element.DgnModel.GetFileLevelCache().GetLevel(displayable.LevelId, false);
            if (level != null)
                AddProperty("Level", level.Name, group);
            // The guid covers the element properties only, because it is computed before the
            // parent is linked.
            CalculateGuid();
            SetParent(parent);
        }
    }
}
