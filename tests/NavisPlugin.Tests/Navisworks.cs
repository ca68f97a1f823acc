using System;
using System.Windows.Threading;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;
using DorviLin;

namespace NavisPlugin.Tests
{
    /// <summary>
    /// Stand-in for the Navisworks program (this assembly run as "NavisPlugin.Tests.exe [button]"),
    /// for runs with the real service and ShareGUI: opens the clash tests' site model (the file
    /// named by EVVIREL_EXPORT_FILE's path when the service starts it for a night export), starts
    /// the plug-in on its main thread and, once it has joined, presses the ribbon button named
    /// (export, clashes, night, link). It ends when the service drops it.
    /// </summary>
    static class Navisworks
    {
        static readonly string[] Buttons = { "", "export", "", "", "clashes", "", "night", "link" };

        static int Main(string[] args)
        {
            int button = args.Length > 0 ? Array.IndexOf(Buttons, args[0]) : 0;
            if (button < 0)
                return 1;
            var night = Environment.GetEnvironmentVariable("EVVIREL_EXPORT_FILE");
            var main = Dispatcher.CurrentDispatcher;
            ClashTests.Model();
            if (!string.IsNullOrEmpty(night))
                Application.MainDocument.FileName = LitJson.JsonMapper.ToObject<vim.ExportNightEnv>(night).path;
            var plugin = Evvirel.NavisToEvvirel.Instance;
            EventHandler press = null;
            var timer = new DispatcherTimer(TimeSpan.FromMilliseconds(10), DispatcherPriority.Normal, (s, e) => vim.WorkersQueue.update(), main);
            timer.Tick += press = (s, e) =>
            {
                if (!ServiceClient.Singleton.IsConnected)
                    return;
                timer.Tick -= press;
                ServiceClient.Singleton.router.OnDisconnect += () => Environment.Exit(0);
                if (button > 0)
                    PluginHost.Press(new Evvirel.EvvirelRibbonHandler(), "ID_Tab_1_Panel_1_Button_" + button);
            };
            timer.Start();
            Dispatcher.Run();
            return 0;
        }
    }
}
