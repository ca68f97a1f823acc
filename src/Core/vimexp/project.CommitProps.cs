/*
 * Finishes a property session in two stages. For each original scene whose vimexp file exists, it
 * indexes and commits the scene's SQLite property database, updates the scene's cloud location and
 * renames its data file. Every original scene's database is then closed. After that, CommitProps
 * either returns on cancel or runs try_transaction_commit, which writes the remapped document
 * contents, the e-settings and the view points. writeESettings rebuilds the e-settings blob from
 * the previous copy and stores it as a new content file.
 */
using amazon.lib;
using System;
using System.Linq;
using System.IO;
using vim.Vimexp2; 
using vim;
using ralveto;

namespace vimexp
{
    public partial class Project
    {
        public ResultInfo CommitProps(IPlansExporter planesExp, vimexp.SceneDesc sceneDef, SiteLocation siteLocation, bool cancel, bool export3d)
        {
            using (new ralveto.Utils.LogStopwatch(cancel ? "ClosingProps" : "CommitProps", null, false, false))
            {
                // New indices for non-master scenes start right after the master scenes and
                // increase in scene-list order.
                int id = data.MasterScenesCount;

                // Example: with two master scenes and three added ones, the table has length 5 and
                // starts as [0, 1, -1, -1, -1]. Master scenes keep their positions; entries left
                // at -1 mark scenes that addDocContents drops.
                var scene_remaps = new int[data.MasterScenesCount + scenes.Count];
                for (int i = 0; i < scene_remaps.Length; i++)
                    scene_remaps[i] = i < data.MasterScenesCount ? i : -1;

                foreach (var scene in scenes)
                {
                    // Reference scenes use the original's database, so they get no remap entry, no
                    // disposal and no ResetProps here.
                    if (scene.refScene != null)
                        continue; // завершение контента-ссылки будет обработано в завершении оригинального контента
                    bool hasVimDataFile = File.Exists(scene.VimexpPath);

                    if (!export3d || hasVimDataFile || hasData(scene))
                    {
                        scene_remaps[scene.node.index] = id++;
                    }
                    else
                    {
                        scene_remaps[scene.node.index] = -1;
                    }

                    // Indexing and cloud-link updates happen only when the scene's vimexp file
                    // exists and the session is not being cancelled.
                    var updateCloudLink = hasVimDataFile && !cancel;

                    using (new ralveto.Utils.LogStopwatch(string.Format("{2} id='{0}' src='{1}'", scene.sceneId, scene.path, cancel ? "closing" : "commit scene"), null, true, true))
                    {
                        if (updateCloudLink)
                        {
                            using (new ralveto.Utils.LogStopwatch("creating db indexes", null, true, true))
                            {
                                scene.dbProps.ExecuteScalar<string>("CREATE INDEX StringsIndx on StringsDictionary (Id)");
                                // The index set depends on the property schema version. The first
                                // version indexes PropertyKeysValues3 and Properties; otherwise
                                // PropertyKeysValues is indexed.
                                if (Saver._prop_ver == ralveto.db.PropVer.first)
                                {
                                    scene.dbProps.ExecuteScalar<string>("CREATE INDEX PropertyIndx on PropertyKeysValues3 (Id)");
                                    scene.dbProps.ExecuteScalar<string>("CREATE INDEX PropertyPropIdIndx on Properties (PropId)");
                                }
                                else
                                {
                                    scene.dbProps.ExecuteScalar<string>("CREATE INDEX PropertyIndx on PropertyKeysValues (Id)");
                                }
                                scene.dbProps.ExecuteScalar<string>("CREATE INDEX ObjectPropertiesIndx on ObjectPropertiesHierarchy (Id)");
                                scene.dbProps.ExecuteScalar<string>("CREATE INDEX ObjectsInSceneIndx on ObjectsInSceneHierarchy (EvvirelId)");
                                scene.dbProps.ExecuteScalar<string>("CREATE INDEX ObjectsInSceneParentIndx on ObjectsInSceneHierarchy (ParentObject)");

                                scene.dbProps.Commit();
                            }

                            try
                            {
                                // The size is logged for information only; any failure while
                                // reading it is swallowed.
                                Log.Write("db file size : {0}", new FileInfo(scene.dbProps.DatabasePath).Length.ToSizeString(false));
                            }
                            catch { }
                        }

                        // The database is closed for every original scene, whether it was
                        // committed or not; ResetProps below then drops the connection reference.
                        scene.dbProps.Dispose();
                    }


                    if (updateCloudLink && scene.refScene == null)
                    {
                        // The scene's PropsLocs slot is overwritten in place, so its index must
                        // already exist; otherwise the case is only logged.
                        if (scene.node.index < PropsLocs.list.Count)
                        {
                            var cloudLoc = ralveto.Utils.LocalItemLocation(scene.dbPath, CurrentBranchFolderPath());
                            cloudLoc.cloud_flags = 1;

                            PropsLocs.list[scene.node.index] = cloudLoc;
                            
                            // The vimexp file beside the database is renamed to the location's
                            // hash plus .vimexp, which ties the data file to the committed
                            // database.
                            string lastSceneDir = Path.GetDirectoryName(Path.Combine(CurrentBranchFolderPath(), cloudLoc.file_name));
                            string vpath = Path.Combine(lastSceneDir, Scene.VimexpName);
                            string vhash = Path.Combine(lastSceneDir, cloudLoc.hash + ".vimexp");
                            if (File.Exists(vpath))
                                ralveto.Utils.TryMove(vpath, vhash, true, CurrentBranchFolderPath());
                        }
                        else
                        {
                            Log.Write("CommitProps : unexpected sc.node.index < PropsLocs.list.Count ({0}/{1})", scene.node.index, PropsLocs.list.Count);
                        }
                    }

                    scene.ResetProps();
                }

                // On cancel, no project content is written, although the databases above have
                // already been closed.
                if (cancel)
                {
                    return new ResultInfo(Result.UserCanceled, null, null);
                }

                return try_transaction_commit(s => {
                    string title = Title;

                    if (scenes.Count > 0)
                    {
                        addDocContents(scene_remaps, export3d);

                        // The view points get the project Title unless the first scene has a
                        // non-empty sceneId.
                        if (!string.IsNullOrEmpty(scenes[0].sceneId))
                            title = scenes[0].sceneId;
                    }
                    writeESettings(sceneDef, siteLocation);

                    if (planesExp != null)
                    {
                        try
                        {
                            bool modelExists = true;
                            SViewPoints.SaveToProject(this, planesExp, title, modelExists);
                        }
                        catch (Exception)
                        {
                            throw;
                        }
                    }
                    return ResultInfo.Ok;
                });
            }
        }

