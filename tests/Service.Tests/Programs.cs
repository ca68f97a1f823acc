using System;
using System.Diagnostics;
using System.IO;
using DorviLin;
using Microsoft.Win32;

namespace Service.Tests
{
    /// <summary>
    /// Programs the service starts in the tests: a script that logs how it was started (launch
    /// counter, EVVIREL_CAD_FILE, arguments) and runs Program as an app of the given type; and the
    /// registry value that points the service at it (the old value comes back on Dispose).
    /// </summary>
    class LaunchedProgram : IDisposable
    {
        public readonly string Script, Log;
        readonly string dir;
        readonly string key, name;
        readonly object old;

        /// <summary>program: another program to run (with the script's arguments only) instead of Program as an app of type.</summary>
        public LaunchedProgram(AppType type, string key, string name = "Location", string program = null)
        {
            dir = Path.Combine(Path.GetTempPath(), "service-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Script = Path.Combine(dir, type + ".sh");
            Log = Path.Combine(dir, type + ".log");
            File.WriteAllText(Script, "#!/bin/sh\necho \"$EVVIREL_CLIENT|$EVVIREL_CAD_FILE|$*\" >> \"" + Log + "\"\nexec mono \"" + (program ?? ServiceFixture.Program) + "\" " + (program == null ? type + " " : "") + "\"$@\"\n");
            Process.Start("chmod", "+x \"" + Script + "\"").WaitForExit();
            this.key = key;
            this.name = name;
            using (var k = Registry.CurrentUser.CreateSubKey(key))
            {
                old = k.GetValue(name);
                k.SetValue(name, Script);
            }
        }

        /// <summary>One line per start: "counter|EVVIREL_CAD_FILE|arguments".</summary>
        public string[] Starts { get { return File.Exists(Log) ? File.ReadAllLines(Log) : new string[0]; } }

        public void Dispose()
        {
            using (var k = Registry.CurrentUser.CreateSubKey(key))
            {
                if (old == null)
                    k.DeleteValue(name, false);
                else
                    k.SetValue(name, old);
            }
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }
    }
}
