using System;
using System.Collections.Generic;
using ralveto;
using ralveto.db;
using vim;
using Xunit;

namespace BelteRel.Tests
{
    /// <summary>
    /// A local project in the console's working folder as two model exports and a cloud update
    /// leave it: main revision 1 holds house.rvt (root 101) and house.nwd (a Navisworks model of
    /// it: root 301, child 302 from house.rvt), revision 2 house.rvt again (root 201, saved as
    /// house_detached.rvt); the viewer revision on top holds a view point bound to 101 and an
    /// issue bound to each of 101, 302 and 201.
    /// </summary>
    static class TestProject
    {
        /// <summary>
        /// Identity basis with the origin on x at the id, so node 101 sits at (101, 0, 0) and no
        /// two nodes share a transform.
        /// </summary>
        static VimedTreeNode node(ulong id, string name, string model, string source, params VimedTreeNode[] childs)
        {
            return new VimedTreeNode
            {
                unique_id = id, display_name = name, cad_model_id = model, source_name = source,
                transform = new Transform_d { BasisX = new Vector3d(1, 0, 0), BasisY = new Vector3d(0, 1, 0), BasisZ = new Vector3d(0, 0, 1), Orig = new Vector3d(id, 0, 0) },
                childs = new List<VimedTreeNode>(childs),
            };
        }

        public static void Make(string folder)
        {
            using (var prj = Project.OpenOrCreate(ProjectReference.MakeFilePath(folder)))
            {
                // The title "The <folder>" is what the projects command is expected to list.
                Assert.NotNull(prj.initProjectV4("The " + folder));
                var db = prj.sqliteConnection;
                var r1 = new ProjectRev { uuid = Guid.NewGuid().ToString("N"), branch_type = ProjectBranchType.main, number = 1, project_version = "v4.00" };
                var r2 = new ProjectRev { uuid = Guid.NewGuid().ToString("N"), branch_type = ProjectBranchType.main, number = 2, project_version = "v4.00" };
                db.Insert(r1);
                db.Insert(r2);
                // One CAD document created in revision 1 with its path, plus one link content per
                // given revision holding that revision's tree root. A null revision adds no link,
                // which keeps house.nwd in revision 1 only.
                Action<string, ProjectRev, VimedTreeNode, ProjectRev, VimedTreeNode> cad = (path, rev1, root1, rev2, root2) =>
                {
                    var doc = new Document { uuid = Guid.NewGuid().ToString("N"), external_uuid = Guid.NewGuid().ToString("N"), type = DocumentType.cad, created_project_revision_id = r1.id };
                    db.Insert(doc);
                    db.Insert(new DocumentContent { uuid = Guid.NewGuid().ToString("N"), document_id = doc.id, type = DocumentContentType.path, project_revision_id = r1.id,
                        location = PathLocation.SerializeToBytes(new PathLocation { items = new List<string> { path } }) });
                    foreach (var link in new[] { Tuple.Create(rev1, root1), Tuple.Create(rev2, root2) })
                        if (link.Item1 != null)
                            db.Insert(new DocumentContent { uuid = Guid.NewGuid().ToString("N"), document_id = doc.id, type = DocumentContentType.link, project_revision_id = link.Item1.id,
                                location = LinkLocation.SerializeToBytes(new LinkLocation { root = link.Item2 }) });
                };
                // The same model M1 with source house.rvt in both revisions; only the root is
                // renamed. The command tests expect binds on 101 to end up on 201.
                cad("house.rvt", r1, node(101, "house.rvt", "M1", "house.rvt", node(102, "Walls", "M1", "house.rvt")),
                                 r2, node(201, "house_detached.rvt", "M1", "house.rvt", node(202, "Walls", "M1", "house.rvt")));
                // The source_name of 302 is a full path ending in house.rvt, not the bare file
                // name.
                cad("house.nwd", r1, node(301, "house.nwd", "N1", "none", node(302, "house.rvt", "N1", "C:/models/house.rvt")), null, null);
                // Marks revision 2 as the last one before the viewer branch is built on it.
                db.Update(new ProjectProp { id = ProjectPropType.last_revision_id, asInt = r2.id });
                Assert.True(prj.UpdateViewerRevizionBranch(false));
                prj.Prj4_selectViewerRevision();

                Assert.True(Marker.api.OpenProject(prj).IsOk);
                // One issue per bind, titled "on <id>"; Issues() keys them by that title. Every
                // camera starts at (10, 20, 30), which the reposition test moves.
                foreach (ulong bind in new ulong[] { 101, 302, 201 })
                {
                    var camera = new Marker.CameraTransform(Marker.CameraTransform.CameraType.Perspective, new Vector3(10, 20, 30), new Vector3(1, 0, 0), new Vector3(0, 0, 1), 60, 1);
                    var m = new Marker(ConsoleFixture.Email, new Marker.Bind(new Marker.Bind3d(bind)), camera, null, null, null, null, null, null) { Title = "on " + bind };
                    Assert.True(Marker.api.Add(m, SMarkerOperation.Src.Regular));
                }
                Marker.api.FlushCache();
                Marker.api.CloseProject();
                // The single view point, bound to the revision 1 root 101.
                Assert.NotNull(prj.AddUserViewPoint(new List<string> { "Views", "Front" }, new SViewPoint
                {
                    guid = Guid.NewGuid().ToString(), name = "Front", sceneBind = 101, existBind = true, sheetPosition = new Vector3(0, 0, 0),
                    camera = new vim.CameraTransform { position = new Vector3(1, 2, 3), forward = new Vector3(1, 0, 0), up = new Vector3(0, 0, 1), fov = 60 },
                }));
            }
        }

        /// <summary>The issues of the project as the viewer reads them: title → the issue.</summary>
        public static Dictionary<string, Marker> Issues(string folder)
        {
            using (var prj = Project.Open(ProjectReference.MakeFilePath(folder)))
            {
                prj.Prj4_selectViewerRevision();
                Assert.True(Marker.api.OpenProject(prj, false, true).IsOk);
                List<Marker> all;
                Marker.api.GetAllLoaded(out all);
                Marker.api.CloseProject();
                var issues = new Dictionary<string, Marker>();
                // Dictionary.Add throws on a repeated title; Make gives each issue its own.
                foreach (var m in all)
                    issues.Add(m.Title, m);
                return issues;
            }
        }

        public static ulong Bind(this Marker m) { return m.bind3d.SceneId; }

        /// <summary>The scene binds of the project's view points.</summary>
        public static List<ulong> ViewpointBinds(string folder)
        {
            using (var prj = Project.Open(ProjectReference.MakeFilePath(folder)))
            {
                prj.Prj4_selectViewerRevision();
                return prj.GetViewPoints().ConvertAll(vp => vp.sViewPoint.sceneBind);
            }
        }
    }
}
