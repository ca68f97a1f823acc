/*
 * Holds the export options of ExportParams and moves them to and from protocol-buffer fields 29 to
 * 36. readOptionField decodes the value for a key that has already been read and reports whether
 * that field belongs here, so the caller can handle the key elsewhere when it returns false.
 * writeOptionFields writes the whole set in field order. updateProductInfo fills fields 35 and 36
 * before a write, and SetExportFlag edits the shared exportFlags bit set.
 */
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;
using MessageWriter = vimexp.MessageWriter;

namespace vim
{
    /// <summary>
    /// The export options that the ShareGUI's options and night pages set (005) and the CAD
    /// plug-ins read: sheets by number, materials, units, night-export licence and
    /// central-model sync, and who made the settings (fields 29-36; 27 and 28 are the origin).
    /// </summary>
    public partial class ExportParams
    {
        /// <summary>
        /// Stored as its number in field 32; a number other than 0 or 1 read from the stream is
        /// still cast to this type without a check.
        /// </summary>
        public enum LicenseType { ADLM = 0, BIM360 = 1 }

        /// <summary>
        /// Field 29 is repeated: each sheet number gets its own key and varint, not a packed block.
        /// Null when no sheet has been read or set.
        /// </summary>
        public List<int> int_sheets { get; set; }
        public bool overwrite_materials { get; set; }
        /// <summary>Index of the model's unit in the options list (0 = detected by the CAD).</summary>
        public int units { get; set; }
        public LicenseType night_license { get; set; }
        public bool night_sync_with_central { get; set; }
        public bool show_do_import { get; set; }
        public string product_version { get; set; }
        public bool night { get; set; }

        /// <summary>
        /// Sets or clears only the bits of flag and leaves the rest: with exportFlags 0b101,
        /// clearing 0b100 gives 0b001 and setting 0b010 gives 0b111.
        /// </summary>
        public void SetExportFlag(ExportFlags flag, bool set)
        {
            exportFlags = set ? exportFlags | flag : exportFlags & ~flag;
        }

        /// <summary>Stamps the settings with the program that made them and whether they are a night export's.</summary>
        public void updateProductInfo(bool night)
        {
            // GetEntryAssembly returns null when the process was not started from a managed entry
            // point; the version then stays null and field 35 is not written.
            var entry = System.Reflection.Assembly.GetEntryAssembly();
            product_version = entry == null ? null : entry.GetName().Version.ToString();
            this.night = night;
        }

        bool readOptionField(Key key, Stream stream)
        {
            switch (key.Field)
            {
                // The list is created on the first sheet read and grows by one for each field-29
                // key, in stream order. A negative sheet survives the round trip: -1 is written as
                // the sign-extended 0xFFFFFFFFFFFFFFFF, and the cast to int gives -1 again.
                case 29: (int_sheets = int_sheets ?? new List<int>()).Add((int)ProtocolParser.ReadUInt64(stream)); return true;
                case 30: overwrite_materials = ProtocolParser.ReadBool(stream); return true;
                case 31: units = (int)ProtocolParser.ReadUInt64(stream); return true;
                case 32: night_license = (LicenseType)ProtocolParser.ReadUInt64(stream); return true;
                case 33: night_sync_with_central = ProtocolParser.ReadBool(stream); return true;
                case 34: show_do_import = ProtocolParser.ReadBool(stream); return true;
                case 35: product_version = ProtocolParser.ReadString(stream); return true;
                case 36: night = ProtocolParser.ReadBool(stream); return true;
            }
            // Any other field number leaves the stream untouched so the caller can decode or skip
            // it.
            return false;
        }

        void writeOptionFields(Stream stream)
        {
            if (int_sheets != null)
                foreach (var sheet in int_sheets)
                {
                    MessageWriter.WriteKey(stream, 29, Wire.Varint);
                    ProtocolParser.WriteUInt64(stream, (ulong)(long)sheet);
                }
            MessageWriter.WriteKey(stream, 30, Wire.Varint);
            ProtocolParser.WriteBool(stream, overwrite_materials);
            MessageWriter.WriteKey(stream, 31, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)units);
            MessageWriter.WriteKey(stream, 32, Wire.Varint);
            ProtocolParser.WriteUInt64(stream, (ulong)night_license);
            MessageWriter.WriteKey(stream, 33, Wire.Varint);
            ProtocolParser.WriteBool(stream, night_sync_with_central);
            MessageWriter.WriteKey(stream, 34, Wire.Varint);
            ProtocolParser.WriteBool(stream, show_do_import);
            // A null version is left out, so reading the message back keeps whatever
            // product_version held before.
            if (product_version != null)
            {
                MessageWriter.WriteKey(stream, 35, Wire.LengthDelimited);
                ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(product_version));
            }
            MessageWriter.WriteKey(stream, 36, Wire.Varint);
            ProtocolParser.WriteBool(stream, night);
        }
    }
}
