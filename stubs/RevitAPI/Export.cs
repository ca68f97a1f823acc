// Stand-in for the Revit host's 3D export (Autodesk.Revit.DB.CustomExporter, IExportContext and its nodes):
// CustomExporter walks the elements of a view in the in-memory model (links, family instances, lights, RPC
// content) and hands the plug-in's export context the same sequence of calls the host makes, with each
// face's triangles as a PolymeshTopology. Written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum RenderNodeAction { Proceed, Skip }

    public interface IExportContext
    {
        bool Start();
        void Finish();
        bool IsCanceled();
        RenderNodeAction OnViewBegin(ViewNode node);
        void OnViewEnd(ElementId elementId);
        RenderNodeAction OnElementBegin(ElementId elementId);
        void OnElementEnd(ElementId elementId);
        RenderNodeAction OnInstanceBegin(InstanceNode node);
        void OnInstanceEnd(InstanceNode node);
        RenderNodeAction OnLinkBegin(LinkNode node);
        void OnLinkEnd(LinkNode node);
        RenderNodeAction OnFaceBegin(FaceNode node);
        void OnFaceEnd(FaceNode node);
        void OnRPC(RPCNode node);
        void OnLight(LightNode node);
        void OnMaterial(MaterialNode node);
        void OnPolymesh(PolymeshTopology node);
    }

    public abstract class RenderNode
    {
        public string NodeName { get; internal set; }
    }

    public class ViewNode : RenderNode
    {
        public ElementId ViewId { get; }
        internal ViewNode(View view) { ViewId = view.Id; NodeName = view.Name; }
    }

    public abstract class GroupNode : RenderNode
    {
        readonly Transform transform;
        protected GroupNode(Transform t) { transform = t; }
        public Transform GetTransform() => transform;
    }

    public class InstanceNode : GroupNode
    {
        readonly ElementId symbolId;
        internal InstanceNode(ElementId symbolId, Transform t, string name) : base(t) { this.symbolId = symbolId; NodeName = name; }
        public ElementId GetSymbolId() => symbolId;
    }

    public class LinkNode : GroupNode
    {
        readonly Document document;
        internal LinkNode(Document doc, Transform t) : base(t) { document = doc; NodeName = doc.Title; }
        public Document GetDocument() => document;
    }

    public class LightNode : GroupNode
    {
        internal LightNode(Transform t, string name) : base(t) { NodeName = name; }
    }

    public class RPCNode : GroupNode
    {
        readonly Visual.Asset asset;
        internal RPCNode(Visual.Asset asset, Transform t, string name) : base(t) { this.asset = asset; NodeName = name; }
        public Visual.Asset GetAsset() => asset;
    }

    public class FaceNode : RenderNode { }

    /// <summary>The material of the faces that follow: the element's material (or the default) with its appearance.</summary>
    public class MaterialNode : RenderNode
    {
        internal MaterialNode(Document doc, ElementId materialId)
        {
            MaterialId = materialId ?? ElementId.InvalidElementId;
            var m = doc.GetElement(MaterialId) as Material;
            NodeName = m?.Name ?? "Default";
            Color = m?.Color ?? new Color(127, 127, 127);
            Transparency = (m?.Transparency ?? 0) / 100.0;
            Glossiness = m?.Shininess ?? 0;
            Smoothness = m?.Smoothness ?? 0;
            // A material without an appearance gives an empty asset, never none.
            appearance = (m != null ? (doc.GetElement(m.AppearanceAssetId) as AppearanceAssetElement)?.GetRenderingAsset() : null) ?? new Visual.Asset(NodeName);
        }

        readonly Visual.Asset appearance;
        public ElementId MaterialId { get; }
        public Color Color { get; }
        public double Transparency { get; }
        public int Glossiness { get; }
        public int Smoothness { get; }
        /// <summary>
        /// Always false here, and GetAppearanceOverride gives null; Revit reports an appearance a
        /// view overrides.
        /// </summary>
        public bool HasOverriddenAppearance => false;
        public Visual.Asset GetAppearance() => appearance;
        public Visual.Asset GetAppearanceOverride() => null;
    }

    /// <summary>Exports a 3D view of a document through an IExportContext.</summary>
    public class CustomExporter : IDisposable
    {
        readonly Document document;
        readonly IExportContext context;

        public CustomExporter(Document document, IExportContext context)
        {
            this.document = document;
            this.context = context;
        }

        /// <summary>
        /// Neither option is read by this exporter, whereas in Revit IncludeGeometricObjects
        /// decides whether curves and points are passed to the context.
        /// </summary>
        public bool IncludeGeometricObjects { get; set; } = true;
        public bool ShouldStopOnError { get; set; }

        public void Export(View3D view)
        {
            if (!context.Start())
                return;
            try
            {
                if (context.OnViewBegin(new ViewNode(view)) == RenderNodeAction.Proceed)
                    ExportElements(document, view);
                context.OnViewEnd(view.Id);
            }
            finally
            {
                context.Finish();
            }
        }

        void ExportElements(Document doc, View view)
        {
            var elements = view != null && view.Document == doc ? new FilteredElementCollector(doc, view.Id).ToElements() : new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElements();
            foreach (var element in elements)
            {
                if (context.IsCanceled())
                    return;
                if (element is View || element.Category == null && !(element is RevitLinkInstance))
                    continue;
                if (context.OnElementBegin(element.Id) == RenderNodeAction.Proceed)
                    ExportElement(doc, element);
                context.OnElementEnd(element.Id);
            }
        }

        void ExportElement(Document doc, Element element)
        {
            if (element is RevitLinkInstance link)
            {
                var linked = link.GetLinkDocument();
                if (linked == null)
                    return;
                var node = new LinkNode(linked, link.GetTotalTransform());
                if (context.OnLinkBegin(node) == RenderNodeAction.Proceed)
                    ExportElements(linked, null);
                context.OnLinkEnd(node);
                return;
            }
            if (element is FamilyInstance fi && fi.Symbol != null)
            {
                var node = new InstanceNode(fi.Symbol.Id, fi.GetTransform(), fi.Symbol.Name);
                if (context.OnInstanceBegin(node) == RenderNodeAction.Proceed)
                {
                    if (fi.Light != null)
                        context.OnLight(new LightNode(Transform.Identity, fi.Symbol.Name));
                    if (fi.RpcAsset != null)
                        context.OnRPC(new RPCNode(fi.RpcAsset, Transform.Identity, fi.Symbol.Name));
                    ExportFaces(doc, fi.Symbol.Geometry);
                }
                context.OnInstanceEnd(node);
            }
            ExportFaces(doc, element.Geometry);
        }

        /// <summary>
        /// OnFaceBegin and OnFaceEnd are never called here; each face goes straight to OnMaterial
        /// and OnPolymesh, whereas Revit brackets every face with them.
        /// </summary>
        void ExportFaces(Document doc, List<KeyValuePair<ElementId, PolymeshTopology>> faces)
        {
            ElementId current = null;
            foreach (var face in faces)
            {
                if (current == null || current != face.Key)
                {
                    current = face.Key;
                    context.OnMaterial(new MaterialNode(doc, face.Key));
                }
                context.OnPolymesh(face.Value);
            }
        }

        public void Dispose() { }
    }

    public partial class FamilyInstance
    {
    }
}
