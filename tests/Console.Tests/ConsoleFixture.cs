using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using DorviLin;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelteRel.Tests
{
    /// <summary>
    /// What the console finds when its user runs it: the cloud replacement with the user and a
    /// cloud project, the service (examples/ServiceHost) in a HOME of its own where the console
    /// runs too, signed in there by this process (an app of the service), and the ShareGUI
    /// (examples/ShareGUIHost) that the service starts from its LocationGUI value.
    /// </summary>
    public class ConsoleFixture : IDisposable
    {
        public const string Email = "ann@example.test";
        public const string Password = "secret-1";
        public static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);
        public readonly string Home = Path.Combine(Path.GetTempPath(), "console-" + Guid.NewGuid().ToString("N"));
        public readonly string Port = Programs.FreePort().ToString();
        public readonly CloudServer.Server Cloud;
        public readonly string CloudProject;
        readonly Process service;
        public readonly AppViewerMaster Me;

        public ConsoleFixture()
        {
            Directory.CreateDirectory(Home);
            Cloud = new CloudServer.Server(Path.Combine(Home, "cloud"));
            Cloud.AddUser(Email, Password);
            CloudProject = Cloud.AddProject("Harbour", Email);
            Cloud.Start();

            // The service starts the ShareGUI from the registry (Mono keeps HKCU in HOME/.mono/registry).
            string gui = Path.Combine(Home, "sharegui.sh");
            File.WriteAllText(gui, "#!/bin/sh\nexec mono \"" + Path.Combine(Programs.Bin, "ShareGUIHost.exe") + "\" \"$@\"\n");
            Process.Start("chmod", "+x \"" + gui + "\"").WaitForExit();
            string key = Path.Combine(Home, ".mono", "registry", "CurrentUser", "software", "daltalia llc", "evvirel4", "service");
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"), "<values>\n<value name=\"LocationGUI\"\ntype=\"string\">" + SecurityElementEscape(gui) + "</value>\n</values>\n");

            var listening = new ManualResetEvent(false);
            service = Programs.Start("ServiceHost.exe", Home, Port, Cloud.Url);
            service.OutputDataReceived += (s, e) => { if (e.Data != null && e.Data.Contains("ServiceHost: listening")) listening.Set(); };
            service.ErrorDataReceived += (s, e) => { };
            service.BeginOutputReadLine();
            service.BeginErrorReadLine();
            Assert.True(listening.WaitOne(Wait), "the service did not start");

            Environment.SetEnvironmentVariable("EVVIREL_SERVICE_PORT", Port);
            var connected = new ManualResetEvent(false);
            Me = new AppViewerMaster("tests", 0);
            ServiceClient.Singleton.Init(Me);
            ServiceClient.Singleton.Begin(60, false, ok => { if (ok) connected.Set(); });
            Assert.True(connected.WaitOne(Wait), "not connected to the service");
            Assert.Equal(0, Online("rpcRequestOnlineLogin", Email, Password).res);

            // This process writes the projects the console works on, in the same working folder.
            ralveto.Utils.GlobalConfig.WorkingFolder = Path.Combine(Home, "Evvirel");
            vim.MarkerAPI.Cache.FolderStorage.SetWorkingFolder(ralveto.Utils.GlobalConfig.WorkingFolder);
            vim.MiscFilesAPI.Cache.FolderStorage.SetWorkingFolder(ralveto.Utils.GlobalConfig.WorkingFolder);
            vim.UserInfo.CurrentUser = new vim.UserInfo(new amazon.lib.Ticket(Email + "&token&&&&2099-01-01T00:00:00Z"), Email, null);
        }

        static string SecurityElementEscape(string s) { return System.Security.SecurityElement.Escape(s); }

        /// <summary>An online request of the service (sign-in, sign-out), waited for.</summary>
        public MsgOnline Online(string method, string email = null, string password = null)
        {
            var done = new ManualResetEvent(false);
            MsgOnline answer = null;
            Me.appShare.rpc.request(Me.appShare, method, MsgOnline.SerializeToBytes(new MsgOnline { email = email, pwd = password }), (res, data) =>
            {
                answer = data == null ? null : MsgOnline.Deserialize(data);
                done.Set();
            });
            Assert.True(done.WaitOne(Wait), method + " not answered");
            return answer;
        }

        /// <summary>Holds the service's lock of a project folder, as another app that has it open.</summary>
        public ralveto.ProgressAsyncInterface Lock(string folder)
        {
            var done = new ManualResetEvent(false);
            var held = Me.appShare.rpc.requestLock("rpcLockHostProject", new MsgArg { asString = folder }.SerializeToBytes(), res => done.Set());
            Assert.True(done.WaitOne(Wait), "lock not granted");
            return held;
        }

        /// <summary>How many apps of the type the service has joined.</summary>
        public int Apps(AppType type)
        {
            int count = 0;
            ServiceClient.Singleton.EnumerateApps(app =>
            {
                if (app is AppMirrorClient && app.config.type == type)
                    count++;
                return true;
            });
            return count;
        }

        /// <summary>Waits until the condition holds (the service's news arrive on its own thread).</summary>
        public void WaitFor(Func<bool> condition)
        {
            var until = DateTime.UtcNow + Wait;
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < until, "timed out");
                Thread.Sleep(20);
            }
        }

        /// <summary>Runs the console in the service's HOME.</summary>
        public (int code, string output) Run(params string[] args)
        {
            return Programs.Console(Home, Port, Cloud.Url, args);
        }

        /// <summary>Archives a cloud project on the server, as its owner does on the website.</summary>
        public void Archive(string projectId)
        {
            using (var web = new WebClient())
            {
                var login = web.UploadValues(Cloud.Url + "api/userLogin", new System.Collections.Specialized.NameValueCollection { { "email", Email }, { "password", Password } });
                string token = Newtonsoft.Json.Linq.JObject.Parse(System.Text.Encoding.UTF8.GetString(login))["data"]["token"].ToString();
                web.UploadValues(Cloud.Url + "api/projectArchive", new System.Collections.Specialized.NameValueCollection { { "ticket", Email + "&" + token }, { "project_id", projectId } });
            }
        }

        public void Dispose()
        {
            ServiceClient.Singleton.End();
            try { service.Kill(); } catch (InvalidOperationException) { }
            service.WaitForExit(10000);
            Cloud.Dispose();
            try { Directory.Delete(Home, true); } catch (IOException) { }
        }
    }
}
