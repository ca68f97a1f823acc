/*
 * Round-trips issues between BCF zip packages and the marker API. A package is built by hand in
 * the test folder, imported through Marker.api, exported again with NewTaskExportFile and read
 * back with bcf.BCFFile to check which fields survive. Each test opens a project through the
 * MarkerApiTests field, which is torn down in Dispose. xUnit builds a new instance for each test,
 * so every test gets its own environment. The export calls block on the task's Result, and the
 * tests check both the success flag and the written file, including an export that fails partway
 * and the update of an existing package.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Text;
using vim;
using Xunit;

namespace Core.Tests.Markers
{
    /// <summary>C3c: issues from a BCF package into the project, and back out to BCF.</summary>
    public class BcfTests : IDisposable
    {
        /// <summary>
        /// Holds the project folder and API state for this test; it is created with the instance
        /// and released in Dispose.
        /// </summary>
        readonly MarkerApiTests env = new MarkerApiTests();

        public void Dispose()
        {
            env.Dispose();
        }

        /// <summary>
        /// Writes one zip entry. The using block closes the entry stream before the next
        /// CreateEntry, which a ZipArchive in Create mode needs because it writes only one entry at
        /// a time.
        /// </summary>
        static void entry(ZipArchive zip, string name, byte[] data)
        {
            using (var s = zip.CreateEntry(name).Open())
                s.Write(data, 0, data.Length);
        }

        /// <summary>A BCF 2.1 package with one topic: two comments, one viewpoint with its snapshot.</summary>
        static string buildPackage(string dir, string topic, string viewpoint)
        {
            string path = Path.Combine(dir, "in.bcfzip");
            // An 8×6 blank bitmap is encoded as PNG in memory to serve as the viewpoint snapshot;
            // ToArray copies its bytes into the zip at the end.
            var png = new MemoryStream();
            using (var bmp = new Bitmap(8, 6))
                bmp.Save(png, ImageFormat.Png);
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // The version file sits at the package root, and the topic's files live in a
                // folder named by the topic GUID.
                entry(zip, "bcf.version", Encoding.UTF8.GetBytes("<Version VersionId=\"2.1\"/>"));
                // The markup ties the entries together: the first comment points at the viewpoint
                // GUID, and Viewpoints names the .bcfv and .png files written below, so all three
                // must use the same GUID. The dates put 'Moving it' before 'Done?'.
                entry(zip, topic + "/markup.bcf", Encoding.UTF8.GetBytes(
                    "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Markup>" +
                    "<Topic Guid=\"" + topic + "\" TopicStatus=\"Open\"><Title>Beam clash</Title><Priority>Major</Priority><Labels>Structure</Labels>" +
                    "<CreationDate>2024-03-01T10:00:00Z</CreationDate><CreationAuthor>ann@example.test</CreationAuthor><AssignedTo>bob@example.test</AssignedTo></Topic>" +
                    "<Comment Guid=\"" + Guid.NewGuid() + "\"><Date>2024-03-01T11:00:00Z</Date><Author>bob@example.test</Author><Comment>Moving it</Comment><Viewpoint Guid=\"" + viewpoint + "\"/></Comment>" +
                    "<Comment Guid=\"" + Guid.NewGuid() + "\"><Date>2024-03-02T11:00:00Z</Date><Author>ann@example.test</Author><Comment>Done?</Comment></Comment>" +
                    "<Viewpoints Guid=\"" + viewpoint + "\"><Viewpoint>" + viewpoint + ".bcfv</Viewpoint><Snapshot>" + viewpoint + ".png</Snapshot></Viewpoints>" +
                    "</Markup>"));
                // The camera sits at (10, 20, 3), looks along +Y with +Z up and has a 60 degree
                // field of view, giving the import a perspective camera for the issue.
                entry(zip, topic + "/" + viewpoint + ".bcfv", Encoding.UTF8.GetBytes(
                    "<?xml version=\"1.0\" encoding=\"UTF-8\"?><VisualizationInfo Guid=\"" + viewpoint + "\">" +
                    "<PerspectiveCamera><CameraViewPoint><X>10</X><Y>20</Y><Z>3</Z></CameraViewPoint><CameraDirection><X>0</X><Y>1</Y><Z>0</Z></CameraDirection>" +
                    "<CameraUpVector><X>0</X><Y>0</Y><Z>1</Z></CameraUpVector><FieldOfView>60</FieldOfView></PerspectiveCamera></VisualizationInfo>"));
                entry(zip, topic + "/" + viewpoint + ".png", png.ToArray());
            }
            return path;
        }

        [Fact]
        public void ImportedTopicBecomesAnIssue_AndExportedIssuesReadBack()
        {
            env.Open();
            string topic = Guid.NewGuid().ToString(), viewpoint = Guid.NewGuid().ToString();
            // The import returns counts, and one topic in the package must create exactly one
            // issue.
            var stats = Marker.api.ImportFromBCF(buildPackage(env.Dir, topic, viewpoint));
            Assert.Equal(1, stats.Created);

            List<Marker> all;
            Marker.api.GetAllLoaded(out all);
            // Assert.Single also proves that no other issue was loaded.
            Marker m = Assert.Single(all);
            Assert.Equal("Beam clash", m.Title);
            // Assigned comes from the topic's AssignedTo, and Tags come from its Labels.
            Assert.Equal("bob@example.test", m.Assigned);
            Assert.Equal(Marker.StatusEnum.Open, m.Status);
            Assert.Contains("Structure", m.Tags);
            Assert.NotNull(m.Camera);
            // Only text comments are compared, so the check covers the two imported comments in
            // their date order.
            var texts = m.orderComments.FindAll(c => c is Marker.TextComment).ConvertAll(c => ((Marker.TextComment)c).Text);
            Assert.Equal(new[] { "Moving it", "Done?" }, texts);

            string outPath = Path.Combine(env.Dir, "out.bcfzip");
            // Result blocks until the export task ends; resInfo.ToString() supplies the message
            // shown when it fails.
            var res = Marker.api.NewTaskExportFile().DoAsync(all, asBCF: true, file_name: outPath).Result;
            Assert.True(res.resInfo.IsOk, res.resInfo.ToString());

            var back = new bcf.BCFFile();
            Assert.True(back.Load(outPath));
            var folder = Assert.Single(back.folders);
            // The exported folder is named by the GUID of the imported topic, so the topic keeps
            // its identity through the round trip.
            Assert.Equal(topic, folder.Name);
            Assert.Equal("Beam clash", folder.markup.Topic.Title);
            Assert.Equal("Open", folder.markup.Topic.TopicStatus);
            Assert.Equal("bob@example.test", folder.markup.Topic.AssignedTo);
            // Comment1 holds the text of a BCF comment.
            Assert.Contains(folder.markup.Comment, c => c.Comment1 == "Moving it");
        }

        [Fact]
        public void AnExportFailingOnAnIssue_ReportsTheErrorAndLeavesTheFile()
        {
            env.Open();
            // NewIssue from SMarkerTests builds a complete issue; two of them give the export two
            // topics.
            Marker a = SMarkerTests.NewIssue(), b = SMarkerTests.NewIssue();
            Marker.api.Add(a, SMarkerOperation.Src.Regular);
            Marker.api.Add(b, SMarkerOperation.Src.Regular);
            var both = new List<Marker> { a, b };
            string outPath = Path.Combine(env.Dir, "two.bcfzip");
            // The first export succeeds and writes both topics to the file.
            Assert.True(Marker.api.NewTaskExportFile().DoAsync(both, asBCF: true, file_name: outPath).Result.resInfo.IsOk);

            Marker.api.Delete(b);                                        // deleted while still chosen for the export
            // The same list is exported again to the same path, now with b deleted, and this time
            // the export must fail.
            var res = Marker.api.NewTaskExportFile().DoAsync(both, asBCF: true, file_name: outPath).Result;
            Assert.False(res.resInfo.IsOk);
            var back = new bcf.BCFFile();
            // The file from the first export still loads with both folders, so the failed export
            // did not replace or truncate it.
            Assert.True(back.Load(outPath));
            Assert.Equal(2, back.folders.Count);
        }

        [Fact]
        public void UpdatingATopicThatHadNoViewpoint_AddsTheIssuesViewpoint()
        {
            env.Open();
            Marker m = SMarkerTests.NewIssue();
            Marker.api.Add(m, SMarkerOperation.Src.Regular);
            string path = Path.Combine(env.Dir, "plain.bcfzip");
            // A minimal package holds only the markup of a topic that has the issue's GUID, a
            // TopicType and no Viewpoints element.
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
                entry(zip, m.GUID + "/markup.bcf", Encoding.UTF8.GetBytes(
                    "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Markup><Topic Guid=\"" + m.GUID + "\" TopicType=\"Issue\"><Title>Leak</Title></Topic></Markup>"));

            // asUpdateBCF makes the export write into this existing package instead of building a
            // new one.
            var res = Marker.api.NewTaskExportFile().DoAsync(new List<Marker> { m }, asBCF: true, asUpdateBCF: true, file_name: path).Result;
            Assert.True(res.resInfo.IsOk, res.resInfo.ToString());
            var back = new bcf.BCFFile();
            Assert.True(back.Load(path));
            var folder = Assert.Single(back.folders);
            // The issue's viewpoint is added to the topic, and the TopicType from the package is
            // kept.
            Assert.Single(folder.markup.Viewpoints);
            Assert.Equal("Issue", folder.markup.Topic.TopicType);
        }

        [Fact]
        public void AVersion0IssuesMarkupLineExportsWhereItsCameraDoes()
        {
            env.Open();
            var png = new MemoryStream();
            using (var bmp = new Bitmap(8, 6))
                bmp.Save(png, ImageFormat.Png);
            // Rewinds the stream so the snapshot reads the image from its start.
            png.Position = 0;
            // an issue stored in local coordinates (version 0) with a line drawn from its camera's position
            var m = new Marker("a@x.com", null,
                new Marker.CameraTransform(Marker.CameraTransform.CameraType.Perspective, new Vector3(1, 2, 3), new Vector3(0, 0, 1), new Vector3(0, 1, 0), 60, 1),
                new Marker.Snapshot("shot.png", png, null, 0), null, null, null,
                new List<Marker.Line> { new Marker.Line(0xff0000, new Vector3(1, 2, 3), new Vector3(2, 2, 3)) }, null);
            m.Title = "Line";
            Assert.True(Marker.api.Add(m, SMarkerOperation.Src.Regular));
            List<Marker> all;
            Marker.api.GetAllLoaded(out all);
            // The version is set on the instance the API holds after Add, so the export sees a
            // version 0 issue.
            Assert.Single(all).Version = 0;

            string outPath = Path.Combine(env.Dir, "lines.bcfzip");
            var res = Marker.api.NewTaskExportFile().DoAsync(all, asBCF: true, file_name: outPath).Result;
            Assert.True(res.resInfo.IsOk, res.resInfo.ToString());
            var back = new bcf.BCFFile();
            Assert.True(back.Load(outPath));
            // Picks the viewpoint that has exactly one line and a perspective camera.
            var vi = new List<bcf.VisualizationInfo>(Assert.Single(back.folders).viewpoints.Values).Find(v => v.Lines != null && v.Lines.Length == 1 && v.PerspectiveCamera != null);
            Assert.NotNull(vi);
            // The line's start and the camera both began at (1, 2, 3). Because they still match to
            // 3 decimal places after export, both went through the same conversion.
            Assert.Equal(vi.PerspectiveCamera.CameraViewPoint.X, vi.Lines[0].StartPoint.X, 3);
            Assert.Equal(vi.PerspectiveCamera.CameraViewPoint.Y, vi.Lines[0].StartPoint.Y, 3);
            Assert.Equal(vi.PerspectiveCamera.CameraViewPoint.Z, vi.Lines[0].StartPoint.Z, 3);
        }
    }
}
