/*
 * Defines protocol-buffer messages for commands one app asks a viewer to run: a Command carries a
 * type and, for an overlay, a nested OverlaySheet that is packed into field 2 as a
 * length-delimited byte block.
 */
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace DorviLin
{
    /// <summary>Commands another app sends a viewer to run (rpcScriptCommand).</summary>
    public static class ScriptCommands
    {
        /// <summary>Overlay a sheet's viewport on the 3D view.</summary>
        public class OverlaySheet : ProtoMessage<OverlaySheet>
        {
            public string sheetName { get; set; }
            public int viewportIndex { get; set; }

            protected override bool ReadField(Key key, Stream stream)
            {
                switch (key.Field)
                {
                    case 1: sheetName = ProtocolParser.ReadString(stream); return true;
                    // Reading truncates the 64-bit varint to int, which reverses the sign-extended
                    // write: -1 travels as 0xFFFFFFFFFFFFFFFF and comes back as -1.
                    case 2: viewportIndex = (int)ProtocolParser.ReadUInt64(stream); return true;
                }
                return false;
            }

            protected override void Write(Stream stream)
            {
                WriteString(stream, 1, sheetName);
                WriteVarint(stream, 2, (ulong)(long)viewportIndex);
            }
        }

        public class Command : ProtoMessage<Command>
        {
            /// <summary>
            /// Both names carry the value 0, so they are one value and either name matches it.
            /// </summary>
            public enum CommandType { JUMP_OVERLAY = 0, OverlaySheet = JUMP_OVERLAY }

            public CommandType type { get; set; }
            public OverlaySheet overlaySheet { get; set; }

            protected override bool ReadField(Key key, Stream stream)
            {
                switch (key.Field)
                {
                    case 1: type = (CommandType)ProtocolParser.ReadUInt64(stream); return true;
                    // The nested message is decoded from its own byte block, separate from the
                    // outer stream.
                    case 2: overlaySheet = OverlaySheet.Deserialize(ProtocolParser.ReadBytes(stream)); return true;
                }
                return false;
            }

            protected override void Write(Stream stream)
            {
                WriteVarint(stream, 1, (ulong)type);
                // Without an overlay, field 2 is left out and reading leaves overlaySheet null.
                if (overlaySheet != null)
                    WriteBytes(stream, 2, OverlaySheet.SerializeToBytes(overlaySheet));
            }
        }
    }
}
