// Stand-in for the native viewer/editor host that the service starts at the Editor Location: no rendering.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using vim;

namespace EditorHost
{
    /// <summary>
    /// Makes the pipes $lighterPipeV4OutNAME$ (to Belbevik) and $lighterPipeV4InNAME$ (from it),
    /// starts Belbevik.exe -server NAME (it joins the service as the editor) and reads its frames:
    /// an id byte (bit 7: a reply is wanted, bit 6: protobuf), a 4-byte little-endian length, the
    /// payload. An edit (SSaveVimProj EDIT_PROJECT) is answered at once with its result Ok, as the
    /// host does when its edit ends, and Belbevik is then told to quit (QUIT, acknowledged); other
    /// frames are read and left. It ends once that QUIT is acknowledged (closing its pipes ends
    /// Belbevik), when Belbevik closes its pipe, or when this process is stopped (Belbevik with it).
    /// </summary>
    static class Program
    {
        const int ProtoSaveVimProjApi = 64 | 2;         // Belbevik's LighterProtoID.ProtoSaveVimProjApi
        const int BelbevikProtoExportVimProjApi = 64 | 2; // Belbevik's BelbevikProtoID.BelbevikProtoExportVimProjApi

        static Process belbevik;

        static int Main(string[] args)
        {
            string name = Guid.NewGuid().ToString("N").Substring(0, 8);
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            string exe = Path.Combine(dir, "Belbevik.exe");
            if (!File.Exists(exe))
                exe = Path.GetFullPath(Path.Combine(dir, "../../../../src/Belbevik/bin/Debug/Belbevik.exe"));
            Console.WriteLine("EditorHost {0}: {1} -server {2}", string.Join(" ", args), exe, name);
            using (var toApp = new NamedPipeServerStream("$lighterPipeV4Out" + name + "$", PipeDirection.Out, 1, PipeTransmissionMode.Byte))
            using (var fromApp = new NamedPipeServerStream("$lighterPipeV4In" + name + "$", PipeDirection.In, 1, PipeTransmissionMode.Byte))
            {
                bool mono = Type.GetType("Mono.Runtime") != null;
                belbevik = Process.Start(new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + "-server " + name) { UseShellExecute = false });
                AppDomain.CurrentDomain.ProcessExit += (s, e) => stop();
                Console.CancelKeyPress += (s, e) => stop();
                toApp.WaitForConnection();
                fromApp.WaitForConnection();
                while (true)
                {
                    byte[] head = readExactly(fromApp, 5);
                    if (head == null)
                        break;
                    int len = head[1] | head[2] << 8 | head[3] << 16 | (head[4] & 0x7f) << 24;
                    byte[] payload = len == 0 ? new byte[0] : readExactly(fromApp, len);
                    if (payload == null)
                        break;
                    if (head[0] == (128 | BelbevikProtoExportVimProjApi))
                        break; // QUIT acknowledged: Belbevik has handled the edit's answer
                    if (head[0] != ProtoSaveVimProjApi)
                        continue;
                    SSaveVimProj msg = SSaveVimProj.Deserialize(new MemoryStream(payload));
                    if (msg.code == SSaveVimProj.Code.EDIT_PROJECT)
                    {
                        Console.WriteLine("EditorHost: edit {0} revision {1}: Ok", msg.export_args?.project_folder_name, msg.export_args?.project_revision_id);
                        var ms = new MemoryStream();
                        SSaveVimProj.Serialize(ms, new SSaveVimProj { code = SSaveVimProj.Code.EDIT_PROJECT, res = SSaveVimProj.ResultCode.Ok, res2 = 0 });
                        write(toApp, BelbevikProtoExportVimProjApi, ms.ToArray());
                        // The edit this host was started for is answered: Belbevik is told to quit.
                        ms = new MemoryStream();
                        SSaveVimProj.Serialize(ms, new SSaveVimProj { code = SSaveVimProj.Code.QUIT, out_flags = 32 });
                        write(toApp, 128 | BelbevikProtoExportVimProjApi, ms.ToArray());
                    }
                }
            }
            belbevik.WaitForExit(10000);
            stop();
            return 0;
        }

        static void stop()
        {
            try
            {
                if (belbevik != null && !belbevik.HasExited)
                    belbevik.Kill();
            }
            catch (InvalidOperationException) { }
        }

        static void write(Stream pipe, int id, byte[] payload)
        {
            int len = payload == null ? 0 : payload.Length;
            pipe.Write(new byte[] { (byte)id, (byte)len, (byte)(len >> 8), (byte)(len >> 16), (byte)((len >> 24) & 0x7f) }, 0, 5);
            if (len != 0)
                pipe.Write(payload, 0, len);
            pipe.Flush();
        }

        static byte[] readExactly(Stream pipe, int len)
        {
            var buf = new byte[len];
            for (int offset = 0; offset < len;)
            {
                int n;
                try { n = pipe.Read(buf, offset, len - offset); }
                catch (IOException) { return null; }
                if (n <= 0)
                    return null;
                offset += n;
            }
            return buf;
        }
    }
}
