using System.Collections.Generic;

namespace vim
{
    /// <summary>What an issue view asks the CAD app to do with the rest of the model (SMarkerApi.changed_fields of MARKER_VIEW).</summary>
    [System.Flags]
    public enum SMarkerViewFlags
    {
        None = 0,
        HIDE_SCENE = 1 << 0,
        SMarkerViewFlags_ShowGhosts = 1 << 1,
        Mask_Hide = HIDE_SCENE | SMarkerViewFlags_ShowGhosts,
    }

    /// <summary>The model a night export opens in the CAD app (sent as JSON when the service launches it).</summary>
    public class ExportNightEnv
    {
        public string path;
        public string view_uuid;
        public bool suppress_popups;
        public List<string> worksetUUIDs;
        public bool sync_with_central;
        public bool sync_with_central_relinquish;
        public Dictionary<string, string> file_descrip;
    }

    public partial class Line2
    {
        /// <summary>The line's ends by the names the plans exporter gives them (start and end).</summary>
        public Vector2d end0 { get { return start; } set { start = value; } }
        public Vector2d end1 { get { return end; } set { end = value; } }
    }

    public partial class BoundingBox2
    {
        /// <summary>An empty box: the first AddPoint sets both corners.</summary>
        public static BoundingBox2 Create() { return new BoundingBox2(); }

        public void AddPoint(double x, double y)
        {
            if (minPt == null || maxPt == null)
            {
                minPt = new Vector2d { x = x, y = y };
                maxPt = new Vector2d { x = x, y = y };
                return;
            }
            minPt = new Vector2d { x = System.Math.Min(minPt.x, x), y = System.Math.Min(minPt.y, y) };
            maxPt = new Vector2d { x = System.Math.Max(maxPt.x, x), y = System.Math.Max(maxPt.y, y) };
        }
    }

    public static partial class Constants
    {
        /// <summary>Two sheet coordinates closer than this are the same point.</summary>
        public const double SameEps = 1e-6;
    }

    public partial class VisGroup
    {
        /// <summary>The sheet selection was made by sheet sets (the sheets window's sheet-set category).</summary>
        public bool IsSheetSet { get { return (flags & Flags.FLAG_SELECT_SHEET_SETS) != 0; } }
    }

    public partial class ExportParams
    {
        /// <summary>The rest of the sheets window's choice (fields 37-42; int_sheets is field 29): each chosen sheet's document (index in docs_sheets), the sheets exported as images and theirs, the multithreaded export, and the tree the sheets were chosen in (sheetGroup: by sheet set or by a parameter).</summary>
        public List<int> int_sheets_doc_id;
        public List<int> int_image_sheets;
        public List<int> int_image_doc_id;
        public List<string> docs_sheets;
        public bool multithreaded_export;
        public VisGroup sheetGroup;

        public int getOrAddDocIndex(string docName)
        {
            if (docs_sheets == null)
                docs_sheets = new List<string>();
            int i = docs_sheets.IndexOf(docName);
            if (i < 0)
            {
                docs_sheets.Add(docName);
                i = docs_sheets.Count - 1;
            }
            return i;
        }

        /// <summary>Whether the sheet (id in the document docName) goes out as a vector file: it is not one the dialog marked as an image.</summary>
        public bool IsVectorSheet(int sheetId, string docName)
        {
            if (int_image_sheets == null)
                return true;
            for (int j = 0; j < int_image_sheets.Count; ++j)
            {
                int doc = int_image_doc_id != null && j < int_image_doc_id.Count ? int_image_doc_id[j] : 0;
                string name = docs_sheets != null && doc < docs_sheets.Count ? docs_sheets[doc] : null;
                if (int_image_sheets[j] == sheetId && (name == null || name == docName))
                    return false;
            }
            return true;
        }

        bool readSheetChoiceField(SilentOrbit.ProtocolBuffers.Key key, System.IO.Stream stream)
        {
            switch (key.Field)
            {
                case 37: (int_sheets_doc_id = int_sheets_doc_id ?? new List<int>()).Add((int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream)); return true;
                case 38: (int_image_sheets = int_image_sheets ?? new List<int>()).Add((int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream)); return true;
                case 39: (int_image_doc_id = int_image_doc_id ?? new List<int>()).Add((int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream)); return true;
                case 40: (docs_sheets = docs_sheets ?? new List<string>()).Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream)); return true;
                case 41: multithreaded_export = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream); return true;
                case 42: sheetGroup = VisGroup.DeserializeLengthDelimited(stream); return true;
            }
            return false;
        }

        void writeSheetChoiceFields(System.IO.Stream stream)
        {
            WriteInts(stream, 37, int_sheets_doc_id);
            WriteInts(stream, 38, int_image_sheets);
            WriteInts(stream, 39, int_image_doc_id);
            if (docs_sheets != null)
                foreach (var name in docs_sheets)
                {
                    vimexp.MessageWriter.WriteKey(stream, 40, SilentOrbit.ProtocolBuffers.Wire.LengthDelimited);
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(name));
                }
            vimexp.MessageWriter.WriteKey(stream, 41, SilentOrbit.ProtocolBuffers.Wire.Varint);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, multithreaded_export);
            if (sheetGroup != null)
            {
                vimexp.MessageWriter.WriteKey(stream, 42, SilentOrbit.ProtocolBuffers.Wire.LengthDelimited);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, VisGroup.SerializeToBytes(sheetGroup));
            }
        }

        /// <summary>After reading, the sheet choice's lists are there (empty when not sent), as every repeated field of a message.</summary>
        void initSheetChoice()
        {
            int_sheets = int_sheets ?? new List<int>();
            int_sheets_doc_id = int_sheets_doc_id ?? new List<int>();
            int_image_sheets = int_image_sheets ?? new List<int>();
            int_image_doc_id = int_image_doc_id ?? new List<int>();
            docs_sheets = docs_sheets ?? new List<string>();
        }

        static void WriteInts(System.IO.Stream stream, uint field, List<int> list)
        {
            if (list == null)
                return;
            foreach (var v in list)
            {
                vimexp.MessageWriter.WriteKey(stream, field, SilentOrbit.ProtocolBuffers.Wire.Varint);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)(long)v);
            }
        }
    }
}
