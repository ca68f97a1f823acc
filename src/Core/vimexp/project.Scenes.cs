/*
 * Holds per-document scene state: id, source path, tree node and a SQLite property database. A
 * reference scene borrows that database from the scene it refers to. CreatePropsDB opens the
 * database under the branch folder; CommitProps later disposes it and calls ResetProps.
 */
using System;
using System.Collections.Generic;
using SQLite;
using vimexp;
using vim;
using System.Runtime.CompilerServices;
using amazon.lib;
using System.IO;

namespace vimexp
{
    public partial class Project
    {
        public void UpdateCurrentCadBasePoints(ModelBasePoints bp)
        {
            // The first call adopts the bp object itself; later calls copy its two points into the
            // existing instance.
            if (data.linkLoc.base_points == null)
            {
                data.linkLoc.base_points = bp;
            }
            else
            {
                data.linkLoc.base_points.project_base_point = bp.project_base_point;
                data.linkLoc.base_points.survey_point = bp.survey_point;
            }
        }

        public class Scene
        {
            private ralveto.Project prj;
            string _dbPath;
            /// <summary>
            /// A scene without its own path or connection reports those of refScene, so reference
            /// scenes share the original's database.
            /// </summary>
            public string dbPath { get { return _dbPath == null ? refScene._dbPath : _dbPath; } private set { _dbPath = value; } }
            SQLiteConnection _dbProps;
            public SQLiteConnection dbProps { get { return _dbProps == null ? refScene._dbProps : _dbProps; } }
            public string sceneId;   
            public string path;      
            public VimedTreeNode node;
            public Scene refScene = null;
            
            public void ResetProps()
            {
                // Clears only this scene's own reference; it does not close the connection.
                _dbProps = null;
            }

            public bool IsEqual(string sceneId, Transform_d trans)
            {
                return this.sceneId == sceneId && Transform_d.transformsEqual(node.transform, trans);
            }

            public Scene(ralveto.Project prj)
            {
                this.prj = prj;
            }
            
            public string SceneDir { get { return Path.Combine(prj.CurrentBranchFolderPath(), SceneLocalDir); } }
            public string SceneLocalDir { get { return ralveto.Project.getCloudScenePath(sceneId); } }

            /// <summary>
            /// Fixed name of the per-scene vimexp data file; CommitProps renames it to the cloud
            /// hash after commit.
            /// </summary>
            public static string VimexpName = "test.vimexp";
            public string VimexpPath { get { return Path.Combine(SceneDir, VimexpName); } }

            public void CreatePropsDB(string path)
            {
                // Without a path, a new relative path is built from the scene's local directory
                // and a 32-hex-digit GUID with a .db extension. dbPath stays relative, while the
                // connection gets the absolute path under the current branch folder.
                dbPath = string.IsNullOrEmpty(path) ? Path.Combine(SceneLocalDir, Path.ChangeExtension(System.Guid.NewGuid().ToString("N"), "db")) : path;

                string db_path = Path.Combine(prj.CurrentBranchFolderPath(), dbPath);
                ralveto.Utils.EnsureDirectory(db_path);

                _dbProps = new SQLiteConnection(db_path, true);
                ralveto.db.Utils.TuneAndStart(dbProps);
                ralveto.db.Utils.InitTables(dbProps, ralveto.db.PropVer.first, new List<Type> { typeof(PhaseDesc) });
            }
        }

        public class SceneRes
        {
            public Scene scene;
            /// <summary>
            /// False when AddScene2 returned an already open scene with the same id and transform.
            /// </summary>
            public bool newAdded;
        }
    }
}
