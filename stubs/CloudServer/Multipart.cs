// Stand-in for the vendor's cloud web API: reads multipart/form-data bodies (fields and files, with their names and types).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;

namespace CloudServer
{
    static class Multipart
    {
        public static void Parse(byte[] body, string boundary, NameValueCollection form, Dictionary<string, byte[]> files, Dictionary<string, Tuple<string, string>> heads)
        {
            var delim = Encoding.ASCII.GetBytes("--" + boundary.Trim('"'));
            int pos = indexOf(body, delim, 0);
            while (pos >= 0)
            {
                int start = pos + delim.Length;
                if (start + 1 < body.Length && body[start] == '-' && body[start + 1] == '-')
                    break;
                start += 2; // CRLF
                int headEnd = indexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
                int next = indexOf(body, delim, headEnd);
                if (headEnd < 0 || next < 0)
                    break;
                string head = Encoding.UTF8.GetString(body, start, headEnd - start);
                int dataStart = headEnd + 4, dataLen = next - 2 - dataStart;
                string name = attr(head, "name"), filename = attr(head, "filename");
                var data = new byte[Math.Max(0, dataLen)];
                Array.Copy(body, dataStart, data, 0, data.Length);
                if (filename != null)
                {
                    files[name] = data;
                    int type = head.IndexOf("Content-Type:", StringComparison.OrdinalIgnoreCase);
                    heads[name] = Tuple.Create(filename, type < 0 ? null : head.Substring(type + 13).Split('\r')[0].Trim());
                }
                else
                    form.Add(name, Encoding.UTF8.GetString(data));
                pos = next;
            }
        }

        static string attr(string head, string key)
        {
            // Only quoted values are read, so an unquoted name or filename, which the form-data
            // standard allows, gives null here.
            var k = " " + key + "=\"";
            int i = head.IndexOf(k, StringComparison.OrdinalIgnoreCase);
            if (i < 0) k = ";" + key + "=\"";
            i = i >= 0 ? i : head.IndexOf(k, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return null;
            i += k.Length;
            return head.Substring(i, head.IndexOf('"', i) - i);
        }

        static int indexOf(byte[] data, byte[] pattern, int from)
        {
            for (int i = Math.Max(0, from); i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j]) j++;
                if (j == pattern.Length) return i;
            }
            return -1;
        }
    }
}
