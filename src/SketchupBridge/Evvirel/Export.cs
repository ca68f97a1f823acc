using System;
using System.Collections.Generic;
using System.IO;
using amazon.lib;
using vim;
using vim.Vimexp2;
using Guid = vimexp.Guid;

namespace Evvirel
{
    /// <summary>The SketchUp scene being exported: the groups' positions, the materials by name, the mesh the faces go into.</summary>
    class Scene : vimexp.Scene
    {
        public string m_scene_name = string.Empty;
        public Position_Component m_curpos;
        public Dictionary<string, Guid> m_materials = new Dictionary<string, Guid>();
        public Guid m_matId = Guid.Empty;
        public string m_sk_def_active = string.Empty;
        public Dictionary<string, Light_Component> m_lc = new Dictionary<string, Light_Component>();

        // The mesh being filled, where it is placed, its materials and the material of its last face.
        Mesh m_mesh;
        Position_Component m_meshPos;
        MaterialLinker m_linker;
        Guid m_lastMat = Guid.Empty;

        public Scene(vimexp.Project.Scene sc) : base(sc, false)
        {
            m_meshes = new HashSet<Guid>();
            if (!string.IsNullOrEmpty(sc.sceneId))
                m_scene_name = Path.GetFileName(sc.sceneId);
        }

        protected override void CreateMeshes()
        {
        }

        protected override string SceneName
        {
            get { return m_scene_name; }
        }

        /// <summary>A material is kept by name (dll_hasMaterial) and becomes the current one for the faces that follow.</summary>
        public void Add(MaterialDesc material)
        {
            if (!m_materials.ContainsKey(material.data.name))
            {
                m_materials.Add(material.data.name, material.Id);
                base.Add(material);
            }
            m_matId = material.Id;
        }

        /// <summary>A mesh made whole (an image box) with the linker of its materials.</summary>
        public void Add(Mesh mesh, Guid linkerId)
        {
            mesh.m_mLinker = null;
            base.Add(mesh);
        }

        /// <summary>
        /// Faces of one component definition (def_guid) in the current group go into one mesh, a
        /// surface per run of faces with the same material; another definition starts a new mesh.
        /// </summary>
        public void AddFace(int polygon_count, object obj_face, string def_guid)
        {
            if (m_mesh != null && def_guid != m_sk_def_active)
                CloseCurrentMesh();
            if (m_mesh == null)
            {
                m_mesh = new Mesh();
                m_linker = new MaterialLinker();
                // Placed where the current group is now (a component of the group's position).
                m_meshPos = new Position_Component(m_curpos, m_curpos != null ? m_curpos.data_prop_id : Guid.Empty);
                m_sk_def_active = def_guid;
            }
            bool same = m_linker.data.materials.Count > 0 && m_lastMat == m_matId;
            if (!same)
                m_linker.data.materials.Add(m_matId);
            m_lastMat = m_matId;
            m_mesh.AddFace(polygon_count, obj_face, def_guid, same);
        }

        /// <summary>The filled mesh becomes an object placed where its group was when its first face came.</summary>
        public void CloseCurrentMesh()
        {
            Mesh mesh = m_mesh;
            m_mesh = null;
            if (mesh == null || mesh.NumPoints == 0)
                return;
            mesh.Close();
            m_linker.CalculateGuid();
            mesh.m_mLinker = m_linker;
            Add(m_linker);
            base.Add(mesh);
            var pos = m_meshPos;
            var desc = new MeshObjectDesc(mesh.Id, m_linker.Id, pos.data_prop_id, mesh.GetTypeOfMesh());
            Add(desc);
            pos.data_model_id = desc.Id;
            AddBBoxPoint(mesh, pos);
            pos.UpdateByOffset(mesh.vOffset);
            Add(pos);
        }
    }

    /// <summary>
    /// The groups' transforms, nested as the extension walks the model. A transform comes as SketchUp's
    /// Transformation#to_a (16 numbers, column by column: x axis, y axis, z axis, origin) in SketchUp's axes
    /// and is kept in the viewer's, (x, z, -y) as the faces are, its rows the images of the axes.
    /// </summary>
    static class TransformStack
    {
        class Level
        {
            public vimexp.Matrix3x3d rotation;
            public vimexp.Vector3d position;
            public Position_Component component;
        }

