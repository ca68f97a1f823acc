using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace amazon.lib.WebStorage
{
    /// <summary>
    /// What a project listing asks of the store (the two spellings name the same bits).
    /// </summary>
    [Flags]
    public enum ListingObjectsFlags
    {
        None = 0,
        withMetadata = 1,
        ReadMetadata = withMetadata,
        withoutEmptyFiles = 2,
        SkipEmpty = withoutEmptyFiles,
    }

    /// <summary>
    /// The objects of a project listing, by key.
    /// </summary>
    public interface IMiscFileInfoHolder
    {
        IDictionary<string, MiscFileInfo> GetList();
        bool ContainsKey(string key);
        bool AddEntry(string entryKey, DateTime entryLastModified, long entrySize, NameValueCollection metadata = null, string url = null);
    }
}
