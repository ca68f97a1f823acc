// Stand-in for MicroStation's program (ustation.exe): opens a design file of the session (with -example DIR, the
// example design file it builds in memory), runs the key-ins given with -keyin (e.g. "mdl load MicroStationPlugin"),
// then one key-in per line of standard input ("quit" or the end of input ends it), all on its main thread, as
// MicroStation runs add-ins and key-ins on its own.
using System;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;

namespace Bentley.MstnPlatformNET
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            var dispatcher = Dispatcher.CurrentDispatcher;
            int exitCode = 0;
            Action<string> keyin = line =>
            {
                try { Session.Instance.Keyin(line); }
                catch (Exception e) { Console.Error.WriteLine(e.InnerException?.Message ?? e.Message); exitCode = 1; }
            };
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-example" && i + 1 < args.Length)
                    Session.Instance.OpenDesignFile(Example.Build(args[++i]).GetFileName());
                else if (args[i] == "-keyin" && i + 1 < args.Length)
                {
                    string line = args[++i];
                    dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => keyin(line)));
                }
            }
            new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null && line.Trim() != "quit")
                {
                    var l = line;
                    if (l.Trim().Length > 0)
                        dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { keyin(l); Console.WriteLine("done: " + l); }));
                }
                dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(dispatcher.InvokeShutdown)); // Mono's WindowsBase lacks BeginInvokeShutdown
            }) { IsBackground = true }.Start();
            Dispatcher.Run();
            return exitCode;
        }
    }

    /// <summary>
    /// The example design file: a 3D model (metres, 1000 units of resolution each) with a slab and two walls on two
    /// levels, an attached site file (with an A4 sheet of its own), a view group with two views, a named view clipped by a
    /// solid, and an A2 sheet showing the model; both files saved in the folder given.
    /// </summary>
    static class Example
    {
        public static DgnFile Build(string folder)
        {
            Directory.CreateDirectory(folder);
            var site = new DgnFile(Path.Combine(folder, "site.dgn"));
            var ground = site.CreateModel("Site", DgnModelType.Normal, true);
            ground.AddElement(Solid(site.Levels.CreateLevel("Ground"), new DPoint3d(-20000, -20000, -500), new DPoint3d(30000, 30000, 0), 0x00336633, "Ground"));

            var file = new DgnFile(Path.Combine(folder, "example.dgn"));
            var model = file.CreateModel("Default", DgnModelType.Normal, true);
            model.Info.Description = "Example building";
            var slabs = file.Levels.CreateLevel("Slab");
            var walls = file.Levels.CreateLevel("Walls");
            walls.Transparency = 0.25;
            model.AddElement(Solid(slabs, new DPoint3d(0, 0, 0), new DPoint3d(10000, 8000, 300), 0x00808080, "Slab"));
            model.AddElement(Solid(walls, new DPoint3d(0, 0, 300), new DPoint3d(10000, 200, 3000), 0x002020C0, "Wall"));
            model.AddElement(Solid(walls, new DPoint3d(0, 7800, 300), new DPoint3d(10000, 8000, 3000), 0x002020C0, "Wall"));
            var clip = model.AddElement(Solid(walls, new DPoint3d(0, 0, 0), new DPoint3d(5000, 8000, 3000), 0x00FFFFFF, "Clip volume"));
            model.Attach(ground, site.GetFileName(), "site");
            var sitePlan = site.CreateModel("Site plan", DgnModelType.Sheet, false);
            sitePlan.Info.SheetDefinition = new SheetDefinition { Width = 297000, Height = 210000 };
            sitePlan.Attach(ground, site.GetFileName(), "Ground");
            site.Save();

            var group = file.GetViewGroups().Add(new ViewGroup { Name = "Views", RootModel = model });
            var top = group.OpenView(0);
            top.Eye = new DPoint3d(5000, 4000, 50000); top.Target = new DPoint3d(5000, 4000, 0); top.Up = new DVector3d(0, 1, 0);
            var iso = group.OpenView(1);
            iso.Eye = new DPoint3d(-15000, -15000, 12000); iso.Target = new DPoint3d(5000, 4000, 1500);
            iso.Rotation = new DMatrix3d { XX = 0.7, XY = -0.7, YX = 0.4, YY = 0.4, YZ = 0.8, ZX = -0.6, ZY = -0.6, ZZ = 0.5 };
            var entrance = new NamedView { Name = "Entrance", ClipElement = clip };
            entrance.ViewInfo.Eye = new DPoint3d(5000, -10000, 1600); entrance.ViewInfo.Target = new DPoint3d(5000, 4000, 1600);
            entrance.ViewInfo.ClipElementId = (ulong)clip.ElementId;
            entrance.ViewInfo.GetGeometryInformation().ViewFlags.NoClipVolume = false;
            file.NamedViews.Add(entrance);

            var plan = file.CreateModel("Plan", DgnModelType.Sheet, false);
            plan.Info.SheetDefinition = new SheetDefinition { Width = 594000, Height = 420000 };
            var vp = plan.Attach(model, file.GetFileName(), "Plan view");
            vp.MasterOrigin = new DPoint3d(50000, 50000, 0); vp.StoredScale = 0.01;
            plan.AddElement(new Type2Element { TypeName = "Drawing Boundary", Description = "Boundary of Plan view" }).Facets.Add(
                new PolyfaceHeader().AddFace(new DPoint3d(40000, 40000, 0), new DPoint3d(200000, 40000, 0), new DPoint3d(200000, 150000, 0), new DPoint3d(40000, 150000, 0)));
            file.LastActiveModelId = model.Id;
            file.Save();
            return file;
        }

        static DisplayableElement Solid(LevelHandle level, DPoint3d lo, DPoint3d hi, uint tbgr, string name)
        {
            var e = new DisplayableElement { ElementType = MSElementType.Solid, TypeName = "Solid", Description = name, LevelId = level.LevelId,
                Symbology = new ElementMatSymbology { FillColorTBGR = tbgr, IsFilled = true } };
            e.Facets.Add(PolyfaceHeader.Box(lo, hi));
            return e;
        }
    }
}
