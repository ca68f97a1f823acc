/*
 * Splits CSV text into rows of string fields in one character pass, with a flag for being inside
 * quotes; Localization.Load reads its translation table through it.
 */
using System.Collections.Generic;
using System.Text;

namespace CSVParser
{
    /// <summary>Reads comma-separated rows; quoted fields may hold commas, quotes ("") and line breaks.</summary>
    public static class CsvReader
    {
        public static List<List<string>> Parse(string text)
        {
            var rows = new List<List<string>>();
            var row = new List<string>();
            var field = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    // Inside quotes a doubled quote adds one quote and skips the second, so "a""b"
                    // gives a"b; a single quote only ends the quoting.
                    if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                    else if (c == '"') quoted = false;
                    else field.Append(c);
                    continue;
                }
                // A quote outside quoting opens it anywhere in a field, not only at its start, and
                // is not kept.
                if (c == '"') quoted = true;
                else if (c == ',') { row.Add(field.ToString()); field.Length = 0; }
                else if (c == '\n' || c == '\r')
                {
                    // "\r\n" counts as one row break, and a lone \r or \n also ends a row, so an
                    // empty line gives a row with one empty field.
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    row.Add(field.ToString()); field.Length = 0;
                    rows.Add(row); row = new List<string>();
                }
                else field.Append(c);
            }
            // The last row is kept without a final line break; text ending in a break adds no
            // empty row, and empty text gives no rows.
            if (field.Length > 0 || row.Count > 0) { row.Add(field.ToString()); rows.Add(row); }
            return rows;
        }
    }
}
