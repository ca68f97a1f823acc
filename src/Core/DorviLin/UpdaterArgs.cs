using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace DorviLin
{
    /// <summary>
    /// Arguments and answer of the ShareGUI's project jobs for other apps (issue spreadsheet export):
    /// the project (bucket, folder, shared_location_path), the issues (names: their ids; none =
    /// all), the output file (path), the project's name (cr_name); answered with result/result_info.
    /// Fields: 1 bucket, 2 folder, 3 shared_location_path, 4 names, 5 path, 6 cr_name, 7 result, 8 result_info.
    /// </summary>
    public class UpdaterArgs : ProtoMessage<UpdaterArgs>
    {
        public string bucket { get; set; }
        public string folder { get; set; }
        public string shared_location_path { get; set; }
        public List<string> names { get; set; }
        public string path { get; set; }
        public string cr_name { get; set; }
        public int result { get; set; }
        public string result_info { get; set; }

        protected override bool ReadField(Key key, Stream stream)
        {
            switch (key.Field)
            {
                case 1: bucket = ProtocolParser.ReadString(stream); return true;
                case 2: folder = ProtocolParser.ReadString(stream); return true;
                case 3: shared_location_path = ProtocolParser.ReadString(stream); return true;
                case 4: (names = names ?? new List<string>()).Add(ProtocolParser.ReadString(stream)); return true;
                case 5: path = ProtocolParser.ReadString(stream); return true;
                case 6: cr_name = ProtocolParser.ReadString(stream); return true;
                case 7: result = (int)ProtocolParser.ReadUInt64(stream); return true;
                case 8: result_info = ProtocolParser.ReadString(stream); return true;
            }
            return false;
        }

        protected override void Write(Stream stream)
        {
            WriteString(stream, 1, bucket);
            WriteString(stream, 2, folder);
            WriteString(stream, 3, shared_location_path);
            if (names != null)
                foreach (var name in names)
                    WriteString(stream, 4, name);
            WriteString(stream, 5, path);
            WriteString(stream, 6, cr_name);
            WriteVarint(stream, 7, (ulong)(long)result);
            WriteString(stream, 8, result_info);
        }
    }
}
