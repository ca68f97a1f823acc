using System.Collections.Generic;

namespace LitJson
{
    /// <summary>Equality of int keys without boxing (dictionaries keyed by ids).</summary>
    public sealed class IntComparer : IEqualityComparer<int>
    {
        public static readonly IntComparer Instance = new IntComparer();

        public bool Equals(int x, int y) { return x == y; }

        public int GetHashCode(int obj) { return obj; }
    }
}
