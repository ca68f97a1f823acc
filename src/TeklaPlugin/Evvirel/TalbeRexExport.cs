using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using amazon.lib;
using DorviLin;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;
using Tekla.Structures.Plugins;
using TalbeRex;
using vim;
using Result = amazon.lib.Result;
using View = Tekla.Structures.Model.UI.View;

namespace Evvirel
{
    /// <summary>
    /// The Tekla Structures plug-in (the first commit names it and lacks it): Tekla runs it from its
    /// button with the action its dialog chose. The first run starts the Evvirel side (TeklaPlugin: the
    /// service, the export requests); an action asks the service for an export, opens the issue
    /// tracker or raises a new issue at the current view. TeklaPlugin's export calls back ExportModel
    /// to write the model into the scene, and a shown issue turns the view to its camera (OnShowMarker).
    /// </summary>
    [Plugin("TalbeRexExport")]
    [PluginUserInterface("TalbeRex.ExportForm")]
    public class TalbeRexExport : PluginBase
    {
        public class StructuresData
        {
            [StructuresField("action")]
            public int action;
        }

        readonly StructuresData data;

        public TalbeRexExport(StructuresData data)
        {
            this.data = data;
            if (TeklaPlugin.Instance == null)
                new TeklaPlugin(this);
        }

        public override List<InputDefinition> DefineInput()
        {
            return new List<InputDefinition>();
        }

        public override bool Run(List<InputDefinition> Input)
        {
            var master = ServiceClient.Singleton.appMaster as AppCadMasterClient;
            string path = new Model().GetInfo().ModelPath;
            TeklaPlugin.Instance.DocumentOpened(path);
            switch ((UserAction)data.action)
            {
                case UserAction.Expor:
                    master.CmdExport();
                    return true;
                case UserAction.IssueTracker:
                    master.CmdActivate();
                    return true;
                case UserAction.NewIssue:
                    master.CmdNewIssue(new SMarkerApi { code = SMarkerApi.Code.MarkerNew, marker = NewMarker(), result = 0 });
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>An issue at the current 3D view: its camera.</summary>
        static SMarker NewMarker()
        {
            var marker = new SMarker { GUID = Guid.NewGuid(), version = 1 };
            View view = ViewPoints.GetOpened_3DView();
            if (view != null)
            {
                var c = ViewPoints.toCamera(view);
                marker.camera = new SMarker.CameraTransform
                {
                    type = view.IsPerspectiveViewProjection() ? SMarker.CameraTransform.CameraType.Perspective : SMarker.CameraTransform.CameraType.Orthogonal,
                    position = c.position, forward = c.forward, up = c.up, fov = c.fov, viewToWorldScale = c.viewToWorldScale,
                };
            }
            return marker;
        }

        /// <summary>
        /// Writes the model into the export's scene: the objects the view shows (parts, bolts,
        /// reinforcement; or only the selected ones) with their properties and colours, the grids,
        /// phases, the views as viewpoints (the one named is home) and the model's thumbnail as the
        /// preview. The visible IFC reference models are handed back for their own export.
        /// </summary>
        public Result ExportModel(ExportArgs args, string viewName, ulong sceneId, ref List<ReferenceModel> refModels)
        {
            var model = new Model();
            if (!model.GetConnectionStatus())
                return Result.CAD;
            ProgressBar pb = MarkersApp.exportProgress;

            View view = ViewPoints.GetView(viewName) ?? ViewPoints.GetOpened_3DView();
            if (view != null)
                vim.Vimexp2.InitialProject.planesExp = ViewPoints.ExportViewPoints(viewName, sceneId, args.export_params, view);

            PropComponent.InitUserPropsArray();
            var objects = new List<ModelObject>();
            var all = args.only_selected ? new Tekla.Structures.Model.UI.ModelObjectSelector().GetSelectedObjects()
                : new Tekla.Structures.Model.ModelObjectSelector().GetAllObjectsWithType(ViewPoints.GetListofVisibleTypes(view, true).ToArray());
            while (all.MoveNext())
                if (all.Current != null)
                    objects.Add(all.Current);

            pb.Value = 0;
            pb.Maximum = objects.Count;
            pb.Begin("Start export");
            var grids = new List<vimGrid>();
            foreach (ModelObject mo in objects)
            {
                if (pb.isCanceled)
                    return Result.ERR_USER_CANCEL;
                pb.PerformStep(string.Format("Export of {0}", mo.GetType().Name));
                if (mo is GridPlane)
                    grids = Grids.GridsExport((GridPlane)mo, grids);
                else if (mo is ReferenceModel)
                    refModels.Add((ReferenceModel)mo);
                else if (mo is Part)
                {
                    var part = (Part)mo;
                    var mesh = new MeshComponent(part.GetSolid(), mo.Identifier.ID);
                    if (!mesh.isValid && part is Beam)
                        mesh = new MeshComponent((Beam)part);
                    ExportObject(mo, new PropComponent(part, mo), mesh);
                }
                else if (mo is BoltArray)
                    ExportObject(mo, new PropComponent((BoltArray)mo, mo), null);
                else if (mo is Reinforcement)
                    ExportObject(mo, new PropComponent((Reinforcement)mo, mo), new MeshComponent((Reinforcement)mo));
            }
            if (grids.Count > 0)
            {
                var vgrid = new vim.Vimexp2.vGrid();
                foreach (var g in grids)
                    vgrid.Add(g);
                vimexpProject.m_scene.Add(vgrid);
            }
            Phases.ExportPhases(model);
            Utils.MakePreview(model);
            return Result.OK;
        }

        /// <summary>One object: its properties, its colour as material, its mesh (scaled from millimetres to the scene's feet).</summary>
        static void ExportObject(ModelObject mo, PropComponent prop, MeshComponent mesh)
        {
            var scene = vimexpProject.m_scene;
            scene.Add(prop);
            var pos = new Position_Component(prop.Id, mo);
            float scale = (float)(1 / SceneDesc.GetScale());
            pos.data_scale = new vimexp.Vector3 { x = scale, y = scale, z = scale };
            if (mesh != null && mesh.isValid)
            {
                var material = new MaterialDesc(mo);
                var linker = new MaterialLinker();
                if (material.Id != vimexp.Guid.Empty)
                {
                    linker.data.materials.Add(material.Id);
                    linker.CalculateGuid();
                    scene.Add(linker);
                }
                scene.Add(mesh);
                var mod = new MeshObjectDesc(mesh.Id, material.Id != vimexp.Guid.Empty ? linker.Id : vimexp.Guid.Empty, prop.Id);
                scene.Add(mod);
                pos.data_model_id = mod.Id;
                scene.AddBBoxPoint(mesh, pos);
            }
            scene.Add(pos);
        }

        /// <summary>Shows an issue: the current 3D view turns to its camera.</summary>
        public void OnShowMarker(SMarker marker, SMarkerViewFlags flags)
        {
            View view = ViewPoints.GetOpened_3DView();
            if (view == null || marker.camera == null)
                return;
            double scale = SceneDesc.GetScale();
            var c = marker.camera;
            var cam = new ViewCamera { View = view };
            cam.Select();
            // The inverse of ViewPoints.toCamera: the viewer's (x, y, z) is the model's (-x, -z, y).
            cam.Location = new Point(-c.position.x * scale, -c.position.z * scale, c.position.y * scale);
            cam.DirectionVector = new Vector(-c.forward.x, -c.forward.z, c.forward.y);
            cam.UpVector = new Vector(-c.up.x, -c.up.z, c.up.y);
            cam.Modify();
        }
    }
}
