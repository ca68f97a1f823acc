/*
 * Holds the export session and writes the binary scene file. InitialProject keeps the open project
 * and its scene description in static fields between OpenProject and Close; Close commits
 * properties and sheets, updates the stored scene description and disposes the project.
 * ThreadSaver writes objects under a lock shared by all instances: Init opens the file and writes
 * the header, WriteSceneObject hands components to the Saver's database or appends objects as
 * chunks, and Close adds blob sections, header, version table, serialized scene definition and a
 * trailing offset. VIMEXP_File_DESCRIPTOR tracks chunks, per-type sizes and the scene definition.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using amazon.lib;
using ralveto;

namespace vim.Vimexp2 {
    public class SceneObject {
        public Guid Id { get; set; }
        public Guid PropId { get; set; }
        public vPos_component pos { get; set; }
        public vProp_Component prop { get; set; }
        public Guid PosId { get; set; }
        public NodeType NodeType;
        public Guid FamilyId = Guid.Empty;
    }

    public static class InitialProject {
        #region private variables
        /// <summary>
        /// Set by OpenProject and cleared by Close; null means no session is open, which
        /// WritePreview and Close check.
        /// </summary>
        private static vimexp.Project prj = null;
        private static vimexp.SceneDesc sceneDesc;
        private static SiteLocation siteLocation;
        private static PositioningType positioning;
        #endregion private variables

        #region public variables
        /// <summary>
        /// Assigned from outside; Close passes it to CommitProps and then resets it to null.
        /// </summary>
        public static IPlansExporter planesExp;
        #endregion public variables

        //Initializing and proccessing section
        public static vimexp.Project OpenProject(ExportArgs export_args, vimexp.SceneDesc sceneDesc, SiteLocation siteLocation = null) {
            try {
                // A missing scene description is replaced by one with a new id and a default
                // location, so later calls find it set.
                if (sceneDesc == null) {
                    amazon.lib.Log.Write("Achtung : InitialProject::OpenProject.sceneDesc is null, creating default");
                    sceneDesc = new vimexp.SceneDesc() { id = new vimexp.Guid(), location = new vimexp.ProjectLocation() };
                }
                InitialProject.sceneDesc = sceneDesc;
                InitialProject.siteLocation = siteLocation;
                positioning = export_args.export_params.positioning;

                prj = vimexp.Project.Open(ProjectReference.MakeFilePath(export_args.project_folder_name));

                prj.Prj4_SelectRevisonById( export_args.project_revision_id );
                prj.CurrentDocId = export_args.document_cad_id;

                return prj;
            } catch (Exception e) {
                // Any failure disposes the partly opened project and returns null, so callers must
                // check the result.
                Log.Write("Project open error: {0}", e.ToString());
                if (prj != null) prj.Dispose();
                prj = null;
                return prj;
            }
        }

        public static void WritePreview(System.IO.Stream stream) {
            if (prj != null) prj.Prj4_UpdateTrumb(stream, "image/jpeg", true);
        }

        public static void UpdateProjectLocation(vimexp.ProjectLocation projLoc) {
            // Relies on sceneDesc being set, as OpenProject ensures; the overload below creates it
            // when missing.
            sceneDesc.location = projLoc;
        }

        public static void UpdateProjectLocation(SProjectLocation projLoc) {
            if (sceneDesc == null)
                sceneDesc = new vimexp.SceneDesc();
            // A null location is replaced by a default one rather than clearing the field, so the
            // location stays non-null.
            sceneDesc.location = projLoc == null ? new vimexp.ProjectLocation() : new vimexp.ProjectLocation(projLoc);
        }

        public static SProjectLocation GetProjectLocation() {
            if (sceneDesc != null && sceneDesc.location != null)
                return sceneDesc.location.ToSProjectLocation();
            return null;
        }

        private static void updateSceneDesc() {
            // The stored description supplies the project location and clash options, kept as they
            // were; only positioning comes from this session. If none is stored, those fields are
            // passed as null.
            var old = prj.Prj4_GetSceneDesc();
            prj.Prj4_UpdateSceneDesc(new vim.SceneDescContent() {
                project_location = old?.Data.project_location,
                positioning = positioning,
                apply_project_location = true,
                sync_clashes_options = old?.Data.sync_clashes_options,
            });
        }

        public static ResultInfo Close(bool cancel, bool export3d) {
            // NotStarted is returned when no project is open; the exporter is cleared in every
            // case.
            var result = new ResultInfo(amazon.lib.Result.NotStarted);
            if (prj != null) {
                result = prj.CommitProps(planesExp, sceneDesc, siteLocation, cancel, export3d);
                // The scene description is updated only after a successful, non-cancelled commit,
                // but the project is disposed either way.
                if (!cancel && result.IsOk) {
                    if (sceneDesc != null) {
                        if (sceneDesc.location == null) sceneDesc.location = new vimexp.ProjectLocation();
                        updateSceneDesc();
                    } else {
                        amazon.lib.Log.Write("WARNING : sceneDesc is null");
                    }
                }
                prj.Dispose();
                prj = null;
            }
            planesExp = null;

            return result;
        }
    }

    internal class Chunk {
        public ushort m_vimexp_type;
        public Byte m_version;
        public long m_position;
        public Chunk(vim.Vimexp2.IVIMEXP_Object obj, BinaryWriter writer) {
            // Records where the object's bytes start; AddChunkInformation later subtracts this
            // from the end position to get its size.
            m_vimexp_type = (ushort)obj.VIMEXP_object_type;
            m_position = writer.BaseStream.Position;
        }
        public void Write( BinaryWriter writer) {
            writer.Write(m_vimexp_type);
            writer.Write(m_position);
        }
    }
    internal class TypeStatistic {
        public uint m_count;
        public uint m_length;
    }
    internal class VIMEXP_File_DESCRIPTOR {
        public List<Chunk> m_chunks = new List<Chunk>();
        public Dictionary<int, TypeStatistic> m_statistic = new Dictionary<int, TypeStatistic>();
        public void InitStatistic() {
            m_statistic.Clear();
            int count = Enum.GetValues(typeof(VIMEXP_TYPE)).Length;
            // One empty entry is made for each numeric value from HEADER up to one below the
            // number of enum members; types outside that range are not counted.
            for (VIMEXP_TYPE i = VIMEXP_TYPE.HEADER; (ushort)i < count; ++i) {
                var stat = new TypeStatistic();
                m_statistic.Add((ushort)i, stat);
            }

        }
        public void AddChunkInformation(Chunk chunk, long stream_position) {
            TypeStatistic stat = null;
            if (m_statistic.TryGetValue(chunk.m_vimexp_type, out stat)) {
                stat.m_count++;
                // E.g. a chunk starting at 100 and ending at 1124 adds 1024 bytes to its type.
                stat.m_length += (uint)(stream_position - chunk.m_position);
            }
        }
        public void WriteStatistic(long totalbytes) {
            // With a zero total the percentage column would be infinite or NaN, so nothing is
            // printed.
            if (totalbytes == 0) return;
            System.Diagnostics.Trace.WriteLine("Scene statistic:");
            System.Diagnostics.Trace.WriteLine(String.Format("Vimexp total length {0:0.00} Mb\n\n", totalbytes / (double)(1024 * 1024)));
            System.Diagnostics.Trace.WriteLine(String.Format("{0,18} {1,10} {2,16} {3, 16}\n",
                 "Type", "Count", "Total length", "% of scene"));
            foreach (var stat in m_statistic) {
                if (stat.Value.m_count == 0) continue;
                // Sizes are in MiB: 524288 bytes of a 1048576-byte file print as 0.50 Mb and 50.00
                // %.
                System.Diagnostics.Trace.WriteLine(String.Format("{0, 18} {1,10} {2,16:0.00} Mb {3,16:0.00} %", (VIMEXP_TYPE)stat.Key, stat.Value.m_count, (double)stat.Value.m_length / (double)(1024 * 1024),
                                100.0 * stat.Value.m_length / (double)(totalbytes)
                                ));
            }
        }
        public ushort GetTypeVersion(VIMEXP_TYPE vType) {
            return 1;
        }

        public void WriteVersionsChunk(BinaryWriter writer) {
            int count = Enum.GetValues(typeof(VIMEXP_TYPE)).Length;
            // Layout: an int count, then a ushort type and a ushort version for each type in the
            // same range as InitStatistic.
            writer.Write(count);
            for (VIMEXP_TYPE i = VIMEXP_TYPE.HEADER; (ushort)i < count; ++i) {
                var version = GetTypeVersion(i);
                writer.Write((ushort)i);
                writer.Write(version);
            }
        }

        public vimexp.SceneDef sceneDef = new vimexp.SceneDef();

        vimexp.ObjBlobDef WriteBlobs<T>(BinaryWriter writer, List<T> items, Func<T,byte[]> serializeFunc) {
            vimexp.ObjBlobDef res = new vimexp.ObjBlobDef();
            // The section starts at the current position and each item is written as an int length
            // followed by its bytes. E.g. items of 10 and 20 bytes give count 2 and length
            // 4+10+4+20 = 38; a null list gives count 0 and length 0.
            res.offset = writer.BaseStream.Position;
            if (items != null) {
                res.count = items.Count;
                foreach (var it in items) {
                    var b = serializeFunc(it);
                    writer.Write(b.Length);
                    writer.Write(b);
            }
            }
            else
                res.count = 0;

            res.length = writer.BaseStream.Position - res.offset;
            return res;
        }

        void WriteBlobs(BinaryWriter writer) {
            // Sections are written in this fixed order, and their descriptors are kept on
            // sceneDef, which is serialized after them.
            sceneDef.mesh_blobs = WriteBlobs(writer, sceneDef.meshes, vimexp.MeshDesc.SerializeToBytes);

            sceneDef.object_desc_blobs = WriteBlobs(writer, sceneDef.object_descs, vimexp.ObjectDesc.SerializeToBytes);

            sceneDef.object_blobs = WriteBlobs(writer, sceneDef.objects, vimexp.MeshObject.SerializeToBytes);

            sceneDef.component_blobs = WriteBlobs(writer, sceneDef.components, vimexp.Component.SerializeToBytes);

            // Emptied rather than set to null once their bytes are out, before sceneDef itself is
            // serialized.
            if (sceneDef.meshes != null) sceneDef.meshes.Clear();
            if (sceneDef.object_descs != null) sceneDef.object_descs.Clear();
            if (sceneDef.objects != null) sceneDef.objects.Clear();
            if (sceneDef.components != null) sceneDef.components.Clear();
        }
        public void Write(BinaryWriter writer) {
            WriteBlobs(writer);
            // File layout: blob sections first, then from scenestart the header, the version table
            // and the length-prefixed sceneDef, and last this start offset as a long, so the scene
            // part can be found from the file's end.
            var scenestart = writer.BaseStream.Position;
            VIMEXP_header vsd_header = new VIMEXP_header();
            vsd_header.Save(writer, sceneDef);
            WriteVersionsChunk(writer);

            var b = vimexp.SceneDef.SerializeToBytes(sceneDef);
            writer.Write(b.Length);
            writer.Write(b);

            writer.Write(scenestart);
        }
    }

    internal class ThreadSaver {
        /// <summary>
        /// Static, so writes and closes from every ThreadSaver instance are serialized on one lock.
        /// </summary>
        private static object locker = new object();
        private BinaryWriter m_writer;
        public string m_path_vimexp;
        public Saver m_saver;

        private VIMEXP_File_DESCRIPTOR file;
        private readonly System.Text.UTF8Encoding EncodingUTF8 = new System.Text.UTF8Encoding(false);

        /// <summary>
        /// Static and overwritten by each constructor from the log flag, so the latest instance
        /// decides it for all.
        /// </summary>
        private static bool _asyncSave = false;
        public static bool asyncSave {
            get {
                return _asyncSave;
            }
        }

        /// <summary>
        /// NeedRepeat until Init succeeds; afterwards each write records its outcome here, and
        /// Close deletes the file unless the last recorded result is Ok.
        /// </summary>
        public ResultInfo m_result_operation = new ResultInfo(amazon.lib.Result.NeedRepeat);
        public Exception Exception {
            get; private set;
        }
        public ThreadSaver(string path, Saver saver) {
            if ((_asyncSave = ralveto.Utils.GlobalConfig.HasLogFlags(ralveto.Utils.GlobalConfig.LogFlag.VIMEXP_ASYNC_WRITE)) )
                Log.Write("ThreadSaver : _asyncSave:{0}", _asyncSave);
            m_path_vimexp = path;
            m_saver = saver;
        }

        public void Init() {
            try {
                // An empty path leaves the result at NeedRepeat and no writer open, so later chunk
                // writes record an error.
                if (String.IsNullOrEmpty(m_path_vimexp))
                    return;
                file = new VIMEXP_File_DESCRIPTOR();
                file.sceneDef = new vimexp.SceneDef();
                file.m_chunks.Clear();
                file.InitStatistic();
                if (File.Exists(m_path_vimexp))
                    File.Delete(m_path_vimexp);
                // FileShare.Read lets others open the file for reading while it is written;
                // strings use UTF-8 without a byte order mark.
                m_writer = new System.IO.BinaryWriter(File.Open(m_path_vimexp, System.IO.FileMode.Create, System.IO.FileAccess.Write, FileShare.Read), EncodingUTF8);

                VIMEXP_header vsd_header = new VIMEXP_header();
                WriteSceneObject(vsd_header);
            } catch (Exception e) {
                amazon.lib.Log.Write(e.ToString());
                m_result_operation = new ResultInfo(amazon.lib.Result.Error, null, e);
                Exception = e;
                return;
            }
            m_result_operation = ResultInfo.Ok;
        }

        public void Close(object prms) {
            lock (locker) {
                if (m_writer != null) {
                    // A true bool argument only closes the stream, without writing the scene
                    // section or statistics.
                    var bUpdateMesh = prms != null && prms is bool && (bool)prms;
                    try {
                        // With no meshes list the result becomes NeedRepeat and nothing more is
                        // written.
                        if (file.sceneDef.meshes == null) {
                            m_result_operation = new ResultInfo(amazon.lib.Result.NeedRepeat);
                        } else
                            if (!bUpdateMesh) {
                            file.Write(m_writer);
                            file.WriteStatistic(m_writer.BaseStream.Position);
                            m_writer.Flush();
                        };
                        m_writer.Close();
                        try {
                            amazon.lib.Log.Write("vimexp saved : {0}", new System.IO.FileInfo(m_path_vimexp).Length.ToSizeString());
                        }
                        catch {
                        }
                    }
                    catch (Exception e) {
                        m_result_operation = ralveto.Utils.parseException(e, "ThreadSaver.Close");
                    }
                    finally {
                        // Any non-Ok result, including one left by an earlier write, removes the
                        // partial file; the writer reference is dropped either way.
                        if (!m_result_operation.IsOk) {
                            Log.Write("vimexp.close : {0}, file will be deleted.", m_result_operation);
                            ralveto.Utils.TryDeleteFile(m_path_vimexp);
                        }
                        m_writer = null;
                    }
                }
            }
        }
        public void WritePosCompToDB( vim.Vimexp2.IVIMEXP_Object vimexp_obj) {
            if (vimexp_obj.VIMEXP_object_type == VIMEXP_TYPE.POS_COMPONENT) {
                m_saver.CreatePosDB((vim.Vimexp2.vPos_component)vimexp_obj, asyncSave);
            }
        }
        public void WriteSceneObject(object obj) {
            var vimexp_obj = (vim.Vimexp2.IVIMEXP_Object)obj;
            // Property, position and phase objects go only to the Saver's database and return
            // without touching the file; meshes are optimized first, and levels and grids get a
            // database entry and are also written as chunks.
            if (vimexp_obj.VIMEXP_object_type == VIMEXP_TYPE.MESH) {
                ((vim.Vimexp2.vMesh)vimexp_obj).PositionOptimizer();
            } else
            if (vimexp_obj.VIMEXP_object_type == VIMEXP_TYPE.PROP_COMPONENT) {
                m_saver.CreateDbEntry((vim.Vimexp2.vProp_Component)vimexp_obj, asyncSave);
                return;
            } else
            if (vimexp_obj.VIMEXP_object_type == VIMEXP_TYPE.POS_COMPONENT) {
                m_saver.CreatePosDB((vim.Vimexp2.vPos_component)vimexp_obj, asyncSave);
                return;
            } else
            if (vimexp_obj.VIMEXP_object_type == VIMEXP_TYPE.PAHSES) {
                m_saver.CreateDbEntry(vimexp_obj as vim.Vimexp2.vPhases);
                return;
            } else
            if (vimexp_obj.VIMEXP_object_type == VIMEXP_TYPE.LEVEL) {
                m_saver.CreateDbEntry(vimexp_obj as vim.Vimexp2.vLevels);
            } else
            if (vimexp_obj.VIMEXP_object_type == VIMEXP_TYPE.GRID) {
                m_saver.CreateDbEntry(vimexp_obj as vim.Vimexp2.vGrid);
            }

            lock (locker) {
                try {
                    // Checked under the lock, where Close also sets the writer to null.
                    if (vimexp_obj == null || m_writer == null) {
                        m_result_operation = new ResultInfo(amazon.lib.Result.Error, "vimexp_obj == null || m_writer == null");                       
                        return;
                    }

                    Chunk chunk = new Chunk(vimexp_obj, m_writer);
                    while (true) {
                        try {
                            if (vimexp_obj.Save(m_writer, file.sceneDef) == false) {
                                m_result_operation = new ResultInfo(amazon.lib.Result.Error, "Failed to save vimexp_obj");
                                return;
                            }
                            break;
                        } catch (System.IO.IOException e) {
                            // On an IO error a registered handler decides: true retries the Save,
                            // false records UserCancelled and rethrows; with no handler the error
                            // is rethrown, and the catch below then records an Error.
                            if (Saver.IOExceptionRetryHandler != null) {
                                if (Saver.IOExceptionRetryHandler(e.Message))
                                    continue;
                                m_result_operation = new ResultInfo(amazon.lib.Result.UserCancelled);
                            }
                            throw;
                        }
                    }

                    // The chunk is recorded only after a successful save; its size runs from its
                    // start to the current position.
                    m_writer.Flush();
                    file.m_chunks.Add(chunk);
                    file.AddChunkInformation(chunk, m_writer.BaseStream.Position);
                }
                    
                catch (Exception e) {
                    Log.Write("Error at WriteSceneObject[{1}] : '{0}'", e.ToString(), vimexp_obj.VIMEXP_object_type);
                    m_result_operation = new ResultInfo(amazon.lib.Result.Error, null, e);                   
                    throw;
                };
            }
            m_result_operation = ResultInfo.Ok;
        }
    }
}
