/*
 * Connects Rhino to the Evvirel service. A plugin class registers a WPF panel and starts a
 * RhinoToEvvirel instance, which sets up the service client and has handlers that answer requests
 * for view lists, selection state and exports. An export request is deserialized on the calling
 * thread and then run on the dispatcher captured at startup. There it builds view sheets,
 * optionally exports the 3D scene and a preview image, closes the project and reports the result
 * through a progress bar. The scene classes wrap Rhino materials, textures, meshes, placements,
 * lights and attributes into vim.Vimexp2 components, turning Rhino's Z-up points (x, y, z) into
 * (x, z, -y). State is shared through statics such as Instance, vsheets, MarkersApp.exportProgress
 * and vimexpProject.m_scene.
 */
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ralveto;
using vim;
using vimexp;
using amazon.lib;
using DorviLin;

namespace Evvirel
{
    public partial class RhinoToEvvirel : IProgressBarHolder
    {
        /// <summary>
        /// Set by the first call to DoTalbeRexStartup. Its non-null value is what lets Unloading
        /// call doShutdown.
        /// </summary>
        public static RhinoToEvvirel Instance = null;

        /// <summary>
        /// Captured during startup. OnExport queues its work on it through MarkersApp.Instance,
        /// which startup points at this object.
        /// </summary>
        public Dispatcher dispatcher = null;

        public AppRhinoMaster appMaster = null;

        /// <summary>
        /// Stored in MarkersApp.exportProgress, not in this instance. OnExport treats a non-null
        /// value as an export already running.
        /// </summary>
        public ProgressBar exportProgress
        {
            get => MarkersApp.exportProgress;
            set => MarkersApp.exportProgress = value;
        }

        /// <summary>
        /// Static sheet set from the last export. It is also handed to InitialProject.planesExp and
        /// Export.StartExport.
        /// </summary>
        public static VSHEETS vsheets = null;

        /// <summary>
        /// Runs only once, while Instance is still null, so later calls do nothing. The dispatcher
        /// it stores is whichever thread calls this, so it should be called on Rhino's UI thread.
        /// </summary>
        public void DoTalbeRexStartup()
        {
            if (Instance == null)
            {
                Instance = this;
                dispatcher = Dispatcher.CurrentDispatcher;
                DorviLin.MarkersApp.Instance = this;
                
                HostApp.set(HostApp.Runtime.PC, HostApp.Id.Rhino, false);

                Logging.InitializeTraceListener();

                SLog.Write("Rhino plugin revizion: {0}", typeof(ralveto.Utils).Assembly.GetName().Version);
                appMaster = new AppRhinoMaster(AppType.Rhino);
                ServiceClient.Singleton.Init(appMaster);
                ServiceClient.Singleton.Begin(30);

                // Registered after the service client starts, so assembly lookups that fail from
                // then on can be answered by the embedded-resource handler.
                AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbeddedLocAssembly.GetEventHandler("Rhino");

                LocaleUtils.InitLocale();
            }
        }

        /// <summary>
        /// Does nothing if startup never ran, so a plugin that failed before startup is not shut
        /// down twice.
        /// </summary>
        public void Unloading()
        {
            if (Instance != null)
            {
                doShutdown();
            }
        }

        public void doShutdown()
		{
            ServiceClient.Singleton.End();
        }

        /// <summary>
        /// Blank or whitespace names are ignored. Otherwise every peer gets an OpenFile message
        /// marked Ok.
        /// </summary>
        public void DocumentOpened(string fileName)
        {
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                appMaster.PostAsBroadcast(new SMarkerApi
                {
                    code = SMarkerApi.Code.OpenFile,
                    file_name = fileName,
                    result = (int)Result.Ok,
                });
            }
        }

        /// <summary>
        /// The request data is ignored. Each view-point name becomes an ExportWorkset that carries
        /// only its name, and the list is sent back serialized.
        /// </summary>
        public void OnGetViews(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            SLog.Write("OnGetViews");

            List<string> viewNames = ViewPoints.GetViewListOfPoints();

            ExportNightViewsAndWorksets exportArgs = new ExportNightViewsAndWorksets();
            exportArgs.views = new List<vim.ExportWorkset>();
            foreach (string onePoint in viewNames)
            {
                exportArgs.views.Add(new ExportWorkset { name = onePoint });
            }

            answer(ExportNightViewsAndWorksets.SerializeToBytes(exportArgs));
        }

