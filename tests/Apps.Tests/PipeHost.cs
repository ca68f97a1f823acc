using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using LitJson;

namespace Apps.Tests
{
    /// <summary>
    /// Plays the native host of Belbevik: makes the two pipes ($vimSaverPipeV4Out/In NAME$ or the
    /// lighterPipe ones), starts Belbevik.exe with -saver/-server NAME under Mono (HOME in a folder
    /// of its own, the cloud at a closed local port) and speaks the frame format: an id byte (bit 7:
    /// a reply is wanted, bit 6: protobuf), a 4-byte little-endian length, the payload.
    /// </summary>
    class PipeHost : IDisposable
    {
        public readonly string Home;
        readonly NamedPipeServerStream toApp, fromApp;
        readonly Process process;

        public PipeHost(string mode = "-saver")
        {
            string name = Guid.NewGuid().ToString("N").Substring(0, 8);
            string pipe = mode == "-server" ? "lighterPipe" : "vimSaverPipe";
            toApp = new NamedPipeServerStream("$" + pipe + "V4Out" + name + "$", PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            fromApp = new NamedPipeServerStream("$" + pipe + "V4In" + name + "$", PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            Home = Path.Combine(Path.GetTempPath(), "belbevik-tests-" + name);
            Directory.CreateDirectory(Home);
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Belbevik.exe");
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + mode + " " + name) { UseShellExecute = false };
            info.EnvironmentVariables["HOME"] = Home;
            info.EnvironmentVariables["EVVIREL_CLOUD_URL"] = "http://127.0.0.1:9/";
            process = Process.Start(info);
            Assert(toApp.WaitForConnectionAsync().Wait(30000), "Belbevik did not connect its input pipe");
            Assert(fromApp.WaitForConnectionAsync().Wait(30000), "Belbevik did not connect its output pipe");
        }

        static void Assert(bool ok, string what)
        {
            if (!ok)
                throw new TimeoutException(what);
        }

        public void Write(int id, byte[] payload)
        {
            int len = payload == null ? 0 : payload.Length;
            toApp.Write(new byte[] { (byte)id, (byte)len, (byte)(len >> 8), (byte)(len >> 16), (byte)((len >> 24) & 0x7f) }, 0, 5);
            if (len != 0)
                toApp.Write(payload, 0, len);
            toApp.Flush();
        }

        public void Write(int id, JsonData json)
        {
            Write(id, Encoding.UTF8.GetBytes(json.ToJson()));
        }

        /// <summary>The next frame from Belbevik: its id byte and payload (null: the pipe closed).</summary>
        public byte[] Read(out int id)
        {
            byte[] head = readExactly(5);
            id = head == null ? -1 : head[0];
            if (head == null)
                return null;
            int len = head[1] | head[2] << 8 | head[3] << 16 | (head[4] & 0x7f) << 24;
            return len == 0 ? new byte[0] : readExactly(len);
        }

        /// <summary>The next frame with the given id, skipping others (progress, flags).</summary>
        public byte[] ReadFrame(int id)
        {
            while (true)
            {
                byte[] data = Read(out int got);
                if (data == null)
                    throw new EndOfStreamException("Belbevik closed its pipe");
                if (got == id)
                    return data;
            }
        }

        public JsonData ReadJson(int id)
        {
            return JsonMapper.ToObject(Encoding.UTF8.GetString(ReadFrame(id)));
        }

        byte[] readExactly(int len)
        {
            var buf = new byte[len];
            int offset = 0;
            while (offset < len)
            {
                Task<int> read = fromApp.ReadAsync(buf, offset, len - offset);
                Assert(read.Wait(30000), "no answer from Belbevik");
                if (read.Result <= 0)
                    return null;
                offset += read.Result;
            }
            return buf;
        }

        /// <summary>Closes the host's side (Belbevik then ends) and waits for the exit code.</summary>
        public int Close()
        {
            toApp.Dispose();
            fromApp.Dispose();
            Assert(process.WaitForExit(30000), "Belbevik did not end");
            return process.ExitCode;
        }

        public void Dispose()
        {
            toApp.Dispose();
            fromApp.Dispose();
            if (!process.HasExited)
                process.Kill();
            try { Directory.Delete(Home, true); } catch (IOException) { }
        }
    }
}
