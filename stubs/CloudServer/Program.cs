// Stand-in for the vendor's cloud web API: command line start.
//   mono CloudServer.exe --data DIR [--port N] [--user EMAIL:PASSWORD[:2fa]]... [--project TITLE:OWNER]... [--s3 on]
// Prints the server's URL (give it to clients as EVVIREL_CLOUD_URL) and serves until stdin closes.
using System;

namespace CloudServer
{
    static class Program
    {
        static int Main(string[] args)
        {
            string data = null; int port = 0;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--data") data = args[i + 1];
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
            }
            if (data == null)
            {
                Console.Error.WriteLine("usage: CloudServer --data DIR [--port N] [--user EMAIL:PASSWORD[:2fa]]... [--project TITLE:OWNER]... [--s3 on]");
                return 2;
            }
            using (var server = new Server(data, port))
            {
                for (int i = 0; i + 1 < args.Length; i += 2)
                {
                    var v = args[i + 1].Split(':');
                    if (args[i] == "--user") server.AddUser(v[0], v[1], v.Length > 2 && v[2] == "2fa");
                    if (args[i] == "--project") Console.WriteLine("project {0}", server.AddProject(v[0], v[1]));
                    if (args[i] == "--s3" && args[i + 1] == "on") server.StartS3();
                }
                server.Start();
                Console.WriteLine(server.Url);
                while (Console.In.ReadLine() != null) { }
            }
            return 0;
        }
    }
}
