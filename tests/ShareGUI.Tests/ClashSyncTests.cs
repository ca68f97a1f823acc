using vim;
using Xunit;
using N = vim.SyncClashesOptions.StatusNEnum;
using R = vim.SyncClashesOptions.StatusREnum;

namespace ShareGUI.Tests
{
    /// <summary>
    /// The status mapping of a clash sync (ClashesWindow's translateStatus and its "Status mapping"
    /// dialog): what a clash status brings to its issue and back, kept with the project's scene
    /// description.
    /// </summary>
    public class ClashSyncTests
    {
        [Fact]
        public void StatusMapping_DefaultsIgnoreAndKeep_AndSurvivesTheProjectRecord()
        {
            var options = new SyncClashesOptions();
            options.SetDefault(true);
            Assert.Equal(R.Open, options.GetN2R(R.Solved, N.New));
            Assert.Equal(R.Closed, options.GetN2R(R.Open, N.Resolved));
            Assert.Equal(N.Approved, options.GetR2N(R.Solved, N.Active));
            // an issue status the mapping leaves alone keeps the clash's, and Ignore keeps the issue's
            Assert.Equal(N.Reviewed, options.GetR2N(R.Ignore, N.Reviewed));
            options.n2r[(int)N.Active] = (int)R.Ignore;
            Assert.Equal(R.InProgress, options.GetN2R(R.InProgress, N.Active));

            var back = SyncClashesOptions.Deserialize(SyncClashesOptions.SerializeToBytes(options));
            Assert.True(SyncClashesOptions.IsEquals(options, back, true));
            var defaults = new SyncClashesOptions();
            defaults.SetDefault(true);
            Assert.False(SyncClashesOptions.IsEquals(defaults, back, false));
            back.ClashBoxScale = 50;
            Assert.True(SyncClashesOptions.IsEquals(options, back, false));
            Assert.False(SyncClashesOptions.IsEquals(options, back, true));
        }
    }
}
