using System.Collections.Generic;
using System.IO;
using amazon.lib;
using vimexp;
using static vimexp.MeshDesc;

namespace MellaLor
{
    /// <summary>
    /// The scene of one imported file: its MTL materials by name, and the objects (mesh, material
    /// linker, properties, position) that the OBJ reader and ImportRCP hand in.
    /// </summary>
    internal class Scene : vimexp.Scene
    {
        public readonly string file_name;
        readonly Dictionary<string, Materilal> materials = new Dictionary<string, Materilal>();
        Materilal defaultMaterial;

        public Scene(Project.Scene sc, string file_name) : base(sc)
        {
            this.file_name = file_name;
        }

        /// <summary>
        /// Reads a material library (relative to the imported file) into the scene. The first call also
        /// adds the default material that objects without a material get; a missing library adds nothing more.
        /// </summary>
        public void ParseMatLib(string libName)
        {
            if (defaultMaterial == null)
            {
                defaultMaterial = new Materilal();
                Add(defaultMaterial);
            }
            string path = Path.Combine(Path.GetDirectoryName(file_name), libName);
            if (!File.Exists(path))
            {
                Log.Write("Material library not found : '{0}'", path);
                return;
            }
            Materilal mat = null;
            foreach (string line in File.ReadAllLines(path))
            {
                string[] words = line.Trim().Split(new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
                if (words.Length < 2)
                    continue;
                switch (words[0].ToLower())
                {
                    case "newmtl":
                        AddMaterial(mat);
                        mat = new Materilal(words);
                        break;
                    case "kd": mat?.SetColor(words, true); break;
                    case "ks": mat?.SetColor(words, false); break;
                    case "d": mat?.SetTransparency(words, false); break;
                    case "tr": mat?.SetTransparency(words, true); break;
                    case "map_kd": mat?.SetTextureMap(words, true, false, this); break;
                    case "map_bump":
                    case "bump": mat?.SetTextureMap(words, false, false, this); break;
                    case "map_d": mat?.SetTextureMap(words, true, true, this); break;
                }
            }
            AddMaterial(mat);
        }

        /// <summary>A material's id follows its content, so it is added once all its lines are read.</summary>
        void AddMaterial(Materilal mat)
        {
            if (mat == null)
                return;
            Add(mat);
            materials[mat.data.name] = mat;
        }

        /// <summary>The material named by usemtl; the default one when the libraries lack it.</summary>
        public Materilal GetMaterial(string name)
        {
            Materilal mat;
            return materials.TryGetValue(name, out mat) ? mat : defaultMaterial;
        }

        /// <summary>
        /// Stores one object: its mesh, its material linker (the default material when it has none), its
        /// properties, a descriptor joining them and its position at pos. An OBJ object without faces is
        /// dropped.
        /// </summary>
        public void HandleObect(Mesh mesh, Mat_Linker linker, Propetry prop, Vector3d pos)
        {
            // A point-cloud part comes with its one surface (ImportRCP.createPointMesh); Check closes an OBJ object's surfaces.
            if (mesh.data.topology == TopologyType.Points)
                mesh.CalculateGuid(0);
            else if (!mesh.Check())
            {
                stats.empty_meshes++;
                return;
            }
            if (linker.data.materials.Count == 0)
                linker.data.materials.Add(defaultMaterial.Id);
            Add(mesh);
            Add(linker);
            Add(prop);
            var desc = new MeshObjectDesc(mesh.Id, linker.Id, prop.Id);
            Add(desc);
            var position = new Position(prop.Id, pos);
            position.data_model_id = desc.Id;
            AddBBoxPoint(mesh, position);
            position.UpdateByOffset(mesh.vOffset);
            Add(position);
        }
    }
}
