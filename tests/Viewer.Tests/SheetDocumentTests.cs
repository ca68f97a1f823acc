/*
 * Builds a local project with one PDF sheet and checks how the viewer reads it. One test checks
 * the vector document's page size and viewport, one opens a viewport in 3D, and one covers the
 * tile cache's handling of a tile that rendered nothing. Sheet data written with UpdateSSheet is
 * in feet. The asserts expect it back at 864 units per foot, which is 12 inches of 72 points. Each
 * test that sets the loaded project clears it again in finally.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ralveto;
using ralveto.db;
using Xunit;

namespace Viewer.Tests
{
    public class SheetDocumentTests
    {
        [Fact]
        public void ASheetOpensWithItsPagesAndViewports()
        {
            using (var local = new LocalProject())
            using (var project = Project.OpenOrCreate(Path.Combine(local.Dir, "house.vimproj")))
            {
                Assert.NotNull(project.initProjectV4("House"));
                project.Prj4_selectViewerRevision();
                string pdf = Path.Combine(local.Dir, "A101.pdf");
                File.WriteAllText(pdf, "%PDF-1.4 ground floor");
                File.WriteAllBytes(pdf + ".png", new byte[] { 137, 80, 78, 71 });
                // The preview path comes before the PDF path. The PDF holds only a header line and
                // a name.
                var sheet = project.AddSheet(new List<string> { "Sheets", "A101" }, pdf + ".png", pdf, DocumentContentSubType.sheet_pdf, 1, null, 0, null);
                // A 2 x 1.5 ft sheet with one viewport (as an export writes the sheet data).
                var data = new vim.SSheet("A101", 1)
                {
                    outline = new vim.BoundingBox2 { minPt = new vim.Vector2d { x = 0, y = 0 }, maxPt = new vim.Vector2d { x = 2, y = 1.5 } },
                    viewPorts = new List<vim.SViewPort> { new vim.SViewPort { Id = "vp", boxMin = new vim.Vector3(0.5f, 0.25f, 0), boxMax = new vim.Vector3(1.5f, 1.25f, 0), cropBoxScale = 96 } },
                };
                Assert.True(sheet.UpdateSSheet(data));
                LoadedProject.SetLoadedProject(project);
                try
                {
                    var listed = project.GetListSheets().Single();
                    VectorDocumentProcessor.OpenResultCode code = VectorDocumentProcessor.OpenResultCode.Error;
                    VectorDocumentData doc = null;
                    VectorDocumentPageDesc page = null;
                    // The results are asserted right after this call, so the callback must have
                    // run before AsyncGetDocument returns.
                    VectorDocumentProcessor.Instance.AsyncGetDocument(listed.Body.FullLocalPathByIndex(1), listed.PageNumber, (c, d, p) => { code = c; doc = d; page = p; });
                    Assert.Equal(VectorDocumentProcessor.OpenResultCode.Success, code);
                    Assert.Equal(2, doc.TotalPagesCount);
                    // The 2 x 1.5 ft outline at 864 units per foot: 2 x 864 = 1728 and 1.5 x 864 =
                    // 1296.
                    Assert.Equal(new UnityEngine.Vector2(1728, 1296), page.Extents);
                    var vp = Assert.Single(page.GetDocumentViewports());
                    // The viewport box scales the same way: 0.5, 0.25, 1.5 and 1.25 ft give 432,
                    // 216, 1296 and 1080.
                    Assert.Equal(new[] { 432f, 216f, 1296f, 1080f }, new[] { vp.minX, vp.minY, vp.maxX, vp.maxY });
                    Assert.Equal(96, vp.scaleX);
                    doc.Release(true);
                }
                finally
                {
                    LoadedProject.SetLoadedProject(null);
                }
            }
        }

        [Fact]
        public void AWideViewportOfAVectorSheetOpensIn3D()
        {
            using (var local = new LocalProject())
            using (var project = Project.OpenOrCreate(Path.Combine(local.Dir, "house.vimproj")))
            {
                Assert.NotNull(project.initProjectV4("House"));
                project.Prj4_selectViewerRevision();
                string pdf = Path.Combine(local.Dir, "A101.pdf");
                File.WriteAllText(pdf, "%PDF-1.4 ground floor");
                File.WriteAllBytes(pdf + ".png", new byte[] { 137, 80, 78, 71 });
                var sheet = project.AddSheet(new List<string> { "Sheets", "A101" }, pdf + ".png", pdf, DocumentContentSubType.sheet_pdf, 1, null, 0, null);
                // A 2 x 1.5 ft sheet whose one viewport is wider than tall (its tile grids are not square).
                var port = new vim.SViewPort { Id = "vp", boxMin = new vim.Vector3(0.25f, 0.5f, 0), boxMax = new vim.Vector3(1.75f, 1f, 0), cropBoxScale = 96 };
                Assert.True(sheet.UpdateSSheet(new vim.SSheet("A101", 1)
                {
                    outline = new vim.BoundingBox2 { minPt = new vim.Vector2d { x = 0, y = 0 }, maxPt = new vim.Vector2d { x = 2, y = 1.5 } },
                    viewPorts = new List<vim.SViewPort> { port },
                }));
                LoadedProject.SetLoadedProject(project);
                // A camera is put in the scene before the sheet is placed in 3D.
                new UnityEngine.GameObject("MainCamera").AddComponent<UnityEngine.Camera>();
                try
                {
                    // As the sheet view's "in 3D" button (Sheet2SceneButtons) sets it, the camera left where it is.
                    var listed = project.GetListSheets().Single();
                    SceneSheet.Instance.UseDocumentLink(listed.Body.FullLocalPathByIndex(1));
                    SceneSheet.Instance.SetSheet(listed, port, UnityEngine.Vector3.zero);
                    // The test only waits for the sheet to become visible. It fails if FramesUntil
                    // gives up first.
                    ViewerJobsTests.FramesUntil(() => SceneSheet.Instance.IsVisible(), "sheet in 3D");
                }
                finally
                {
                    LoadedProject.SetLoadedProject(null);
                    ViewerJobsTests.StopViewer();
                }
            }
        }

        [Fact]
        public void ATileHiddenBeforeItRendersIsDrawnWhenShownAgain()
        {
            // As SceneSheet's vector tiles: a tile no longer visible when its turn comes renders nothing.
            var cache = new TilesTextureCache();
            // The first request renders nothing, because the render callback reports null, as it
            // would for a tile hidden before its turn.
            cache.GetTextureQueued("sheet", "0_0", rendered => { rendered(null); return null; }, t => { }, t => { });

            var texture = new UnityEngine.Texture2D(4, 4);
            UnityEngine.Texture2D shown = null;
            // The same sheet and tile key is asked for again and must render anew instead of
            // reusing the empty result. The last callback receives the texture to show.
            cache.GetTextureQueued("sheet", "0_0", rendered => { rendered(texture); return texture; }, t => { }, t => shown = t);
            // This is asserted with no frames pumped, so the queued rendering runs within these
            // calls here.
            Assert.Same(texture, shown);
        }
    }
}
