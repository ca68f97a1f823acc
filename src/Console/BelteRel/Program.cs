/*
 * Entry point that parses the command line, builds the command and runs it. Synchronous commands
 * run Exec at once. Asynchronous ones start the service runtime and loop until the command
 * finishes. Connecting and signing in happen through callbacks queued onto the main thread; only
 * after sign-in does OnServiceConnected call Exec and set isCmdStarted. After that the loop calls
 * Update on every 10 ms tick until it returns false or isRunning is cleared. The outcome is
 * reported through Environment.ExitCode using the ExitCode values.
 */
using System;
using System.Linq;
using ralveto;
using DorviLin;
using BelteRel;
using System.Threading;

namespace BelteRel
{
    /// <summary>
    /// These values are written to Environment.ExitCode and become the process exit status, so
    /// renumbering one changes what callers of the program see.
    /// </summary>
    enum ExitCode
    {
        Ok = 0,
        UnknownCommand = 1,
        UnknownOption = 2,
        BadFormat = 3,
        ServiceDown = 4,
        Exception = 5,
        NotLogin = 6,
        ProjectNotFound = 7,
        ProjectLocked = 8,
        ProjectOpenError = 9,
        Error = 10,
    }
    class Program
    {
        /// <summary>
        /// Set by a --log option, and used to unmute console output of the log when the runtime
        /// starts.
        /// </summary>
        public static bool isLog = false;

        /// <summary>
        /// Cleared by the connection and sign-in callbacks to end Main's loop.
        /// </summary>
        static private bool isRunning = false;
        static private bool isCmdStarted = false;
        static private Cmd cmd;

        /// <summary>
        /// Logging and the working folders are set up before the service client starts. Begin
        /// reports the connection result through a callback that is queued onto the main thread. A
        /// failed connection sets ServiceDown and stops the loop.
        /// </summary>
        static void startRuntime(vim.HostApp.Id id)
        {
            amazon.lib.Log.MuteConsoleWrite = !isLog;

            ralveto.Utils.LogHelper.InitializeLog("console", null, null);
            ralveto.Web.SecuretyProtocolUpdate();

            vim.HostApp.set(vim.HostApp.Runtime.PC, id, false);
            amazon.lib.RevisionControl.cloudProjectsPath = ralveto.Utils.GlobalConfig.GetWorkingFolder();

            vim.MarkerAPI.Cache.FolderStorage.SetWorkingFolder(amazon.lib.RevisionControl.cloudProjectsPath);
            vim.MiscFilesAPI.Cache.FolderStorage.SetWorkingFolder(amazon.lib.RevisionControl.cloudProjectsPath);
            amazon.lib.Web.SetCachedDownloadFolder(amazon.lib.RevisionControl.cloudProjectsPath);

            amazon.lib.Win.Configure();

            var newClient = new DorviLin.NetworkClient();
            var _LoginManager = new ralveto.ProjectParams();

            amazon.lib.Web.CheckConnectStart(true);

            DorviLin.ServiceClient.Singleton.Init(new DorviLin.AppViewerMaster("console", 0L), DorviLin.AppViewerMaster.newAppMirror);

            DorviLin.ServiceClient.Singleton.Begin(30, true, (bool isConnected) =>
            {
                vim.MainThreadActions.Add(() =>
                {
                    if (isConnected)
                    {
                        OnServiceConnected();
                    }
                    else
                    {
                        amazon.lib.Log.Write("DorviLin not connected");
                        Console.WriteLine("DorviLin not connected");
                        Environment.ExitCode = (int)ExitCode.ServiceDown;
                        isRunning = false;
                    }
                });
            }); 
        }

        static void stopRuntime()
        {
            DorviLin.NetworkClient.Client.OnApplicationQuit();
            amazon.lib.RevisionControl.Terminate();
            ralveto.Utils.LogHelper.CloseLog();
        }

