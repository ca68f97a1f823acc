using System;
using amazon.lib;

public partial class SceneSheet
{
    string documentLink;

    /// <summary>
    /// The next sheet set in 3D uses the document file at path (the one the sheet view shows)
    /// instead of fetching the sheet's file again.
    /// </summary>
    public void UseDocumentLink(string path)
    {
        documentLink = path;
    }

    /// <summary>Hands the linked document (once) to onContent; false when there is none (or its file is gone).</summary>
    bool TryUseDocumentLink(Action<ResultInfo, string> onContent)
    {
        var path = documentLink;
        documentLink = null;
        if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
            return false;
        onContent(new ResultInfo(Result.SUCCESS), path);
        return true;
    }
}
