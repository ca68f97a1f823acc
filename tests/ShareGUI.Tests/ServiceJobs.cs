using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BribeRo;
using DorviLin;
using Microsoft.Win32;
using ralveto.db;
using vim;
using Xunit;

namespace ShareGUI.Tests
{
    /// <summary>
    /// Jobs a CAD's button or the service's scheduler starts, with the service (as
    /// examples/ServiceHost runs it) in this process and the Navisworks program
    /// (NavisPlugin.Tests.exe, the plug-in in its stand-in host) as the CAD. The service starts
    /// the ShareGUI as a script that only marks its start: this process's ShareGUI then joins in
    /// its place. No WPF dispatcher is pumped, so a job stops where its window would open.
    /// </summary>
    public class ServiceJobs : Jobs
    {
        static readonly string Navisworks = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../NavisPlugin.Tests/bin/Debug/NavisPlugin.Tests.exe"));
        readonly string guiStarted;
        readonly Thread pump;
        volatile bool running = true;
        readonly List<string> log = new List<string>();
        Process cad;

        static ServiceJobs()
        {
            // Mono keeps HKCU in files; this run's programs are named in a registry of its own
            // (the keys the other tests opened are looked up again there).
            var keyHandler = typeof(RegistryKey).Assembly.GetType("Microsoft.Win32.KeyHandler");
            Func<string, FieldInfo> field = name => keyHandler.GetField(name, BindingFlags.Static | BindingFlags.NonPublic);
            field("user_store").SetValue(null, Path.Combine(Path.GetTempPath(), "sharegui-registry-" + Process.GetCurrentProcess().Id));
            ((System.Collections.Hashtable)field("key_to_handler").GetValue(null)).Clear();
            ((System.Collections.Hashtable)field("dir_to_handler").GetValue(null)).Clear();
        }

        public ServiceJobs()
        {
            guiStarted = Path.Combine(Dir, "gui.started");
            SetLocation("Service", "LocationGUI", "touch \"" + guiStarted + "\"");
            for (int attempt = 0; !ServiceServer.Singleton.Begin(); attempt++)
            {
                Assert.True(attempt < 20, "no free port for the service");
                Environment.SetEnvironmentVariable("EVVIREL_SERVICE_PORT", new Random().Next(20000, 32000).ToString());
            }
            // The App's timer of the service and of this ShareGUI.
            pump = new Thread(() =>
            {
                while (running)
                {
                    lock (ServiceServer.Singleton)
                        WorkersQueue.update();
                    Thread.Sleep(10);
                }
            }) { IsBackground = true };
            pump.Start();
            SLog.OnMsg = line => { lock (log) log.Add(line); };
        }

        /// <summary>A program the service starts: HKCU\Software\Daltalia LLC\Evvirel4\key, value name, as a script running command.</summary>
        void SetLocation(string key, string name, string command)
        {
            string script = Path.Combine(Dir, name + ".sh");
            File.WriteAllText(script, "#!/bin/sh\n" + command + "\n");
            Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Daltalia LLC\Evvirel4\" + key))
                k.SetValue(name, script);
        }

        string Navis(string button)
        {
            // Its working folder (HOME/Evvirel) is this process's.
            return "mkdir -p \"" + Dir + "/home\" && ln -sfn \"" + Dir + "\" \"" + Dir + "/home/Evvirel\" && HOME=\"" + Dir + "/home\" exec mono \"" + Navisworks + "\" " + button;
        }

        /// <summary>Once the service has started the ShareGUI, this process's joins in its place.</summary>
        void JoinWhenStarted()
        {
            for (int i = 0; i < 6000 && !File.Exists(guiStarted); i++)
                Thread.Sleep(10);
            Assert.True(File.Exists(guiStarted), "the service did not start the ShareGUI");
            ServiceClient.Singleton.Init(Gui, ServiceClient.NewAppMirror);
            ServiceClient.Singleton.Begin(60, false);
        }

        static void WaitFor(Func<bool> done)
        {
            for (int i = 0; i < 12000 && !done(); i++)
                Thread.Sleep(10);
            Assert.True(done());
        }