        /// <summary>
        /// Asks for the online state, then checks sign-in on the main thread. If the user is signed
        /// in, the command starts from exit code Ok, and an exception thrown by Exec ends the loop
        /// with Exception.
        /// </summary>
        static void OnServiceConnected()
        {
            // request for login
            DorviLin.ServiceClient.Singleton.appMaster.webShareOnlineRequestState(() =>
            {
                vim.MainThreadActions.Add(() =>
                {
                    if (vim.UserInfo.IsLogin)
                    {
                        isCmdStarted = true;
                        Environment.ExitCode = (int)ExitCode.Ok;
                        try
                        {
                            cmd.Exec();
                        }
  					    catch (Exception ex)
                        {
						    amazon.lib.Log.Write(ex.ToString());
						    Console.WriteLine("{0}", ex.ToString());
						    Environment.ExitCode = (int)ExitCode.Exception;
						    isRunning = false;
					    }
                    }
                    else
                    {
                        Console.WriteLine("No login");
                        amazon.lib.Log.Write("No login");
                        Environment.ExitCode = (int)ExitCode.NotLogin;
                        isRunning = false;
                    }
                });
            });
        }

        /// <summary>
        /// Exit codes follow the ExitCode enum; ParseArgs presets UnknownCommand, usage sets its
        /// own code, and a command starts from Ok once sign-in is confirmed.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                Console.WriteLine("Evvirel ver.{0}", ralveto.Utils.ProductVer);

                ParsedArgs parsedArgs = ParseArgs(args);
                // extract and remove --log arg
                for (int i = parsedArgs.Options.Count, oi = 0; oi < i; oi++)
                {
                    if (parsedArgs.Options[oi].Name == "--log")
                    {
                        isLog = true;
                        parsedArgs.Options.RemoveAt(oi);
                        oi--; i--;
                    }
                }
                cmd = parsedArgs.CreateCmd();
                // When ParseArgs returns false nothing runs, and the exit code keeps the value
                // ParseArgs preset unless the command changed it.
                if (cmd.ParseArgs(parsedArgs))
                {
                    if (cmd.IsAsync)
                    {
                        startRuntime(cmd.AsHostApp);

                        isRunning = true;
                        while (isRunning)
                        {
                            // Update is only polled once Exec has started, while the network
                            // client is pumped on every pass regardless.
                            if (isCmdStarted)
                            {
                                if (!cmd.Update())
                                    break;
                            }
					        DorviLin.NetworkClient.Client.Update();
                            Thread.Sleep(10);
                        }

                        stopRuntime();
                    }
                    else
                    {
                        cmd.Exec();
                    }
                }
			}
			catch (Exception ex)
            {
				amazon.lib.Log.Write(ex.ToString());
				Console.WriteLine("{0}", ex.ToString());
                Environment.ExitCode = (int)ExitCode.Exception;
			}
        }

        /// <summary>
        /// The first argument names the command. Each argument that starts with "--" opens a new
        /// option with a lowercased name, and later plain arguments attach to it. For example,
        /// "issues --Project A --export xlsx" gives --project [A] and --export [xlsx]. Plain
        /// arguments that come before any option are dropped.
        /// </summary>
        static private ParsedArgs ParseArgs(string[] args)
        {
            ParsedArgs parsed = new ParsedArgs();
            if (args.Length > 0)
            {
                parsed.CmdName = args[0];
                ParsedArgs.Option last = null;
                for (int i = 1; i < args.Length; i++)
                {
                    string arg = args[i];
                    if (arg.StartsWith("--"))
                    {
                        last = new ParsedArgs.Option();
                        last.Name = arg.ToLowerInvariant();
                        parsed.Options.Add(last);
                    }
                    else if (last != null)
                    {
                        last.Values.Add(arg);
                    }
                }
            }
            Environment.ExitCode = (int)ExitCode.UnknownCommand;
            return parsed;
        } 
    }
}
