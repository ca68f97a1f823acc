using System;
using System.IO;
using BribeRo;
using DorviLin;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShareGUI.Tests
{
    /// <summary>
    /// The ShareGUI process as its jobs find it: a working folder of its own, a signed-in user and
    /// the app (AppShareGUIMaster) made as App.Init makes it, not joined to a service.
    /// </summary>
    public class Jobs : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "sharegui-" + Path.GetRandomFileName());
        public readonly AppShareGUIMaster Gui;

        public Jobs()
        {
            Directory.CreateDirectory(Dir);
            ralveto.Utils.GlobalConfig.WorkingFolder = Dir;
            amazon.lib.RevisionControl.cloudProjectsPath = Dir;
            vim.MarkerAPI.Cache.FolderStorage.SetWorkingFolder(Dir);
            vim.UserInfo.CurrentUser = new vim.UserInfo(new amazon.lib.Ticket("ann@example.test&token&&&&2099-01-01T00:00:00Z"), "ann@example.test", null);
            new BribeRo.App();
            Gui = new AppShareGUIMaster(new AppConfig { type = AppType.ShareGUI, major_version = 1 });
        }

        /// <summary>Runs the main-thread queue (the App's timer) until done says so, at most five seconds.</summary>
        public static void Pump(Func<bool> done)
        {
            for (int i = 0; i < 500 && !done(); ++i)
            {
                vim.WorkersQueue.update();
                System.Threading.Thread.Sleep(10);
            }
            Assert.True(done());
        }

        public virtual void Dispose()
        {
            vim.UserInfo.CurrentUser = null;
            try { Directory.Delete(Dir, true); } catch (Exception) { }
        }
    }
}
