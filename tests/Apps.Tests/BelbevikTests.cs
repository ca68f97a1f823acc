/*
 * Drives Belbevik in -saver mode through a PipeHost and checks its answers frame by frame.
 * Requests set Send (bit 7) so that Belbevik replies under the same id, and Proto (bit 6) switches
 * the payload from JSON to protobuf. The tests cover a JSON echo, an API version query, a protobuf
 * quit, and a sheets request refused without an open project. A last test covers the local HTTP
 * file server whose port Belbevik reports at session start. Disposing the PipeHost kills the
 * process if it is still running and deletes its HOME folder.
 */
using System.IO;
using System.Net;
using System.Text;
using LitJson;
using vim;
using Xunit;

namespace Apps.Tests
{
    /// <summary>Belbevik (025) run from its start (BelbevikGUI.App) beside a host that owns the pipes.</summary>
    public class BelbevikTests
    {
        /// <summary>
        /// These are bits of the frame's id byte: 128 asks for a reply and 64 marks a protobuf
        /// payload. They are ORed with a command id from the Program enums.
        /// </summary>
        const int Send = 128, Proto = 64;

        [Fact]
        public void JsonCommandIsAnsweredOnThePipe()
        {
            using (var host = new PipeHost())
            {
                var args = new JsonData();
                args["msg"] = "hello from the host";
                // The echo reply comes back under the request id, and ReadJson skips any other
                // frames sent in between.
                host.Write(Send | (int)Belbevik.Program.BelbevikID.BelbevikTest, args);
                JsonData echo = host.ReadJson(Send | (int)Belbevik.Program.BelbevikID.BelbevikTest);
                Assert.Equal("hello from the host", (string)echo["msg"]);

                host.Write(Send | (int)Belbevik.Program.BelbevikID.BelbevikGetAPIVer, new JsonData());
                JsonData ver = host.ReadJson(Send | (int)Belbevik.Program.BelbevikID.BelbevikGetAPIVer);
                // The version reply carries the version string in msg and the result code in
                // result.
                Assert.Equal(amazon.lib.Web.API_VerStr, (string)ver["msg"]);
                Assert.Equal((int)amazon.lib.Result.Ok, (int)ver["result"]);

                // The host closing its pipes ends Belbevik with code 0.
                Assert.Equal(0, host.Close());
            }
        }

        [Fact]
        public void ProtoCommandIsAnsweredOnThePipe()
        {
            using (var host = new PipeHost())
            {
                var ms = new MemoryStream();
                // out_flags is set on the request, but only the code and res of the reply are
                // checked.
                SSaveVimProj.Serialize(ms, new SSaveVimProj { code = SSaveVimProj.Code.QUIT, out_flags = 32 });
                host.Write(Send | Proto | (int)Belbevik.Program.BelbevikProtoID.BelbevikProtoExportVimProjApi, ms.ToArray());
                SSaveVimProj quit = SSaveVimProj.Deserialize(host.ReadFrame(Send | Proto | (int)Belbevik.Program.BelbevikProtoID.BelbevikProtoExportVimProjApi));
                Assert.Equal(SSaveVimProj.Code.QUIT, quit.code);
                Assert.Equal(SSaveVimProj.ResultCode.Ok, quit.res);
            }
        }

        [Fact]
        public void SheetsWithoutAnOpenProjectAreRefused()
        {
            using (var host = new PipeHost())
            {
                var ms = new MemoryStream();
                SViewpointApi.Serialize(ms, new SViewpointApi { code = SViewpointApi.Code.GET_SHEETS });
                host.Write(Send | Proto | (int)Belbevik.Program.BelbevikProtoID.BelbevikProtoViewsApi, ms.ToArray());
                SViewpointApi answer = SViewpointApi.Deserialize(host.ReadFrame(Send | Proto | (int)Belbevik.Program.BelbevikProtoID.BelbevikProtoViewsApi));
                // GET_SHEETS needs an opened project; with none, the reply carries BadParams_3 and
                // a fixed error message.
                Assert.Equal((int)amazon.lib.Result.BadParams_3, answer.result);
                Assert.Equal("No project opened", answer.errorMsg);
            }
        }

        [Fact]
        public void LocalFileServerServesTheHostsFiles()
        {
            using (var host = new PipeHost())
            {
                // The session start tells the host the working folder and the file server's port.
                var args = new JsonData();
                args["msgId"] = "1";
                // BelbevikStart is sent without the Send bit, so no reply is read under its own
                // id; the test instead waits for a CFlag frame whose JSON holds http_port.
                host.Write((int)Belbevik.Program.BelbevikID.BelbevikStart, args);
                JsonData flags = host.ReadJson((int)Belbevik.Program.LighterID.CFlag);
                int port = (int)flags["http_port"];

                string site = Path.Combine(host.Home, "web site");
                Directory.CreateDirectory(site);
                File.WriteAllText(Path.Combine(site, "index.html"), "<html>viewer</html>");
                // The URL path is the file's absolute local path. The space in "web site" becomes
                // %20 in AbsolutePath, so the file is served only if the server unescapes the
                // request path.
                string page = "http://127.0.0.1:" + port + new System.Uri(Path.Combine(site, "index.html")).AbsolutePath;

                var web = new WebClient();
                Assert.Equal("<html>viewer</html>", web.DownloadString(page));
                // The content type and the Access-Control-Allow-Origin header are both checked on
                // the same response.
                Assert.Equal("text/html", web.ResponseHeaders["Content-type"]);
                Assert.Equal("*", web.ResponseHeaders["Access-Control-Allow-Origin"]);

                // A missing file must give a 404, which WebClient raises as a WebException
                // carrying the HttpWebResponse.
                var missing = Assert.Throws<WebException>(() => new WebClient().DownloadString(page.Replace("index.html", "none.html")));
                Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)missing.Response).StatusCode);
            }
        }
    }
}
