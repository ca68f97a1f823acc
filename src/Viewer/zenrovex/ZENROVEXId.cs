using System;
using System.Collections.Generic;
using aux;
using vim;

namespace zenrovex
{
    /// <summary>A file of a connected service: the service (provider) and the file's id there. As a filter id it is written "provider:fileId".</summary>
    public struct ZENROVEXId
    {
        const char separator = ':';

        public string provider;
        public string fileId;

        public string strId { get { return provider + separator + fileId; } }

        /// <summary>The id a filter id stands for; null when it is not one.</summary>
        public static ZENROVEXId? Create(string strId)
        {
            if (string.IsNullOrEmpty(strId))
                return null;
            int at = strId.IndexOf(separator);
            if (at <= 0 || at == strId.Length - 1)
                return null;
            return new ZENROVEXId { provider = strId.Substring(0, at), fileId = strId.Substring(at + 1) };
        }
    }

    /// <summary>Two ids are the same file when provider and file id are equal (the provider without regard to case).</summary>
    public sealed class ZENROVEXIdComparer : IEqualityComparer<ZENROVEXId>
    {
        public static ZENROVEXIdComparer Instance { get { return LSingleton<ZENROVEXIdComparer>.Instance; } }

        public bool Equals(ZENROVEXId x, ZENROVEXId y)
        {
            return string.Equals(x.provider, y.provider, StringComparison.OrdinalIgnoreCase) && x.fileId == y.fileId;
        }

        public int GetHashCode(ZENROVEXId id)
        {
            return (id.provider ?? "").ToLowerInvariant().GetHashCode() ^ (id.fileId ?? "").GetHashCode();
        }
    }

    /// <summary>A file of a connected service with the issues it is attached to (their components, and their data).</summary>
    public sealed class ZENROVEXData
    {
        public readonly string name;
        public readonly HashSet<MarkerComponent> issues = new HashSet<MarkerComponent>(MarkerComponentComparer.Instance);
        public readonly HashSet<Marker> markers = new HashSet<Marker>(MarkerComparer.Instance);

        public ZENROVEXData(string name)
        {
            this.name = name;
        }

        /// <summary>The linked document's file name (what the attached-documents filter lists).</summary>
        public string zenrovexFileName { get { return name; } }

        /// <summary>True when the issue was not there yet (or its data changed).</summary>
        public bool Add(MarkerComponent issue)
        {
            bool added = issues.Add(issue);
            if (issue.data != null)
            {
                added |= markers.Remove(issue.data);
                markers.Add(issue.data);
            }
            return added;
        }

        public bool Remove(MarkerComponent issue)
        {
            bool removed = issues.Remove(issue);
            if (issue.data != null)
                removed |= markers.Remove(issue.data);
            return removed;
        }
    }
}
