/*
 * Opens the platform file dialog with extension filters chosen by a FilterMode and hands the
 * picked paths back to the caller, storing a picked path in FileManager under
 * attachmentPictureLastPathKey. The list overload reports every path in one callback, and reports
 * failure on cancel or on an empty selection. The string overload keeps its callback in
 * onFinishAction and calls it once per selected file through onFinishSelection, and stays silent
 * on cancel. Both overloads set currentFilters just before the dialog opens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class AttachPictureWindow : MonoBehaviour 
{
    private const string attachmentPictureLastPathKey = "attachmentPictureLastPathKey";

    public enum FilterMode
    {
        PICTURE,
        PDF_AND_DWF,
        ISSUE_COMMENT_ATTACH
    }

    public void BeginInvoke(Action<bool, List<string>> onFinish, FilterMode filtermode, bool allowMultiSelect = true)
    {
        currentFilters = GetFilters(filtermode);

        NativeDialogs.OpenSelectFileDialog((state, filePaths) =>
        {
            // A null path array is treated as an empty selection, so it falls through to the
            // failure branch below.
            if (filePaths == null)
            {
                filePaths = new string[0];
            }

            var paths = filePaths.ToList();

            Debug.LogWarning("success: " + state + " paths: " + aux.ListUtil.FormString(paths));
            
            if (state && paths.Any())
            {
                // Only the first path is stored, even when several files were picked.
                FileSystem.FileManager.SetLastPathForKey(attachmentPictureLastPathKey, paths.First());

                // An exception thrown by the caller's handler is logged and swallowed, so it does
                // not escape the dialog callback.
                try
                {
                    onFinish(true, paths);
                }
                catch (Exception e)
                {
                    DebugConsole.LogError("{0}", e);
                }
            }
            else
            {
                // Covers both a cancelled dialog and a successful one that returned no paths; this
                // call is not wrapped in try.
                onFinish(false, new List<string>());	
            }
        }, currentFilters, allowMultiSelect);
    }
    
    private Dictionary<string, string> filterPdfsAndDWFs = new Dictionary<string, string>
    {
        {"All (*.pdf, *.dwfx)", "*.pdf;*.dwfx"},
        {"pdf", "*.pdf"},
        {"dwfx", "*.dwfx"}
    };
    
    private Dictionary<string, string> currentFilters = new Dictionary<string, string>();

    /// <summary>
    /// PICTURE and ISSUE_COMMENT_ATTACH build a single "All" entry from an extension list; an
    /// unknown mode logs an error and yields an empty dictionary.
    /// </summary>
    private Dictionary<string, string> GetFilters(FilterMode filtermode)
    {
        switch(filtermode)
        {
            case FilterMode.PICTURE:
                return GetFilters(SerializedDataHolder.AllSupportedImageExtensions);
            case FilterMode.PDF_AND_DWF:
                return filterPdfsAndDWFs;
            case FilterMode.ISSUE_COMMENT_ATTACH:
                return GetFilters(SerializedDataHolder.AllSupportedExtensions);
            default:
                Debug.LogError("unknown filter mode: " + filtermode);
                return new Dictionary<string, string>();
        }
    }

    /// <summary>
    /// Prefixes each entry with "*" and puts ";" only between entries, so entries ".png" and ".jpg"
    /// give "*.png;*.jpg" under one "All" label.
    /// </summary>
    private static Dictionary<string, string> GetFilters(List<string> list)
    {
        string extensions = string.Empty;

        for (int i=0;i<list.Count;i++)
        {
            extensions += "*" + list[i];

            if (i != list.Count-1)
            {
                extensions += ";";
            }
        }	

        return new Dictionary<string, string> 
        {
            {"All", extensions}
        };
    }
    
    private Action<bool, string> onFinishAction = (a, b) => {};
    /// <summary>
    /// Overwrites the stored callback, so only the latest caller of this overload receives results.
    /// </summary>
    public void BeginInvoke(Action<bool, string> onFinish, FilterMode filtermode)
    {
        currentFilters = GetFilters(filtermode);
        onFinishAction = onFinish;
        OpenStandaloneAttachPictureWindow();
    }

    private void OpenStandaloneAttachPictureWindow()
    {
        NativeDialogs.OpenSelectFileDialog((state, filePaths) =>
        {
            // Unlike the list overload, a cancelled dialog returns here without calling the
            // callback at all.
            if (!state)
            {
                return;
            }

            for (int i = 0; i < filePaths.Length; i++)
            {
                bool ok = state;
                string fullPath = filePaths[i];
                var result = new FileSystem.FileManager.Result()
                {
                    Ok = ok,
                    FullPath = fullPath,
                };
                onFinishSelection(result);
            }
        }, currentFilters, true);
    }
    
    private void onFinishSelection(FileSystem.FileManager.Result result)
    {
        if (result.Ok)
        {
            // Runs once per file, so after a multi-selection the last file's path is the one left
            // stored.
            FileSystem.FileManager.SetLastPathForKey(attachmentPictureLastPathKey, result.FullPath);
            
            try
            {
                onFinishAction(true, result.FullPath);
            }
            catch (Exception e)
            {
                DebugConsole.LogError("{0}", e);
            }
        }
        else
        {
            onFinishAction(false, null);
        }
    }
}
