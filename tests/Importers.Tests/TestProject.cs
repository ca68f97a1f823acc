using System;
using System.Collections.Generic;
using System.IO;
using ralveto.db;
using vim;
using Xunit;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Service.Tests")]

namespace Importers.Tests
{
    /// <summary>
    /// A local project in a working folder of its own, with the CAD document that the host (ShareGUI)
    /// creates before it asks an importer to export into it.
    /// </summary>
    public sealed class TestProject : IDisposable
    {
        readonly string savedFolder = ralveto.Utils.GlobalConfig.WorkingFolder;
        public readonly string Folder;
        public readonly ExportArgs Args;

        public TestProject(string name, string cadFile)
        {
            Folder = Path.Combine(Path.GetTempPath(), "importers-" + Path.GetRandomFileName());
            Directory.CreateDirectory(Folder);
            ralveto.Utils.GlobalConfig.WorkingFolder = Folder;
            using (var prj = ralveto.Project.OpenOrCreate(ralveto.ProjectReference.MakeFilePath(name)))
            {
                Assert.NotNull(prj.initProjectV4(name));
                prj.Prj4_selectViewerRevision();
                Assert.True(prj.CreateRevisionBranch(ProjectBranchType.import, true, false));
                var cad = prj.Prj4_AddCad(new List<string> { "Imports", cadFile });
                Args = new ExportArgs
                {
                    project_folder_name = name,
                    project_revision_id = prj.currentProjectRev.id,
                    document_cad_id = cad.id,
                    export_params = new ExportParams { positioning = PositioningType.ORIGIN },
                };
            }
        }

        public string Input(string file) => Path.Combine(Folder, file);

        /// <summary>The imported CAD document of the export's revision, read back as the viewer does.</summary>
        public T Read<T>(Func<ralveto.Project, ralveto.Project.Cad, T> read)
        {
            using (var back = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath(Args.project_folder_name)))
            {
                back.Prj4_SelectRevisonById(Args.project_revision_id);
                return read(back, back.Prj4_GetCads().Find(c => c.id == Args.document_cad_id));
            }
        }

        public void Dispose()
        {
            ralveto.Utils.GlobalConfig.WorkingFolder = savedFolder;
            try { Directory.Delete(Folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>The host's side of an importer's progress bar: keeps the answer and the exit the bar ends with.</summary>
    public class Host : Evvirel.IProgressBarHolder
    {
        public Evvirel.ProgressBar exportProgress { get; set; }
        public ExportArgs Answer;
        public bool? ExitedOk;

        public Evvirel.ProgressBar NewBar()
        {
            return exportProgress = new Evvirel.ProgressBar(this, data => Answer = ExportArgs.Deserialize(data), new ralveto.ProgressAsync(null, false));
        }

        public void ExitApp(bool isOk)
        {
            ExitedOk = isOk;
        }

        /// <summary>
        /// Runs an importer's export as its OnExport does once the request is read (OnExport itself needs
        /// WPF's dispatcher): DoExport on the project's input file, answered through the progress bar.
        /// </summary>
        public static Host Export<TImporter>(TestProject prj, string file)
        {
            var importer = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(TImporter));
            var host = new Host();
            typeof(TImporter).GetMethod("DoExport", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(importer, new object[] { prj.Input(file), prj.Args, host.NewBar() });
            return host;
        }
    }
}