        /// <summary>
        /// Answers at once with an error if an export is running or the request fails to
        /// deserialize. Otherwise it creates the progress bar and queues the export on the startup
        /// dispatcher, so this call returns before the export ends. The progress bar reports the
        /// final ResultInfo.
        /// </summary>
        public void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            var guid = AppCadMasterClient.GetClientRegestryName();
 
            if (exportProgress != null)
            {
                answer(ExportArgs.SerializeToBytes(new ExportArgs { res = (int)Result.Error, error_message = "Protocol conflict" }));
                return;
            }

            ExportArgs export_args = null;
            try
            {
                export_args = ExportArgs.Deserialize(data);
            }
            catch (Exception e1)
            {
                string msg1 = e1.ToString();
                SLog.Write(msg1);
                answer(ExportArgs.SerializeToBytes(new ExportArgs { res = (int)Result.Error, error_message = msg1 }));
                return;
            }
            // Set before the queued work runs, so a second request arriving meanwhile gets
            // "Protocol conflict".
            exportProgress = new ProgressBar(this, answer, progress);
            MarkersApp.Instance.dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                var strerr = new StringBuilder();
                Exception exception = null;
                ResultInfo res = ResultInfo.Ok;
                try
                {
                    vimexpProject.InitProject(export_args);
                    vsheets = new VSHEETS();
                    // The empty VSHEETS is passed in, and the value returned by ViewPoints.Export
                    // replaces it.
                    vsheets = ViewPoints.Export(vsheets, exportProgress, export_args.export_params.view);
                    // A cancel during the view export closes the project right away. The inner try
                    // is never entered, so its finally does not close it a second time; the outer
                    // finally still ends the progress bar.
                    if (exportProgress.isCanceled)
                    {
                        res = new ResultInfo(Result.Cancel, "Export was canceled");
                        vimexpProject.Close(true);
                        return;
                    }
					vim.Vimexp2.InitialProject.planesExp = vsheets;
                    try
                    {
                        // The 3D scene, the mesh check and the preview only happen when model3d is
                        // set. Otherwise only the view sheets are exported before the project is
                        // closed.
                        if (export_args.export_params.model3d)
                        {
                            res = Export.StartExport(export_args, exportProgress, vsheets);

                            // A successful export with no meshes becomes NoData, so no preview is
                            // taken of an empty scene.
                            if (res.IsOk && vimexpProject.m_scene.m_meshes.Count == 0)
                                res = new ResultInfo(Result.NoData, "The scene hasn't any meshes");
                            else if (res.IsOk)
                            {
                                if (exportProgress.isCanceled)
                                {
                                    res = new ResultInfo(Result.Cancel, "Export of 3D scene was canceled");
                                    // Returning here still runs the inner finally, which closes
                                    // the project with the discard flag set from the Cancel
                                    // result.
                                    return;
                                }

                                Preview.Create();
                            }
                        }
                    }
                    finally
                    {
                        // The project is closed with !res.IsOk, so an unsuccessful export discards
                        // its output. A failed close replaces res only when the export itself
                        // succeeded, so the first error is kept.
                        var closeRes = vimexpProject.Close(!res.IsOk);
                        if (res.IsOk && !closeRes.IsOk) res = closeRes;
                        // Cancel and NoData are expected outcomes and are not added to the error
                        // report.
                        if (!res.IsOk && res.res != Result.Cancel && res.res != Result.NoData)
                        {
                            strerr.AppendFormat("vimexpProject.Close: '{0}'", res);
                        }
                    }
                }
                catch (Exception e)
                {
                    exception = e;
                    strerr.AppendLine("ERROR while exporting : " + e.ToString());
                    res = new ResultInfo(Result.Error, string.Format("Export 3D: exception: {0}", e.Message));
                }
                finally
                {
                    // Runs on every path, including cancel returns and exceptions, so the
                    // requester always gets an answer.
                    exportProgress.End(res, null);

                    if (strerr.Length > 0)
                    {
                        Log.Write(strerr.ToString());
                        // isInfo is true when no exception was caught, for example when only the
                        // close failed, so those cases are sent with a subject line.
                        doSendReport(strerr, exception == null);
                    }
                }
            }));
        }

        /// <summary>
        /// Any exception, such as a null ActiveDoc, leaves the answer false instead of failing the
        /// request.
        /// </summary>
        public void OnIsSelected(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            SLog.Write("OnIsSelected");
            bool bSelected = false;

            try
            {
                bSelected = RhinoDoc.ActiveDoc.Objects.GetSelectedObjects(false, false).Any();
            }
            catch (Exception)
            {
            }

            answer(MsgArg.SerializeToBytes(new MsgArg { asBool = new MsgArgBool { val = bSelected } }));
        }

        /// <summary>
        /// The report is sent on a thread-pool thread, so the dispatcher thread running the export
        /// is not blocked while it is sent. A null subject is passed for reports that come from
        /// exceptions.
        /// </summary>
        void doSendReport(StringBuilder error_sb, bool isInfo)
        {
            string product = "Rhino ";
            string report_subject = isInfo ? ExceptionSubmit.MakeSubjectString(product, true) : null;

            ThreadPool.QueueUserWorkItem(
                (_state) =>
                {
                    ExceptionSubmit.Send(report_subject, error_sb.ToString(), product);
                }
            );
        }

        public void ExitApp(bool isOk)
        {
        }
    }

    class MaterialLinker : vim.Vimexp2.vMaterialLinker
    {
        public MaterialLinker()
        {
        }
    }

    class TextureDesc : vim.Vimexp2.SceneTexture
    {
        public TextureDesc(string _path)
        {
            path = _path;
            // The id comes from a hash of the file name alone. Two textures with the same file
            // name in different folders therefore hash the same input.
            Id = vimexp.Utils.LongToGUID(vim.Hash.Long(System.IO.Path.GetFileName(path)), 0);
        }
    }

    class MaterialDesc : vim.Vimexp2.SceneMaterial
    {
        /// <summary>
        /// Set only by the RenderMaterial constructor. It records whether the "diffuse" field was
        /// present.
        /// </summary>
        public bool b_diffuse_found;
        /// <summary>
        /// Materials built from a layer get the layer's name, its color and a fixed gloss of 0.9.
        /// Channels are scaled from 0–255 to 0–1, so R=255 gives 1.0 and R=128 gives about 0.502.
        /// </summary>
        public MaterialDesc(Rhino.DocObjects.Layer layer)
        {
            data.name = string.Format("Color of layer {0}", layer.Name);
            data.diffuse_color = new vimexp.Vector3 { x = layer.Color.R / 255f, y = layer.Color.G / 255f, z = layer.Color.B / 255f };
            data.glossness = 0.9f;
            GuidCalculate();
        }

        /// <summary>
        /// Only the object's own color is set; the name keeps its default. The id is then hashed
        /// from that color and the other defaults.
        /// </summary>
        public MaterialDesc(RhinoObject robj)
        {
            data.diffuse_color = new vimexp.Vector3 { x = robj.Attributes.ObjectColor.R / 255f, y = robj.Attributes.ObjectColor.G / 255f, z = robj.Attributes.ObjectColor.B / 255f };
            GuidCalculate();
        }

        /// <summary>
        /// Reads named fields from the render material. Diffuse, specular and transparency are set
        /// only when present, and missing fields keep their defaults.
        /// </summary>
        public MaterialDesc(Rhino.Render.RenderMaterial rmat)
        {
            data.name = rmat.Name;
            System.Drawing.Color color;
            if (rmat.Fields.TryGetValue("diffuse", out color))
            {
                data.diffuse_color = new vimexp.Vector3 { x = color.R / 255f, y = color.G / 255f, z = color.B / 255f };
                b_diffuse_found = true;
            }
            else b_diffuse_found = false;

            if (rmat.Fields.TryGetValue("specular", out color))
            {
                data.specular_color = new vimexp.Vector3 { x = color.R / 255f, y = color.G / 255f, z = color.B / 255f };
            }

            double val;
            if (rmat.Fields.TryGetValue("transparency", out val))
            {
                data.transparency = (float)val;
                rmat.Fields.TryGetValue("transparency-color", out color);
            }

            CalculateId();
        }

        /// <summary>
        /// A null material skips all field copies, and the id is hashed from default values. Shine
        /// is divided by 255, so a shine of 127.5 gives a gloss of 0.5.
        /// </summary>
        public MaterialDesc(Rhino.DocObjects.Material rmat)
        {
            if (rmat != null)
            {
                data.name = rmat.Name;
                data.diffuse_color = new vimexp.Vector3 { x = rmat.DiffuseColor.R / 255f, y = rmat.DiffuseColor.G / 255f, z = rmat.DiffuseColor.B / 255f };
                data.specular_color = new vimexp.Vector3 { x = rmat.SpecularColor.R / 255f, y = rmat.SpecularColor.G / 255f, z = rmat.SpecularColor.B / 255f };
                data.transparency = (float)rmat.Transparency;
                data.glossness = (float)(rmat.Shine / 255.0);

                var texture = rmat.GetBitmapTexture();
                if (texture != null)
                {
                    var path = texture.FileName;
                    // A texture path that no longer exists is looked up again by file name through
                    // the active document. It is used only if that lookup gives an existing file.
                    if (!System.IO.File.Exists(path))
                        path = RhinoDoc.ActiveDoc.FindFile(System.IO.Path.GetFileName(path));
                    if (System.IO.File.Exists(path))
                    {
                        var tex = new TextureDesc(path);
                        data.diffuse_map_id = tex.Id;
                        // Scale is the UVW transform's diagonal divided by its [2,2] entry. For
                        // example, [0,0]=2, [1,1]=4 and [2,2]=1 give a scale of (2, 4).
                        data.scale = new vimexp.Vector2 { x = (float)texture.UvwTransform[0, 0] / (float)texture.UvwTransform[2, 2], y = (float)texture.UvwTransform[1, 1] / (float)texture.UvwTransform[2, 2] };
                        // The texture is added to the shared scene here, so vimexpProject.m_scene
                        // must exist before this constructor runs.
                        vimexpProject.m_scene.Add(tex);
                    }
                }
                texture = rmat.GetBumpTexture();
                if (texture != null)
                {
                    var path = texture.FileName;
                    if (!System.IO.File.Exists(path))
                        path = RhinoDoc.ActiveDoc.FindFile(System.IO.Path.GetFileName(path));
                    if (System.IO.File.Exists(path))
                    {
                        var tex = new TextureDesc(path);
                        data.bump_map_id = tex.Id;
                        // This assignment overwrites the scale set by the bitmap texture, so when
                        // both textures exist the bump texture's scale is kept.
                        data.scale = new vimexp.Vector2 { x = (float)texture.UvwTransform[0, 0] / (float)texture.UvwTransform[2, 2], y = (float)texture.UvwTransform[1, 1] / (float)texture.UvwTransform[2, 2] };
                        vimexpProject.m_scene.Add(tex);
                        data.bumpamount = 0.9f;
                    }
                }
            }
            GuidCalculate();
        }

        /// <summary>
        /// Builds the id by joining the name, diffuse color, diffuse map id, scale, gloss,
        /// transparency and bump map id as text and hashing the string. The id therefore depends
        /// only on those fields.
        /// </summary>
        void GuidCalculate()
        {
            var builder = new StringBuilder();
            builder.Append(data.name);
            builder.Append(data.diffuse_color.x);
            builder.Append(data.diffuse_color.y);
            builder.Append(data.diffuse_color.z);
            builder.Append(data.diffuse_map_id);
            builder.Append(data.scale.x);
            builder.Append(data.scale.y);
            builder.Append(data.glossness);
            builder.Append(data.transparency);
            builder.Append(data.bump_map_id);

            Id = vimexp.Utils.IntToGUID(vim.Hash.Int(builder.ToString()));
        }
    }

    class MeshObjectDesc : vim.Vimexp2.vMeshObjDesc
    {
        /// <summary>
        /// Empty material-linker or property ids are left out of the component list rather than
        /// stored as empty entries.
        /// </summary>
        public MeshObjectDesc(vimexp.Guid meshId, vimexp.Guid matLinkerId, vimexp.Guid propId)
        {
            data.mesh_id = meshId;
            if (matLinkerId != vimexp.Guid.Empty) data.components.Add(matLinkerId);
            if (propId != vimexp.Guid.Empty) data.components.Add(propId);
        }
    }

    class MeshComponent : vim.Vimexp2.vMesh
    {
        /// <summary>
        /// Counted on every Create call, including calls with null or unsupported geometry.
        /// Brep_meshes counts only the Brep calls.
        /// </summary>
        public static int All_meshes = 0;
        public static int Brep_meshes = 0;

        public MeshComponent()
        {
        }

        /// <summary>
        /// Meshes a Brep coarsely, takes an Extrusion's render mesh, or uses a Mesh as is. All
        /// vertices go into one position list, and one surface covers every triangle. Returns true
        /// only when at least one vertex was added; exceptions are logged and return false.
        /// </summary>
        public bool Create(GeometryBase gb)
        {
            try
            {
                All_meshes++;
                if (gb != null)
                {
                    var positions = MutablePositions();
                    uint counter = 0;
                    if (gb is Brep)
                    {
                        Brep_meshes++;
                        var meshs = Mesh.CreateFromBrep((Brep)gb, MeshingParameters.Coarse);
                        if (meshs != null)
                        {
                            foreach (var rmesh in meshs)
                            {
                                // Indexes are added before vertices so that positions.Count is
                                // still the count before this piece. With a first piece of 8
                                // vertices, the second piece's vertex 0 becomes index 8.
                                AddIndexesAndUVs(rmesh, (uint)positions.Count);
                                AddVercies(positions, rmesh);
                            }
                        }
                    }
                    else if (gb is Extrusion)
                    {
                        var rmesh = ((Extrusion)gb).GetMesh(MeshType.Render);
                        // An Extrusion or Mesh is a single piece, so its indexes use offset 0.
                        AddVercies(positions, rmesh);
                        AddIndexesAndUVs(rmesh, counter);
                    }
                    else if (gb is Mesh)
                    {
                        var rmesh = gb as Mesh;
                        AddVercies(positions, rmesh);
                        AddIndexesAndUVs(rmesh, counter);
                    }
                    if (positions.Count > 0)
                    {
                        var sdef = new vimexp.SurfaceDef();
                        sdef.first_face = 0;
                        // Each triangle takes three indexes, so 12 indexes give a face_count of 4.
                        sdef.face_count = Indexes.Count / 3;
                        data.surfaces.Add(sdef);
                        CalculateGuid(0);
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write(string.Format("Exception occurred during Create MeshComponentt: {0}", e.ToString()));
            }
            return false;
        }

        /// <summary>
        /// Converts Z-up to Y-up: a Rhino point (1, 2, 3) is stored as (1, 3, -2).
        /// </summary>
        void AddVercies(List<vimexp.Vector3d> positions, Mesh rmesh)
        {
            var verts = rmesh.Vertices.ToPoint3fArray();
            var pos = new vimexp.Vector3d();
            foreach (Point3f p in verts)
            {
                pos.set(p.X, p.Z, -p.Y);
                positions.Add(pos);
            }
        }

        /// <summary>
        /// Triangles add three indexes. A quad A,B,C,D is split into triangles A,B,C and A,C,D, so
        /// six indexes are added. UVs are added per corner in the same order, two floats each, but
        /// only when the mesh has texture coordinates.
        /// </summary>
        void AddIndexesAndUVs(Mesh rmesh, uint offset)
        {
            rmesh.GetBoundingBox(false);
            foreach (var face in rmesh.Faces)
            {
                if (face.IsTriangle)
                {
                    Indexes.Add((uint)face.A + offset);
                    Indexes.Add((uint)face.B + offset);
                    Indexes.Add((uint)face.C + offset);

                    if (rmesh.TextureCoordinates.Count > 0)
                    {
                        UV0.Add(rmesh.TextureCoordinates[face.A].X);
                        UV0.Add(rmesh.TextureCoordinates[face.A].Y);
                        UV0.Add(rmesh.TextureCoordinates[face.B].X);
                        UV0.Add(rmesh.TextureCoordinates[face.B].Y);
                        UV0.Add(rmesh.TextureCoordinates[face.C].X);
                        UV0.Add(rmesh.TextureCoordinates[face.C].Y);
                    }
                }
                else
                {
                    // Example with offset 10 and a quad 0,1,2,3: the indexes added are
                    // 10,11,12,10,12,13.
                    Indexes.Add((uint)face.A + offset);
                    Indexes.Add((uint)face.B + offset);
                    Indexes.Add((uint)face.C + offset);
                    Indexes.Add((uint)face.A + offset);
                    Indexes.Add((uint)face.C + offset);
                    Indexes.Add((uint)face.D + offset);
                    if (rmesh.TextureCoordinates.Count > 0)
                    {
                        UV0.Add(rmesh.TextureCoordinates[face.A].X);
                        UV0.Add(rmesh.TextureCoordinates[face.A].Y);
                        UV0.Add(rmesh.TextureCoordinates[face.B].X);
                        UV0.Add(rmesh.TextureCoordinates[face.B].Y);
                        UV0.Add(rmesh.TextureCoordinates[face.C].X);
                        UV0.Add(rmesh.TextureCoordinates[face.C].Y);
                        UV0.Add(rmesh.TextureCoordinates[face.A].X);
                        UV0.Add(rmesh.TextureCoordinates[face.A].Y);
                        UV0.Add(rmesh.TextureCoordinates[face.C].X);
                        UV0.Add(rmesh.TextureCoordinates[face.C].Y);
                        UV0.Add(rmesh.TextureCoordinates[face.D].X);
                        UV0.Add(rmesh.TextureCoordinates[face.D].Y);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Rhino plugin entry point. It registers the panel, runs the one-time startup and records the
    /// path of each document as it begins opening.
    /// </summary>
    public class EvvirelExport : Rhino.PlugIns.PlugIn
    {
        private RhinoToEvvirel rhinoToEvvirel;

        public EvvirelExport()
        {
            // Instance points at the most recently constructed plugin object.
            Instance = this;
        }

        public static EvvirelExport Instance
        {
            get; private set;
        }

        protected override Rhino.PlugIns.LoadReturnCode OnLoad(ref string errorMessage)
        {
            var panelType = typeof(EvvirelPanelHost);
            Rhino.UI.Panels.RegisterPanel(this, panelType, "Evvirel", RhinoEvvirelExport.ResourceRev.Editor);

            rhinoToEvvirel = new RhinoToEvvirel();
            rhinoToEvvirel.DoTalbeRexStartup();

            RhinoDoc.BeginOpenDocument += OnBeginOpenDocumentEvent;

            return Rhino.PlugIns.LoadReturnCode.Success;
        }

        protected override void OnShutdown()
        {
            // The handler is removed only when OnLoad got as far as creating rhinoToEvvirel.
            if (rhinoToEvvirel != null)
            {
                rhinoToEvvirel.Unloading();
                RhinoDoc.BeginOpenDocument -= OnBeginOpenDocumentEvent;
            }
        }

        /// <summary>
        /// The recorded name is the fallback that ExportToEvvirelClick uses when the active
        /// document has no path.
        /// </summary>
        protected void OnBeginOpenDocumentEvent(object sender, Rhino.DocumentOpenEventArgs args)
        {
            vimexpProject.m_file_opened = args.FileName;
        }
    }



    [System.Runtime.InteropServices.Guid("a291C573-2337-4E84-8357-3830CD50BD77")]
    public class EvvirelPanelHost : RhinoWindows.Controls.WpfElementHost
    {
#region Constructor

        public EvvirelPanelHost()
          : base(new RhinoEvvirelExportControl(), null)
        {
        }

        /// <summary>
        /// Returns the value of the Guid attribute on this class, so the panel id stays the same
        /// across sessions.
        /// </summary>
        public static System.Guid PanelId
        {
            get
            {
                return typeof(EvvirelPanelHost).GUID;
            }
        }
#endregion

    }


    class PosComponent : vim.Vimexp2.vPos_component
    {
        /// <summary>
        /// Places an object at a point with an identity rotation. The point is converted to Y-up,
        /// so (1, 2, 3) becomes (1, 3, -2). Each component gets a new random id.
        /// </summary>
        public PosComponent(Point3d insertPoint, PosComponent parent, string rguid)
        {
            Id = vimexp.Guid.NewGuid();

            SetParent(parent);

            data.authoring_tool_id = rguid;
            data.rotationD = new vimexp.Matrix3x3d { m00 = 1.0, m01 = 0.0, m02 = 0.0, m10 = 0.0, m11 = 1.0, m12 = 0.0, m20 = 0.0, m21 = 0.0, m22 = 1.0 };
            data.position = new vimexp.Vector3d { x = insertPoint.X, y = insertPoint.Z, z = -insertPoint.Y };
        }

        public PosComponent(Rhino.Geometry.Transform t, PosComponent parent, string rguid)
        {
            Id = vimexp.Guid.NewGuid();

            SetParent(parent);

            data.authoring_tool_id = rguid;
            // Rows and columns of the Rhino transform are reordered, and the Y-related terms
            // negated, to match the Y-up axes. The translation column becomes (M03, M23, -M13).
            data.rotationD = new vimexp.Matrix3x3d { m00 = t.M00, m01 = t.M02, m02 = -t.M01, m10 = t.M20, m11 = t.M22, m12 = -t.M21, m20 = -t.M10, m21 = -t.M12, m22 = t.M11 };
            data.position = new vimexp.Vector3d { x = t.M03, y = t.M23, z = -t.M13 };
        }

        /// <summary>
        /// Does nothing if the parent is unchanged. Otherwise it creates the parent's child list
        /// when missing and adds this component to it.
        /// </summary>
        private void SetParent(PosComponent parent)
        {
            if (Parent == parent) return;
            Parent = parent;
            if (parent != null)
            {
                if (parent.Childs == null) parent.Childs = new List<vim.Vimexp2.vPos_component>();
                parent.Childs.Add(this);
            }
        }
    }

    class Preview
    {
        /// <summary>
        /// Captures only the first perspective view, at 694×461, encodes it as JPEG and writes it
        /// to the project. Failures are logged and do not fail the export.
        /// </summary>
        public static void Create()
        {
            try
            {
                var views = RhinoDoc.ActiveDoc.Views;
                foreach (var view in views)
                {
                    if (view.ActiveViewport.IsPerspectiveProjection)
                    {
                        var capture = view.CaptureToBitmap(new System.Drawing.Size(694, 461));
                        using (var ms = new System.IO.MemoryStream())
                        {
                            capture.Save(ms, ImageFormat.Jpeg);
                            vim.Vimexp2.InitialProject.WritePreview(ms);
                        }
                        break;
                    }
                }
            }
            catch(Exception e)
            {
                Log.Write("FAILED CreatePreview : '{0}'", e.ToString());
            }
        }
    }

    public class PropComponent : vim.Vimexp2.vProp_Component
    {
        /// <summary>
        /// Light type is recorded only when one of the four checks matches; otherwise the property
        /// is omitted. The power values are written as text with ToString.
        /// </summary>
        public PropComponent(Rhino.Geometry.Light light)
        {
            AddProperty("Name", light.Name, null);

            string type = string.Empty;
            if (light.IsSpotLight)
                type = "Spot";
            else if (light.IsPointLight)
                type = "Point";
            else if (light.IsRectangularLight)
                type = "Rectangular";
            else if (light.IsDirectionalLight)
                type = "Directional";
            if (!string.IsNullOrEmpty(type))
            {
                AddProperty("Light type", type, null);
            }

            AddProperty("Power Watts", light.PowerWatts.ToString(), null);
            AddProperty("Power Candela", light.PowerCandela.ToString(), null);
            AddProperty("Power Lumens", light.PowerLumens.ToString(), null);
            CalculateGuid();
        }

        public PropComponent(RhinoObject robj, string def_name)
        {
            // The name falls back from the object's name to def_name, then to "NoName".
            def_name = string.IsNullOrEmpty(def_name) ? "NoName" : def_name;
            AddProperty(vim.Constants.Name, string.IsNullOrEmpty(robj.Name) ? def_name : robj.Name, null);
            AddProperty("Object Type", robj.ObjectType.ToString(), null);
            AddProperty(vim.Constants.CategoryName, robj.GetType().ToString(), null);

            AddProperty("Document", robj.Document.Name, null);
            AddProperty("Color Source", robj.Attributes.ColorSource.ToString(), null);


            // Layer name and color are added only for a valid layer index; -1 skips them.
            if (robj.Attributes.LayerIndex > -1)
            {
                var layer_name = robj.Document.Layers[robj.Attributes.LayerIndex].Name;
                AddProperty("Layer", layer_name, null);
                string layer_color = string.Format("{0}, {1}, {2}", robj.Document.Layers[robj.Attributes.LayerIndex].Color.R.ToString(),
                robj.Document.Layers[robj.Attributes.LayerIndex].Color.G.ToString(), robj.Document.Layers[robj.Attributes.LayerIndex].Color.B.ToString());
                AddProperty("Layer Color", layer_color, null);
            }

            var color = string.Format("RGBA: {0}, {1}, {2}, {3}", robj.Attributes.ObjectColor.R.ToString(), robj.Attributes.ObjectColor.G.ToString(),
                robj.Attributes.ObjectColor.B.ToString(), robj.Attributes.ObjectColor.A.ToString());
            AddProperty("Object Color", color, null);

            var grp = "User Attributes";
            // Each user string is added under the "User Attributes" group, after the fixed
            // properties.
            var names = robj.Attributes.GetUserStrings();
            foreach (var name in names)
            {
                var val = robj.Attributes.GetUserString(name);
                AddProperty(name, val, grp);
            }
            CalculateGuid();
        }



        /// <summary>
        /// Stores every property in the shared scene string store, so vimexpProject.m_scene must
        /// exist before any PropComponent is built.
        /// </summary>
        public bool AddProperty(string s_name, string s_value, string s_group)
        {
            return AddProperty(vimexpProject.m_scene.m_StringsStore, s_name, s_value, s_group);
        }
    }

    class EvvirelProjectTools
    {

        public EvvirelProjectTools()
        {

        }
    }
}


namespace Evvirel {
    /// <summary>
    /// RhinoEvvirelExportControl
    /// </summary>
    public partial class RhinoEvvirelExportControl : UserControl {
        public bool IsEventsEnabled { get; private set; }
        /// <summary>
        /// Constructor.
        /// </summary>
        public RhinoEvvirelExportControl()
        {
            InitializeComponent();

            IsEventsEnabled = false;
            this.IsVisibleChanged += new DependencyPropertyChangedEventHandler(OnPanelVisibleChanged);
        }

        private void OnPanelVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            DebugWriteMethod();
            EnablePanelEvents((bool)e.NewValue);
        }

        /// <summary>
        /// Subscriptions change only when bEnable differs from IsEnabled. IsEnabled is then set to
        /// match, so repeating the same state never adds the handlers twice.
        /// </summary>
        private void EnablePanelEvents(bool bEnable) // controlled by visibility
        { 
            if(bEnable != this.IsEnabled)
            { 
                if (bEnable)
                {
                    RhinoDoc.SelectObjects += OnSelectObjects;
                    RhinoDoc.DeselectObjects += OnDeselectObjects;
                    RhinoDoc.DeselectAllObjects += OnDeselectAllObjects;
                }
                else
                {
                    RhinoDoc.SelectObjects -= OnSelectObjects;
                    RhinoDoc.DeselectObjects -= OnDeselectObjects;
                    RhinoDoc.DeselectAllObjects -= OnDeselectAllObjects;
                }
            }

            this.IsEnabled = bEnable;
        }

        private void OnSelectObjects(object sender, RhinoObjectSelectionEventArgs e)
        {
            DebugWriteMethod();
        }
        private void OnDeselectObjects(object sender, RhinoObjectSelectionEventArgs e)
        {
            DebugWriteMethod();
        }
        private void OnDeselectAllObjects(object sender, RhinoDeselectAllObjectsEventArgs e)
        {
            DebugWriteMethod();
        }

        private void DebugWriteMethod()
        {
        }

        /// <summary>
        /// Tells peers which file is open before asking for an export. The name is the document
        /// path, then the name recorded when the document began opening, then "unnamed". The export
        /// command is sent even when no document or app instance exists.
        /// </summary>
        private void ExportToEvvirelClick(object sender, RoutedEventArgs e)
        {
            if (MarkersApp.Instance != null && RhinoDoc.ActiveDoc != null)
            {
                var fileName = !string.IsNullOrEmpty(RhinoDoc.ActiveDoc.Path) ? RhinoDoc.ActiveDoc.Path : !string.IsNullOrEmpty(vimexpProject.m_file_opened) ? vimexpProject.m_file_opened : "unnamed";
                MarkersApp.Instance.DocumentOpened(fileName);
            }
            (ServiceClient.Singleton.appMaster as AppCadMasterClient).CmdExport();
        }

    }

    public class SceneDesc : vim.Vimexp2.SceneDescriptor
    {
        public double m_scale = 1d;

        /// <summary>
        /// The hour is fixed at 12. Units follow the document's unit system, and any system not
        /// listed is treated as feet.
        /// </summary>
        public SceneDesc()
        {
            data.hour = 12;
            switch(RhinoDoc.ActiveDoc.ModelUnitSystem)
            {
                // Each m_scale is the size of one foot in the chosen unit. Feet give 1 and inches
                // give 12.
                case Rhino.UnitSystem.Meters: data.units = vimexp.Units.METERS; m_scale = 0.3047999902464003; break;
                case Rhino.UnitSystem.Centimeters: data.units = vimexp.Units.CENTIMETERS; m_scale = 30.47999902464; break;
                case Rhino.UnitSystem.Millimeters: data.units = vimexp.Units.MILLIMETERS; m_scale = 304.7999902464; break;
                case Rhino.UnitSystem.Inches: data.units = vimexp.Units.INCHES; m_scale = 12; break;
                case Rhino.UnitSystem.Yards: data.units = vimexp.Units.YARDS; m_scale = 0.333333; break;
                case Rhino.UnitSystem.Kilometers: data.units = vimexp.Units.KILOMETERS; m_scale = 0.0003047999902; break;
                case Rhino.UnitSystem.Microinches: data.units = vimexp.Units.MICROINCHES; m_scale = 12000000; break;
                case Rhino.UnitSystem.Microns: data.units = vimexp.Units.MICROMETERS; m_scale = 304799.9902464; break;

                default: data.units = vimexp.Units.FEET; m_scale = 1; break;
            }
        }
    }

    class Scene : vimexp.Scene
    {
        public Dictionary<vimexp.Guid, vimexp.Guid> m_definitions;

        public Scene(vimexp.Project.Scene sc) : base(sc)
        {
            m_definitions = new Dictionary<vimexp.Guid, vimexp.Guid>();
        }
    }
}