        static readonly Stack<Level> levels = new Stack<Level>();

        public static void Clear()
        {
            levels.Clear();
        }

        static vimexp.Vector3d Axis(Array a, int at)
        {
            return new vimexp.Vector3d { x = Convert.ToDouble(a.GetValue(at)), y = Convert.ToDouble(a.GetValue(at + 2)), z = -Convert.ToDouble(a.GetValue(at + 1)) };
        }

        public static Position_Component PushTransform(object obj_transform)
        {
            Array a = obj_transform as Array;
            vimexp.Vector3d x = new vimexp.Vector3d { x = 1 }, y = new vimexp.Vector3d { y = 1 }, z = new vimexp.Vector3d { z = 1 }, t = new vimexp.Vector3d();
            if (a != null && a.Length >= 15)
            {
                x = Axis(a, 0);
                y = Axis(a, 8);
                var sy = Axis(a, 4);
                z = new vimexp.Vector3d { x = -sy.x, y = -sy.y, z = -sy.z };
                t = Axis(a, 12);
            }
            Level parent = levels.Count > 0 ? levels.Peek() : null;
            var level = new Level();
            if (parent == null)
            {
                level.rotation = new vimexp.Matrix3x3d { m00 = x.x, m01 = x.y, m02 = x.z, m10 = y.x, m11 = y.y, m12 = y.z, m20 = z.x, m21 = z.y, m22 = z.z };
                level.position = t;
            }
            else
            {
                var p = parent.rotation;
                Func<vimexp.Vector3d, vimexp.Vector3d> r = v => new vimexp.Vector3d
                {
                    x = v.x * p.m00 + v.y * p.m10 + v.z * p.m20,
                    y = v.x * p.m01 + v.y * p.m11 + v.z * p.m21,
                    z = v.x * p.m02 + v.y * p.m12 + v.z * p.m22,
                };
                var rx = r(x); var ry = r(y); var rz = r(z); var rt = r(t);
                level.rotation = new vimexp.Matrix3x3d { m00 = rx.x, m01 = rx.y, m02 = rx.z, m10 = ry.x, m11 = ry.y, m12 = ry.z, m20 = rz.x, m21 = rz.y, m22 = rz.z };
                level.position = new vimexp.Vector3d { x = rt.x + parent.position.x, y = rt.y + parent.position.y, z = rt.z + parent.position.z };
            }
            levels.Push(level);
            level.component = new Position_Component(parent != null ? parent.component : null, Guid.Empty);
            return level.component;
        }

        /// <summary>The transform of the innermost group (the identity outside any group).</summary>
        public static void GetCurrent(out vimexp.Matrix3x3d rotation, out vimexp.Vector3d position)
        {
            if (levels.Count == 0)
            {
                rotation = vimexp.Matrix3x3d.CreateIdentity();
                position = new vimexp.Vector3d();
                return;
            }
            rotation = levels.Peek().rotation;
            position = levels.Peek().position;
        }

        /// <summary>Leaves the innermost group: the enclosing group's position becomes current (null at the top).</summary>
        public static Position_Component PopTransform()
        {
            if (levels.Count > 0)
                levels.Pop();
            return levels.Count > 0 ? levels.Peek().component : null;
        }

        /// <summary>A new position at the innermost group's transform (a light there).</summary>
        public static Position_Component PeekPosition()
        {
            return new Position_Component(levels.Count > 0 ? levels.Peek().component : null, Guid.Empty);
        }
    }

    /// <summary>The scene's camera and sun: SketchUp's camera (eye, direction, up in SketchUp's axes), the shadow time; the camera is the home view of the export's viewpoints.</summary>
    class SceneDesc : SceneDescriptor
    {
        public SceneDesc(object obj_pos, object obj_dir, object obj_up, long shadowinfo, VSHEETS sheets)
        {
            data.units = vimexp.Units.INCHES;
            data.cam_pos = Viewpoints.ToViewer(obj_pos);
            data.cam_dir = Viewpoints.ToViewer(obj_dir);
            data.cam_up = Viewpoints.ToViewer(obj_up);
            data.location = new vimexp.ProjectLocation();
            DateTime date = new DateTime(1970, 1, 1).AddSeconds(shadowinfo);
            data.month = date.Month;
            data.day = date.Day;
            data.hour = date.Hour;
            data.minutes = date.Minute;
            Viewpoints.Add(sheets, "Camera", "camera", obj_pos, obj_dir, obj_up);
            sheets.Viewpoints.homeGuid = "camera";
            // The export's viewpoints are these sheets': the project takes them when it closes.
            InitialProject.planesExp = sheets;
        }
    }

