/*
 * Tests of the Navisworks ribbon buttons. With a model loaded, the export and project link buttons
 * send their requests to the service. Without a model, the buttons are disabled and a press is
 * refused.
 */
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;
using Xunit;

namespace NavisPlugin.Tests
{
    /// <summary>The ribbon's export and project link buttons, and their state without a model.</summary>
    [Collection("navis")]
    public class CommandTests
    {
        readonly Host host;
        public CommandTests(Host host) { this.host = host; }

        /// <summary>
        /// Button 1 must send the export request and button 7 the project link request.
        /// </summary>
        [Fact]
        public void ExportAndLinkButtons_AskTheService()
        {
            host.Run(() => ClashTests.Model());
            Assert.Equal(0, host.Press("ID_Tab_1_Panel_1_Button_1"));
            host.WaitHeard("rpcRequestExport");
            Assert.Equal(0, host.Press("ID_Tab_1_Panel_1_Button_7"));
            host.WaitHeard("rpcRequestProjectLink");
        }

        [Fact]
        public void Buttons_AreDisabled_WithoutAModel()
        {
            // An empty Document holds no models.
            host.Run(() => Application.MainDocument = new Document());
            var handler = new Evvirel.EvvirelRibbonHandler();
            Assert.False(handler.CanExecuteCommand("ID_Tab_1_Panel_1_Button_1").IsEnabled);
            Assert.False(handler.CanExecuteCommand("ID_Tab_1_Panel_1_Button_4").IsEnabled);
            // Pressing a disabled button returns −1 instead of the 0 of a handled press.
            Assert.Equal(-1, host.Run(() => PluginHost.Press(handler, "ID_Tab_1_Panel_1_Button_1")));
        }
    }
}
