using System;
using System.IO;
using Xunit;

namespace BelteRel.Tests
{
    /// <summary>The console's answers before it needs the service: usage, argument errors, and no service.</summary>
    public class UsageTests : IDisposable
    {
        readonly string home = Path.Combine(Path.GetTempPath(), "console-" + Guid.NewGuid().ToString("N"));
        // no service listens here: a free port found now may be taken by another test run's server before the console connects
        readonly string port = "1";

        public UsageTests() { Directory.CreateDirectory(home); }

        public void Dispose() { try { Directory.Delete(home, true); } catch (IOException) { } }

        (int code, string output) Run(params string[] args) { return Programs.Console(home, port, null, args); }

        [Fact]
        public void Help_AndNoCommand_ShowUsage_UnknownCommandExits1()
        {
            var help = Run("help");
            Assert.Equal(0, help.code);
            Assert.Contains("issues --project Id|Folder --export xlsx --outfile filepath", help.output);
            Assert.Equal(0, Run().code);
            var unknown = Run("frobnicate");
            Assert.Equal(1, unknown.code);
            Assert.Contains("Unknown command: frobnicate", unknown.output);
        }

        [Fact]
        public void BadOptions_Exit2ForAnUnknownOption_And3ForABadFormat()
        {
            Assert.Equal(2, Run("projects", "--all").code);
            Assert.Equal(3, Run("issues", "--project", "x", "--export", "csv", "--outfile", "x.csv").code);
            Assert.Equal(3, Run("reposition_to_shared", "--project", "x", "--pbp_position", "1", "2").code);
            Assert.Equal(3, Run("fix_viewpoints", "--project", "x", "--model", "m").code);
        }

        [Fact]
        public void ServiceDown_Exits4()
        {
            var run = Run("projects");
            Assert.Equal(4, run.code);
            Assert.Contains("DorviLin not connected", run.output);
        }
    }
}