        /// <summary>
        /// Сохранение дополнительных настроек проекта .e-типа
        /// </summary>
        private void writeESettings(vimexp.SceneDesc sceneDef = null, SiteLocation siteLocation = null)
        {
            // At most one e_settings content is kept per revision; a second call in the same
            // revision leaves the existing one in place.
            if (ExistBranchContent(ralveto.db.ContentType.e_settings, currentProjectRev))
            {
                Log.Write("writeESettings : already exist in current revision [{0}]", currentProjectRev.branch_type);
                return; // do nothing
            }

            MemoryStream ms = new MemoryStream();
            var prev = GetContent(ralveto.db.ContentType.e_settings);

            try
            {
                // The previous settings are copied into memory and rewound, so
                // writeProjectSettings starts from them. With no previous content the stream
                // starts empty, and the last argument says so.
                if (prev != null)
                {
                    using (FileStream fi = File.OpenRead(prev.FullLocalPathByIndex(0)))
                    {
                        ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(fi, ms, new byte[65536]);
                        ms.Position = 0;
                    }
                }

                {
                    // This block only logs the inputs as JSON; its output is not written to the
                    // settings file.
                    LitJson.JsonWriter jw = new LitJson.JsonWriter();
                    JsonMapper.ToJson(sceneDef, jw);
                    var sd = jw.ToString();
                    jw.Reset();
                    var sl = "null";
                    if (siteLocation != null)
                    {
                        JsonMapper.ToJson(siteLocation, jw);
                        sl = jw.ToString();
                    }
                    Log.Write("writeESettings : sceneDef: '{0}'\n sl:'{1}' ", sd, sl);
                }

                Utils.writeProjectSettings(ms, sceneDef, siteLocation, 0, prev == null);

                var db_path = CurrentBranchFolderPath();
                // Each save creates a new GUID-named file under .project in the branch folder and
                // never overwrites an earlier one.
                var fname = ".project/" + System.Guid.NewGuid().ToString();
                var outp = Path.Combine(db_path, fname);
                ralveto.Utils.EnsureDirectory(outp);
                using (FileStream fo = File.Create(outp))
                {
                    // Truncating at the current position drops any bytes of the previous content
                    // that lie past where writeProjectSettings stopped, before the copy from the
                    // start.
                    ms.SetLength(ms.Position);
                    ms.Position = 0;
                    ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(ms, fo, new byte[65536]);
                }

                saveContent(ralveto.db.ContentType.e_settings, sqliteConnection, currentProjectRev.id, 0, db_path, fname);
            }
            catch (Exception e)
            {
                // Failures are logged and not rethrown, so a settings error does not abort the
                // surrounding commit.
                Log.Write("Error while saving e_settings : '{0}'", e.Message);
            }
            finally
            {
                if (ms != null)
                {
                    ms.Dispose();
                    ms = null;
                }
            }
        }

        bool hasData(Scene scene)
        {
            return true;
        }
    }
}
