using System;

namespace vim.Ifc
{
    /// <summary>
    /// The 22-character form IFC files give a GUID: its 128 bits in base 64 with the IFC alphabet,
    /// the first character carrying the top 2 bits and each next one 6 bits.
    /// </summary>
    public static class IfcGuid
    {
        const string Chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";

        public static string ToIfcGuid(Guid guid)
        {
            byte[] b = toBigEndian(guid);
            var res = new char[22];
            int bit = 0;
            for (int i = 0; i < 22; i++)
            {
                int n = i == 0 ? 2 : 6;
                int v = 0;
                for (int k = 0; k < n; k++, bit++)
                    v = (v << 1) | ((b[bit / 8] >> (7 - bit % 8)) & 1);
                res[i] = Chars[v];
            }
            return new string(res);
        }

        public static Guid FromIfcGuid(string ifcGuid)
        {
            if (ifcGuid == null || ifcGuid.Length != 22)
                throw new FormatException("An IFC GUID has 22 characters: " + ifcGuid);
            var b = new byte[16];
            int bit = 0;
            for (int i = 0; i < 22; i++)
            {
                int v = Chars.IndexOf(ifcGuid[i]);
                if (v < 0 || (i == 0 && v > 3))
                    throw new FormatException("Not an IFC GUID: " + ifcGuid);
                int n = i == 0 ? 2 : 6;
                for (int k = n - 1; k >= 0; k--, bit++)
                    if (((v >> k) & 1) != 0)
                        b[bit / 8] |= (byte)(0x80 >> (bit % 8));
            }
            return fromBigEndian(b);
        }

        // A Guid's bytes in the order of its text form (the first three groups are stored little-endian).
        static byte[] toBigEndian(Guid g)
        {
            byte[] b = g.ToByteArray();
            Array.Reverse(b, 0, 4);
            Array.Reverse(b, 4, 2);
            Array.Reverse(b, 6, 2);
            return b;
        }

        static Guid fromBigEndian(byte[] b)
        {
            Array.Reverse(b, 0, 4);
            Array.Reverse(b, 4, 2);
            Array.Reverse(b, 6, 2);
            return new Guid(b);
        }
    }
}
