using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;
using MessageWriter = vimexp.MessageWriter;

namespace vim
{
    /// <summary>
    /// The status mapping of a clash sync (the ShareGUI's ClashesWindow, 005): n2r gives the issue
    /// status that each clash status becomes (Ignore: the issue keeps its own), r2n the clash status
    /// that each issue status becomes (NUM: the clash keeps its own). The "advanced" options are the
    /// flags and the box scale. Fields 8 (n2r) and 9 (r2n), one value per status.
    /// </summary>
    public partial class SyncClashesOptions
    {
        public List<int> n2r { get; set; }
        public List<int> r2n { get; set; }

        static readonly StatusREnum[] defaultN2R = { StatusREnum.Open, StatusREnum.Open, StatusREnum.InProgress, StatusREnum.Solved, StatusREnum.Closed };
        static readonly StatusNEnum[] defaultR2N = { StatusNEnum.Active, StatusNEnum.Reviewed, StatusNEnum.Approved, StatusNEnum.Resolved, StatusNEnum.NUM };

        /// <summary>The default mapping, and with advanced the default options too.</summary>
        public void SetDefault(bool advanced)
        {
            n2r = new List<int>();
            foreach (var r in defaultN2R)
                n2r.Add((int)r);
            r2n = new List<int>();
            foreach (var n in defaultR2N)
                r2n.Add((int)n);
            if (advanced)
                SetDefaultAdvanced();
        }

        public void SetDefaultAdvanced()
        {
            not_close_missing = false;
            test_repeat = false;
            AndvacedSearchClashGroups = false;
            MatchTestsByGUIDorName = false;
            UpdateClashPreview = true;
            ClashBoxHeightAsLevel = false;
            ClashBoxScale = 100;
        }

        /// <summary>Takes other's mapping, and with advanced its options too.</summary>
        public void Set(SyncClashesOptions other, bool advanced)
        {
            n2r = other.n2r == null ? null : new List<int>(other.n2r);
            r2n = other.r2n == null ? null : new List<int>(other.r2n);
            if (advanced)
                SetAndvaced(other);
        }

        public void SetAndvaced(SyncClashesOptions other)
        {
            not_close_missing = other.not_close_missing;
            test_repeat = other.test_repeat;
            AndvacedSearchClashGroups = other.AndvacedSearchClashGroups;
            MatchTestsByGUIDorName = other.MatchTestsByGUIDorName;
            UpdateClashPreview = other.UpdateClashPreview;
            ClashBoxHeightAsLevel = other.ClashBoxHeightAsLevel;
            ClashBoxScale = other.ClashBoxScale;
        }

        /// <summary>Same mapping (a missing one is the default), and with advanced the same options.</summary>
        public static bool IsEquals(SyncClashesOptions a, SyncClashesOptions b, bool advanced)
        {
            if (a == null || b == null)
                return a == b;
            for (int n = 0; n < (int)StatusNEnum.NUM; ++n)
                if (a.GetN2R(StatusREnum.Ignore, (StatusNEnum)n) != b.GetN2R(StatusREnum.Ignore, (StatusNEnum)n))
                    return false;
            for (int r = 0; r < (int)StatusREnum.Ignore; ++r)
                if (a.GetR2N((StatusREnum)r, StatusNEnum.NUM) != b.GetR2N((StatusREnum)r, StatusNEnum.NUM))
                    return false;
            return !advanced || (a.not_close_missing == b.not_close_missing && a.test_repeat == b.test_repeat
                && a.AndvacedSearchClashGroups == b.AndvacedSearchClashGroups && a.MatchTestsByGUIDorName == b.MatchTestsByGUIDorName
                && a.UpdateClashPreview == b.UpdateClashPreview && a.ClashBoxHeightAsLevel == b.ClashBoxHeightAsLevel
                && a.ClashBoxScale == b.ClashBoxScale);
        }

        /// <summary>The issue status after the clash took status navis; current when the mapping ignores it.</summary>
        public StatusREnum GetN2R(StatusREnum current, StatusNEnum navis)
        {
            if (navis >= StatusNEnum.NUM)
                return current;
            var r = n2r != null && n2r.Count > (int)navis ? (StatusREnum)n2r[(int)navis] : defaultN2R[(int)navis];
            return r == StatusREnum.Ignore ? current : r;
        }

        /// <summary>The clash status after the issue took status evvirel; current when the mapping keeps it.</summary>
        public StatusNEnum GetR2N(StatusREnum evvirel, StatusNEnum current)
        {
            if (evvirel >= StatusREnum.Ignore)
                return current;
            var n = r2n != null && r2n.Count > (int)evvirel ? (StatusNEnum)r2n[(int)evvirel] : defaultR2N[(int)evvirel];
            return n == StatusNEnum.NUM ? current : n;
        }

        bool readMapping(Key key, Stream stream)
        {
            switch (key.Field)
            {
                case 8: (n2r = n2r ?? new List<int>()).Add((int)ProtocolParser.ReadUInt64(stream)); return true;
                case 9: (r2n = r2n ?? new List<int>()).Add((int)ProtocolParser.ReadUInt64(stream)); return true;
            }
            return false;
        }

        void writeMapping(Stream stream)
        {
            if (n2r != null)
                foreach (var r in n2r)
                {
                    MessageWriter.WriteKey(stream, 8, Wire.Varint);
                    ProtocolParser.WriteUInt64(stream, (ulong)r);
                }
            if (r2n != null)
                foreach (var n in r2n)
                {
                    MessageWriter.WriteKey(stream, 9, Wire.Varint);
                    ProtocolParser.WriteUInt64(stream, (ulong)n);
                }
        }
    }
}
