/*
 * Checks the editor path end to end: a LocalService is started and the test joins it as a viewer
 * app. A PipeHost then starts Belbevik with -server, and the test polls the service until an
 * Editor app appears. It calls rpcImport on that app's mirror and plays the host: it reads the
 * SSaveVimProj frame Belbevik writes and writes back a frame under the ExportVimProj id. It then
 * checks that the host's answer reaches the rpc callback. The service client is ended in finally,
 * so a failed assertion does not leave the singleton joined for later tests.
 */
using System;
using System.IO;
using System.Threading;
using DorviLin;
using vim;
using Xunit;

namespace Apps.Tests
{
    /// <summary>
    /// Belbevik with -server: it also joins the local service as the editor companion
    /// (EditorMaster), whose rpcImport the ShareGUI calls; the import goes to the host over the pipe.
    /// </summary>
    public class BelbevikEditorTests
    {
        [Fact]
        public void ImportAskedThroughTheServiceGoesToTheHostAndItsAnswerBack()
        {
            using (new LocalService())
            {
                var joined = new ManualResetEvent(false);
                ServiceClient.Singleton.Init(new AppViewerMaster("tests", 0));
                // Begin reports success asynchronously, and only on success is the event set, so a
                // failed join makes the wait below return false after 60 seconds instead of
                // hanging.
                ServiceClient.Singleton.Begin(60, false, ok => { if (ok) joined.Set(); });
                Assert.True(joined.WaitOne(60000));
                try
                {
                    using (var host = new PipeHost("-server"))
                    {
                        AppMirrorClient editor = null;
                        // Belbevik registers with the service some time after its process starts,
                        // so the apps are enumerated up to 600 times, 100 ms apart, which is about
                        // one minute.
                        for (int i = 0; i < 600 && editor == null; i++)
                        {
                            // Returning false from the callback stops the enumeration once an
                            // Editor is found; the cast throws if that app is not an
                            // AppMirrorClient.
                            ServiceClient.Singleton.EnumerateApps(app => { if (app.config.type == AppType.Editor) editor = (AppMirrorClient)app; return editor == null; });
                            if (editor == null)
                                Thread.Sleep(100);
                        }
                        Assert.NotNull(editor);

                        ExportArgs answer = null;
                        var answered = new ManualResetEvent(false);
                        // The callback runs when the host's answer comes back; if data is null,
                        // answer stays null and the NotNull check below fails.
                        editor.rpc.task("rpcImport", ExportArgs.SerializeToBytes(new ExportArgs { project_folder_name = "House", bucket_name = "b1" }), (res, data) =>
                        {
                            if (data != null)
                                answer = ExportArgs.Deserialize(data);
                            answered.Set();
                        }, new ralveto.ProgressAsync());

                        // The host gets the import (EXPORT_PROJECT, posted) and reports its end.
                        const int ExportVimProj = 64 | (int)Belbevik.Program.BelbevikProtoID.BelbevikProtoExportVimProjApi;
                        // Bit 6 (64) marks a protobuf frame and bit 7 is clear, so Belbevik posts
                        // the request without asking for a reply; the host reports the end under
                        // the ExportVimProj id.
                        SSaveVimProj import = SSaveVimProj.Deserialize(host.ReadFrame(64 | (int)Belbevik.Program.LighterProtoID.ProtoSaveVimProjApi));
                        Assert.Equal(SSaveVimProj.Code.EXPORT_PROJECT, import.code);
                        Assert.Equal("House", import.export_args.project_folder_name);
                        // The bucket name arrives as a top-level field of SSaveVimProj, not inside
                        // export_args.
                        Assert.Equal("b1", import.bucketName);
                        var ms = new MemoryStream();
                        SSaveVimProj.Serialize(ms, new SSaveVimProj { code = SSaveVimProj.Code.EXPORT_PROJECT, export_args = new ExportArgs { res = 0, user_message = "imported" } });
                        // The rpc answer can only come after this write, so the wait on answered
                        // must follow it.
                        host.Write(ExportVimProj, ms.ToArray());

                        Assert.True(answered.WaitOne(60000));
                        Assert.NotNull(answer);
                        Assert.Equal(0, answer.res);
                        Assert.Equal("imported", answer.user_message);
                    }
                }
                finally
                {
                    ServiceClient.Singleton.End();
                }
            }
        }
    }
}