        [Fact]
        public void TheCadsExportButton_ReachesTheExportFlow_WithItsOpenDocument()
        {
            // The export starts on the WPF application's thread: one that is gone, as no window can open here.
            var wpf = new Thread(() => new System.Windows.Application());
            wpf.Start();
            wpf.Join();
            cad = Process.Start("sh", "-c '" + Navis("export").Replace("'", "") + "'");
            JoinWhenStarted();
            var field = typeof(AppShareGUIMaster).GetField("export", BindingFlags.Instance | BindingFlags.NonPublic);
            WaitFor(() => field.GetValue(Gui) != null);
            var export = field.GetValue(Gui);
            Func<string, object> get = name => export.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(export);
            Assert.Equal(AppShareGUIMaster.ExportType.Export, get("exportType"));
            var appCad = (AppCadMirrorClient)get("appCad");
            Assert.Equal(AppType.Navisworks, appCad.config.type);
            Assert.Equal("site.nwf", appCad.documentActive);
        }

        [Fact]
        public void AScheduledNightExport_HasTheCadExportUnattended_ThenSetsTheNextWakeUp()
        {
            DateTime due = DateTime.Now.AddHours(-1);
            using (var prj = ralveto.Project.OpenOrCreate(ralveto.ProjectReference.MakeFilePath("Site")))
            {
                Assert.NotNull(prj.initProjectV4("Site"));
                prj.Prj4_selectViewerRevision();
                var cad = prj.Prj4_AddCad(new List<string> { "site.nwf" }, "site");
                Assert.True(cad.ImportLocalUpdate(new ImportLocalLocation
                {
                    cad_id = "Navisworks",
                    cad_file_path = "site.nwf",
                    days_of_week = 128 | (1 << (int)due.DayOfWeek),
                    time_of_day = due.TimeOfDay.Ticks,
                    export_params = new ExportParams { model3d = true },
                }, true));
            }
            using (var db = new ralveto.WorkingFolderDB())
                db.try_transaction_commit(dbc => { dbc.Insert(new Import { type = (ImportRecordType)1, date = DateTime.Now.AddHours(-2) }); return amazon.lib.ResultInfo.Ok; });
            SetLocation(@"CADs\Navisworks", "Location", Navis(""));
            int exitCode = 1;
            BribeRo.App.Exit = code => exitCode = code;

            var dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            new System.Windows.Application();
            lock (ServiceServer.Singleton)
                ServiceServer.Singleton.appShare.launchImportSheduler(false);
            JoinWhenStarted();
            // The ShareGUI's dispatcher (rpcRequestImportShedule starts the scheduler on it), until the job ends the process.
            WaitFor(() =>
            {
                var frame = new System.Windows.Threading.DispatcherFrame();
                dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => frame.Continue = false));
                System.Windows.Threading.Dispatcher.PushFrame(frame);
                return exitCode == 0;
            });

            // The CAD answered its rpcExport, then the editor was asked for: none is installed here.
            // The service logs the next wake-up once the ShareGUI's answer reaches it.
            WaitFor(() => { lock (log) return log.Exists(l => l.Contains("ImportSheduler.doSleep")); });
            lock (log)
                Assert.Contains(log, l => l.Contains("ImportSheduler.Stage: editor"));
            using (var db = new ralveto.WorkingFolderDB())
                db.try_transaction_rollback(dbc =>
                {
                    var history = dbc.Table<Import>().Where(r => (int)r.type == 2).ToList();
                    Assert.Equal("site.nwf", history.Single().cad_file_path);
                    Assert.Equal("NotFound", history.Single().result_info);
                    return amazon.lib.ResultInfo.Ok;
                });
        }

        public override void Dispose()
        {
            SLog.OnMsg = null;
            ServiceClient.Singleton.End();
            running = false;
            pump.Join();
            ServiceServer.Singleton.End();
            if (cad != null && !cad.HasExited)
                cad.Kill();
            base.Dispose();
        }
    }
}