    /// <summary>SketchUp's scenes (pages) as viewpoints.</summary>
    static class Viewpoints
    {
        internal static vimexp.Vector3 ToViewer(object obj)
        {
            Array a = (Array)obj;
            return new vimexp.Vector3 { x = (float)Convert.ToDouble(a.GetValue(0)), y = (float)Convert.ToDouble(a.GetValue(2)), z = -(float)Convert.ToDouble(a.GetValue(1)) };
        }

        internal static void Add(VSHEETS sheets, string name, string guid, object pos, object dir, object up)
        {
            var p = ToViewer(pos);
            var d = ToViewer(dir);
            var u = ToViewer(up);
            sheets.Add(new SViewPoint
            {
                name = name,
                guid = guid,
                camera = new CameraTransform
                {
                    positionBind = new vim.Vector3d(p.x, p.y, p.z),
                    forwardBind = new vim.Vector3(d.x, d.y, d.z),
                    upBind = new vim.Vector3(u.x, u.y, u.z),
                    type = CameraTransform.CameraType.Perspective,
                    fov = 45,
                    viewToWorldScale = 1
                },
                viewType = SViewPoint.ViewType.CAD,
                existBind = true,
                owningSourceId = vimexpProject.m_current_scene.m_scene_name,
            });
        }

        /// <summary>obj_viewpoints: per scene its name, then eye, direction and up (3 numbers each).</summary>
        public static void CreateViewpoints(object obj_viewpoints, VSHEETS sheets)
        {
            Array a = (Array)obj_viewpoints;
            for (int i = 0; i + 9 < a.Length; i += 10)
            {
                string name = (string)a.GetValue(i);
                Func<int, double[]> v = at => new[] { Convert.ToDouble(a.GetValue(at)), Convert.ToDouble(a.GetValue(at + 1)), Convert.ToDouble(a.GetValue(at + 2)) };
                Add(sheets, name, "scene-" + name, v(i + 1), v(i + 4), v(i + 7));
            }
        }
    }

    /// <summary>The project the export writes into, and its one scene.</summary>
    static class vimexpProject
    {
        public static vimexp.Project m_vib_project;
        public static Scene m_current_scene;

        /// <summary>Opens the project scene the export names for the model file; false when it cannot.</summary>
        public static bool InitProject(ExportArgs args, string scene_name, DateTime date, double latitude, double longitude, double northAngle)
        {
            try
            {
                var scene_data = new SceneDescriptor();
                scene_data.data.units = vimexp.Units.INCHES;
                ralveto.Utils.SetUnitScale(scene_data.GetUnitScale());
                var site = new SiteLocation { Latitude = latitude, Longitude = longitude, Angle = northAngle, PlaceName = string.Empty };
                m_vib_project = InitialProject.OpenProject(args, scene_data.data, site);
                if (m_vib_project == null)
                    return false;
                string scene_id = Hash.Long(Path.GetFileName(scene_name)).ToString();
                CadModelMergeData md = args.scene_merge_params != null ? args.scene_merge_params.models[0] : null;
                var sc = m_vib_project.AddScene(scene_id, scene_name, Transform_d.CreateIdentity(), null, md);
                m_current_scene = new Scene(sc);
                return true;
            }
            catch (Exception e)
            {
                Log.WriteError("InitProject", e);
                return false;
            }
        }

        /// <summary>Closes the scene and commits the project (with the viewpoints) when the scene closed well.</summary>
        public static ResultInfo Close()
        {
            ResultInfo res;
            try
            {
                res = m_current_scene.Close(m_vib_project, false);
                if (res.res == Result.NoMesh)
                    res = ResultInfo.Ok;
            }
            catch (Exception e)
            {
                Log.WriteError("scene.Close", e);
                res = new ResultInfo(Result.ExportError, e.Message);
            }
            ResultInfo save = InitialProject.Close(!res.IsOk, true);
            return res.IsOk ? save : res;
        }
    }
}
