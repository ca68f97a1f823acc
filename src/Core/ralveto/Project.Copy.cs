/*
 * Builds a new local project as a copy of another one at a single main-branch revision, running on
 * a pool thread through Task.Run. The source is opened, and the new .vimproj is created and
 * initialised. Every file of the source folder except its database is copied across. Copy then
 * writes the chosen revision into the new project and, if requested, editor content is removed in
 * a committed transaction. Progress reaches 0.9 over the file copy and 1 at the end; any failure
 * is logged, the new project is disposed and the result is null.
 */
using System.IO;
using System.Threading.Tasks;
using amazon.lib;
using ralveto.db;

namespace ralveto
{
    public partial class Project
    {
        /// <summary>
        /// A new local project destDir/folderName.vimproj holding main revision `revision` of the
        /// project src names: its files are copied, then its contents at that revision are written
        /// into the new project's viewer revision (Copy). Null when any step fails.
        /// </summary>
        public static Task<Project> CopyAsync_from3D(ProjectReference src, string destDir, string folderName, string title, int revision, bool excludeEditorContent, ProgressAsyncInterface progress)
        {
            return Task.Run(() => {
                Project prj = null;
                try {
                    // The source is disposed when this block ends, but the new project stays open
                    // and is returned, so the caller owns it.
                    using (Project from = Open(src.FilePath, src.BucketName, true)) {
                        prj = OpenOrCreate(Path.Combine(destDir, folderName + ".vimproj"));
                        prj.initProjectV4(title);
                        prj.Prj4_selectViewerRevision();
                        prj.GetRevisionParamsLocal(src.BucketName);

                        string root = from.Prj4_FolderPath(), to = prj.Prj4_FolderPath();
                        var files = new DirectoryInfo(root).GetFiles("*", SearchOption.AllDirectories);
                        for (int i = 0; i < files.Length; ++i) {
                            // The source folder prefix is cut and leading separators are trimmed,
                            // so root/a/b.bin gives a/b.bin.
                            string rel = files[i].FullName.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar);
                            if (rel.StartsWith(".db")) continue; // the project database of the source
                            string dest = Path.Combine(to, rel);
                            Utils.EnsureDirectory(dest);
                            files[i].CopyTo(dest, true);
                            // With 10 files, the fifth reports 0.45 and the last 0.9, leaving the
                            // rest of the bar for Copy.
                            if (progress != null) progress.set(0.9f * (i + 1) / files.Length, "copy");
                        }

                        ResultInfo res = prj.Copy(from, revision, ProjectBranchType.main);
                        if (res.IsOk && excludeEditorContent)
                            res = prj.try_transaction_commit(dbc => { prj.remove_editor_content(dbc); return ResultInfo.Ok; });
                        if (!res.IsOk) {
                            Log.Write("CopyAsync_from3D : {0}", res);
                            prj.Dispose();
                            return null;
                        }
                    }
                    if (progress != null) progress.set(1f, "copy");
                    return prj;
                } catch (System.Exception ex) {
                    Log.Write("CopyAsync_from3D : {0}", ex);
                    if (prj != null) prj.Dispose();
                    return null;
                }
            });
        }
    }
}
