/*
 * Creates pin issues on sheets the way the sheet full view does, and checks how the issue tracker
 * lists them by sheet. Each test builds a fresh project in a temp folder, adds two sheets with
 * AddSheet, signs in a local user and starts the viewer. The first test lists issues per sheet and
 * through a sheet filter, both before and after the project is reopened from disk. The second test
 * moves an issue's pin to the other sheet and checks that the per-sheet lists follow it. Settings
 * and the current user are reset, and the folder is removed, in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ralveto;
using UnityEngine;
using Xunit;

namespace Viewer.Tests
{
    public class SheetIssueTests
    {
        /// <summary>A sheet (a PDF page with its preview) added to the project as an export adds it.</summary>
        internal static Project.Sheet AddSheet(Project project, string dir, string name)
        {
            // The PDF holds only a header and the name. The preview is a PNG encoded from a 4 x 4
            // texture.
            string pdf = Path.Combine(dir, name + ".pdf");
            File.WriteAllText(pdf, "%PDF-1.4 " + name);
            File.WriteAllBytes(pdf + ".png", new Texture2D(4, 4).EncodeToPNG());
            // Filed under Sheets/name, so the last part of the sheet's path is the name the tests
            // look it up by.
            return project.AddSheet(new List<string> { "Sheets", name }, pdf + ".png", pdf, ralveto.db.DocumentContentSubType.sheet_pdf, 1, null, 0, null);
        }

        /// <summary>An issue made on the sheet's full view as SheetFullscreenLogic.HandleIssueCreated makes it.</summary>
        static MarkerComponent PinIssue(Project.Sheet sheet, string title, Vector2 pos)
        {
            var raw = new List<markup.IRawData> { new markup.PinRawData(new markup.PinEditableShape(new Vector2(400, 300), pos)) };
            // Splits the raw shapes into markups and pin data. The pin data goes into the
            // template, and the markups and pin position go with the marker.
            aux.MarkupHelper.ExtractDataFor2DIssue(raw, null, out var markups, out var pinData);
            var template = NN<IssueTemplateData>.TryCreate(new IssueTemplateData(title)).Value;
            template.nn.SetPinData(pinData.GetApplyData());
            // The issue is tied to the sheet's last revision. That revision's vim data and the pin
            // position make up the sheet data stored with the issue.
            var revision = SheetRevision.GenerateLastVersion(NN<Project.Sheet>.TryCreate(sheet).Value).nn;
            var sheetData = SheetsHelper.GetSheetData(sheet, SheetsHelper.GetReivisionVimData(revision), pinData.pos);
            // The same PNG serves as both snapshot and preview.
            var shot = new Texture2D(4, 4).EncodeToPNG();
            // Returns the created marker component, which the tests keep so they can compare it
            // with later lists.
            return Markers2.Instance.UserFinishedMarkerCreation(template, new aux.SnapshotAndPreview(shot, shot), null,
                null, null, sheetData, null, markups, null, null, Markers2.CreatedByHelper.NONE);
        }

        [Fact]
        public void IssuesMadeOnASheetAreListedOnItAlsoAfterAReopen()
        {
            string dir = Path.Combine(Path.GetTempPath(), "viewer-" + Guid.NewGuid().ToString("N"));
            // A random suffix keeps each run's project file apart within the temp folder.
            string path = Path.Combine(dir, "Plans", "Plans" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".vimproj");
            config.StartupSettings.RunDorviLin = false;
            vim.UserInfo.CurrentUser = new vim.UserInfo(new amazon.lib.Ticket("ann@example.test&token&&&&2099-01-01T00:00:00Z"), "ann@example.test", null);
            try
            {
                ViewerJobsTests.StartViewer();
                var project = Project.OpenOrCreate(path);
                Assert.NotNull(project.initProjectV4("Plans"));
                project.UpdateViewerRevizionBranch(false);
                project.Prj4_selectViewerRevision();
                AddSheet(project, dir, "A-101");
                AddSheet(project, dir, "A-201");
                // GetSheets takes no project. The lookups below run only after the loaded project
                // is set, here and again on reopen.
                LoadedProject.Instance = project;
                // Finds a sheet by the last part of its path. Single throws if the name is missing
                // or repeated.
                Func<string, Project.Sheet> named = n => SheetsHelper.GetSheets().Single(s => s.path.Last() == n);
                Project.Sheet a101 = named("A-101"), a201 = named("A-201");
                var door = PinIssue(a101, "Door", new Vector2(100, 100));
                PinIssue(a101, "Stair", new Vector2(200, 150));
                PinIssue(a201, "Roof", new Vector2(50, 60));
                // The issue's link to its sheet (what Markers2.TryOpenIssueOnAnySheet opens; the full view needs the scene file).
                Assert.Equal(a101.UUID, door.data.sheet.UUID);
                // GetMarkerSheets must give exactly one sheet for the door, and that sheet must be
                // A-101.
                Assert.Equal(a101.UUID, Assert.Single(Markers2.Instance.GetMarkerSheets(door, null)).UUID);

                for (int open = 0; open < 2; open++)
                {
                    if (open == 1)
                    {
                        // Drops the marker cache, then closes and reopens the project from disk,
                        // so the second pass reads the issues back from storage.
                        vim.Marker.api.FlushCache();
                        LoadedProject.Instance = null;
                        project.Dispose();
                        LoadedProject.Instance = project = Project.OpenOrCreate(path);
                        // The sheets are looked up again, since the earlier objects belong to the
                        // disposed project.
                        a101 = named("A-101");
                        a201 = named("A-201");
                        // The old door component is no longer in the list, which shows the markers
                        // were rebuilt rather than kept.
                        Assert.DoesNotContain(door, Markers2.Instance.markers);
                    }
                    Assert.Equal(new[] { "Door", "Stair" }, Markers2.Instance.GetSheetMarkers(a101).Select(m => m.marker.data.Title).OrderBy(t => t));
                    Assert.Equal("Roof", Assert.Single(Markers2.Instance.GetNonClosedSheetMarkers(a201)).marker.data.Title);
                    var filter = new issue.filter.sheet.BaseSheetCoreFilter();
                    filter.Toggle(a101.UUID);
                    // With A-101 toggled on, the sheet filter must match its two issues, Door and
                    // Stair, and not Roof.
                    Assert.Equal(2, Markers2.Instance.markers.Count(m => filter.MatchFilter(m.data)));
                }
            }
            finally
            {
                config.StartupSettings.RunDorviLin = true;
                ViewerJobsTests.StopViewer();
                vim.UserInfo.CurrentUser = null;
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
        }

        [Fact]
        public void AnIssueMovedToAnotherSheetIsNoLongerPinnedOnTheFirst()
        {
            string dir = Path.Combine(Path.GetTempPath(), "viewer-" + Guid.NewGuid().ToString("N"));
            string path = Path.Combine(dir, "Moves", "Moves" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".vimproj");
            config.StartupSettings.RunDorviLin = false;
            vim.UserInfo.CurrentUser = new vim.UserInfo(new amazon.lib.Ticket("ann@example.test&token&&&&2099-01-01T00:00:00Z"), "ann@example.test", null);
            try
            {
                ViewerJobsTests.StartViewer();
                var project = Project.OpenOrCreate(path);
                Assert.NotNull(project.initProjectV4("Moves"));
                project.UpdateViewerRevizionBranch(false);
                project.Prj4_selectViewerRevision();
                AddSheet(project, dir, "A-101");
                AddSheet(project, dir, "A-201");
                LoadedProject.Instance = project;
                Project.Sheet a101 = SheetsHelper.GetSheets().Single(s => s.path.Last() == "A-101");
                Project.Sheet a201 = SheetsHelper.GetSheets().Single(s => s.path.Last() == "A-201");
                var door = PinIssue(a101, "Door", new Vector2(100, 100));
                Assert.Equal("Door", Assert.Single(Markers2.Instance.GetSheetMarkers(a101)).marker.data.Title);
                Assert.Empty(Markers2.Instance.GetSheetMarkers(a201));

                // The issue's pin put on A-201, as the full view's update (SheetFullscreenLogic) passes it.
                var raw = new List<markup.IRawData> { new markup.PinRawData(new markup.PinEditableShape(new Vector2(400, 300), new Vector2(50, 60))) };
                aux.MarkupHelper.ExtractDataFor2DIssue(raw, null, out var markups, out var pinData);
                var revision = SheetRevision.GenerateLastVersion(NN<Project.Sheet>.TryCreate(a201).Value).nn;
                var sheetData = SheetsHelper.GetSheetData(a201, SheetsHelper.GetReivisionVimData(revision), pinData.pos);
                var shot = new Texture2D(4, 4).EncodeToPNG();
                // Updates the existing door instead of making a new issue. A-201's sheet data is
                // built the same way PinIssue builds it.
                Markers2.Instance.UserFinished2DMarkerUpdate(door, pinData.GetApplyData(), sheetData, null, markups, null, new aux.SnapshotAndPreview(shot, shot));

                // The marker's own sheet link changes within the call, but the per-sheet lists
                // below lag by a frame.
                Assert.Equal(a201.UUID, door.data.sheet.UUID);
                // The change reaches the issue tracker's caches in a frame (Markers2's OnMarkerChanged handler).
                ViewerJobsTests.FramesUntil(() => Markers2.Instance.GetSheetMarkers(a201).Any(), "change");
                Assert.Equal("Door", Assert.Single(Markers2.Instance.GetSheetMarkers(a201)).marker.data.Title);
                // A-101's list must now be empty.
                Assert.Empty(Markers2.Instance.GetSheetMarkers(a101));
            }
            finally
            {
                config.StartupSettings.RunDorviLin = true;
                ViewerJobsTests.StopViewer();
                vim.UserInfo.CurrentUser = null;
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
        }
    }
}
