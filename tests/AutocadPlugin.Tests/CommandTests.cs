using Autodesk.AutoCAD.DatabaseServices;
using vim;
using Xunit;

namespace AutocadPlugin.Tests
{
    /// <summary>The issue tracker and project link commands, and issues shown back in AutoCAD.</summary>
    [Collection("autocad")]
    public class CommandTests
    {
        readonly Host host;
        public CommandTests(Host host) { this.host = host; }

        /// <summary>
        /// The issue commands ask the service for the viewer linked to the open drawing (the new
        /// issue waits for it); an issue the viewer shows back, raised on a layout, makes that
        /// layout current.
        /// </summary>
        [Fact]
        public void IssueCommands_LinkTheViewer_AndAnIssueOpensItsLayout()
        {
            host.Run(() => SheetsTests.Drawing("issues.dwg", "Plan"));
            host.Command("ShowIssuesTracker4");
            host.WaitHeard("rpcRequestLinkViewer");
            host.Run(() => LayoutManager.Current.CurrentLayout = "Plan");
            host.Command("CreateIssue4");
            host.WaitHeard("rpcRequestLinkViewer");
            host.Run(() => LayoutManager.Current.CurrentLayout = "Model");

            var marker = new SMarker { sheet = new SMarker.Sheet { name = "issues", number = "0", id = (int)Hash.Int("Plan"), guid = "issues" } };
            var answer = SMarkerApi.Deserialize(host.Ask("rpcRequestMarker", SMarkerApi.SerializeToBytes(new SMarkerApi { code = SMarkerApi.Code.MarkerView, marker = marker })));

            Assert.Equal(0, answer.result);
            Assert.Equal("Plan", host.Run(() => LayoutManager.Current.CurrentLayout));
        }

        [Fact]
        public void ProjectLinkCommand_AsksTheServiceToLinkTheDrawing()
        {
            host.Command("ProjectLink4");
            Assert.NotNull(host.WaitHeard("rpcRequestProjectLink").asUInt64);
        }
    }
}
