// Stand-in for Tekla Structures' drawing printer (DPMPrinterCommand.exe): "printActive:true printer:pdf
// paper:Auto out:FILE settingsFile:XML" prints the active drawing to FILE. The drawing lives in the Tekla
// process, which this program cannot see, so the PDF is one blank page of the paper asked
// (paper:WxH in millimetres; Auto gives A1 landscape, 841 x 594).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace DPMPrinter
{
    static class Program
    {
        static int Main(string[] args)
        {
            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var a in args)
            {
                int i = a.IndexOf(':');
                if (i > 0) options[a.Substring(0, i)] = a.Substring(i + 1).Trim('"');
            }
            string output;
            if (!options.TryGetValue("out", out output) || !options.ContainsKey("printActive"))
            {
                Console.Error.WriteLine("usage: DPMPrinterCommand printActive:true printer:pdf paper:Auto out:FILE");
                return 1;
            }
            double w = 841, h = 594;
            string paper;
            if (options.TryGetValue("paper", out paper) && paper.Contains("x"))
            {
                var p = paper.Split('x');
                w = double.Parse(p[0], CultureInfo.InvariantCulture);
                h = double.Parse(p[1], CultureInfo.InvariantCulture);
            }
            File.WriteAllBytes(output, Pdf(w * 72 / 25.4, h * 72 / 25.4));
            return 0;
        }

        /// <summary>A PDF of one empty page of the size given in points.</summary>
        static byte[] Pdf(double width, double height)
        {
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                string.Format(CultureInfo.InvariantCulture, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0:0.##} {1:0.##}] >>", width, height),
            };
            var sb = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(sb.Length);
                sb.AppendFormat("{0} 0 obj\n{1}\nendobj\n", i + 1, objects[i]);
            }
            int xref = sb.Length;
            sb.AppendFormat("xref\n0 {0}\n0000000000 65535 f \n", objects.Length + 1);
            foreach (var o in offsets) sb.AppendFormat("{0:D10} 00000 n \n", o);
            sb.AppendFormat("trailer\n<< /Size {0} /Root 1 0 R >>\nstartxref\n{1}\n%%EOF\n", objects.Length + 1, xref);
            return Encoding.ASCII.GetBytes(sb.ToString());
        }
    }
}
