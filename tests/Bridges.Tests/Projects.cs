using System.Collections.Generic;
using System.IO;
using ralveto.db;
using vim;
using Xunit;

namespace Bridges.Tests
{
    /// <summary>The project side of an export, as the ShareGUI prepares it and as a test reads it back.</summary>
    static class Projects
    {
        /// <summary>The project and CAD document the ShareGUI makes before it asks the CAD app to export.</summary>
        public static ExportArgs PrepareExport(string name, string cadFile, ExportParams exportParams)
        {
            using (var prj = ralveto.Project.OpenOrCreate(ralveto.ProjectReference.MakeFilePath(name)))
            {
                Assert.NotNull(prj.initProjectV4(name));
                prj.Prj4_selectViewerRevision();
                Assert.True(prj.CreateRevisionBranch(ProjectBranchType.import, true, false));
                var cad = prj.Prj4_AddCad(new List<string> { "Models", cadFile });
                return new ExportArgs { project_folder_name = name, project_revision_id = prj.currentProjectRev.id, document_cad_id = cad.id, export_params = exportParams };
            }
        }

        /// <summary>Reads the scene definition from the trailer of a .vimexp: header at the offset in the last 8 bytes, versions chunk, length-prefixed SceneDef.</summary>
        public static vimexp.SceneDef ReadSceneDef(string path)
        {
            using (var br = new BinaryReader(File.OpenRead(path)))
            {
                br.BaseStream.Seek(-8, SeekOrigin.End);
                br.BaseStream.Position = br.ReadInt64();
                Assert.Equal("VXP2", new string(br.ReadChars(4)));
                br.ReadInt32();
                int versions = br.ReadInt32();
                br.BaseStream.Position += versions * 4;
                return vimexp.SceneDef.Deserialize(br.ReadBytes(br.ReadInt32()));
            }
        }
    }
}
