/*
 * Exports issues through the select-file dialog into a BCF file and imports them into another
 * project through the issue tracker's Import handler. LocalProject provides the project and one
 * issue. The dialog variable makes the dialog answer with the file path, which then goes to
 * RequestExportFile. The test then closes the project, opens other.vim and clicks Import while the
 * variable is still set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using vim;
using Xunit;

namespace Viewer.Tests
{
    public class BcfDialogTests
    {
        [Fact]
        public void IssuesGoOutAndComeBackThroughTheFileDialogs()
        {
            using (var local = new LocalProject())
            {
                LocalProject.Issue("Leak", "roof");
                string bcf = Path.Combine(local.Dir, "out.bcf");
                // The dialog variable and the loaded project are process-wide, so the finally
                // block resets them even when an assertion fails, before LocalProject is disposed.
                try
                {
                    // The export's dialog (GUIMarkers.HandleBCFExport opens a select-file dialog), then its export call.
                    Environment.SetEnvironmentVariable("EVVIREL_DIALOG_OPEN", bcf);
                    string[] chosen = null;
                    NativeDialogs.OpenSelectFileDialog((ok, paths) => chosen = ok ? paths : null,
                        new Dictionary<string, string> { { "BCF (*.bcf)", "*.bcf" } }, false);
                    Assert.Equal(new[] { bcf }, chosen);
                    List<Marker> all;
                    Marker.api.GetAllLoaded(out all);
                    // CloudCalls.Call starts the export and plays viewer frames until the callback
                    // hands back its ResultInfo, so the file exists once it returns.
                    var done = CloudCalls.Call<amazon.lib.ResultInfo>(end => Marker.api.RequestExportFile((api, res, errs) => end(res), all, true, false, false, chosen[0]));
                    Assert.True(done.IsOk, done.ToString());
                    Assert.True(File.Exists(bcf));

                    // Another project imports it through the issue tracker's Import button.
                    local.Close();
                    local.Open("other.vim");
                    LoadedProject.Instance = local.Project;
                    var go = new GameObject("GUIMarkers");
                    // The object is inactive before the component is added, so Unity does not run
                    // the component's Awake; the test calls the Import handler directly.
                    go.SetActive(false);
                    go.AddComponent<GUIMarkers>().OnImportClicked();
                    Marker.api.GetAllLoaded(out all);
                    Assert.Equal("Leak", Assert.Single(all).Title);
                    // After the import, no native dialog may still be open.
                    Assert.False(NativeDialogs.IsNativeDialogVisible);
                }
                finally
                {
                    Environment.SetEnvironmentVariable("EVVIREL_DIALOG_OPEN", null);
                    LoadedProject.SetLoadedProject(null);
                }
            }
        }
    }
}
