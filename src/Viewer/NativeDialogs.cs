/*
 * Wraps the native dialog plugin that provides file open and save dialogs, folder selection, a
 * video save dialog with a quality list, an export dialog with an "export issues" flag, and the
 * system colour picker. Each public Show or Open method returns at once if a dialog is already
 * visible. Otherwise it sets IsNativeDialogVisible, which blocks UI input, stores the caller's
 * callback in a static slot, and calls the plugin with a static handler. That handler cleans up
 * the native result, calls the stored callback and clears the visible flag. Because each slot
 * holds one callback, only one dialog can be pending at a time. The export-issues choice is saved
 * in PlayerPrefs across sessions.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using AOT;
using aux;
using ui;
using UnityEngine;

public static class NativeDialogs
{
    /// <summary>
    /// One file-type entry, an extension given without its dot plus a description, turned into text
    /// by MakeExtensionFilterString.
    /// </summary>
    public struct ExtensionFilter
    {
        public string extNoDot;
        public string desc;

        public ExtensionFilter(string extNoDot, string desc)
        {
            this.extNoDot = extNoDot;
            this.desc = desc;
        }
    }

    /// <summary>
    /// Built on the first video dialog; maps each quality title to its position in
    /// availableQuality, and that position is sent to the plugin as the preselected entry.
    /// </summary>
    private static Dictionary<string, int> resolutionIDByTitle;

    /// <summary>
    /// Split on ';' into five titles; their order must match the ids 0 to 4 in resolutionIDByTitle
    /// and the count of 5 passed in ShowSaveVideoDialog.
    /// </summary>
    private const string availableQuality =
        "640x360 (360p);854x480 (480p);960x540 (540p);1280x720 (720p);1920x1080 (1080p)";

    /// <summary>
    /// These start as empty lambdas so their handlers can call them without a null check; the
    /// colour callback starts null and is checked instead.
    /// </summary>
    private static System.Action<bool, string[]> onFinishFileSelectingCallback = (a, b) => { };
    private static System.Action<bool, string> onFinishFileSavingCallback = (a, b) => { };
    private static System.Action<bool, string> onFinishVideoCallback = (a, b) => { };
    private static System.Action<bool, string, bool> onFinishExportToExeCallback = (a, b, c) => { };
    private static System.Action<bool, string> onFinishFolderSelectingCallback = (a, b) => { };
    private static System.Action<bool, int> onFinishColorSelectingCallback;

    /// <summary>
    /// Every plugin entry point uses Cdecl with UTF-16 strings, and the delegates passed to them
    /// point at static handlers marked MonoPInvokeCallback so AOT builds can call back into managed
    /// code.
    /// </summary>
    [DllImport("PCNativeDialogs", CharSet = CharSet.Unicode, EntryPoint = "SetLogCallback",
        CallingConvention = CallingConvention.Cdecl)]
    private static extern void SetLogCallback(LogDelegate callback);

    [DllImport("PCNativeDialogs", CharSet = CharSet.Unicode, EntryPoint = "_openSelectFolderDialog",
        CallingConvention = CallingConvention.Cdecl)]
    private static extern void _openSelectFolderDialog(FolderSelectedDelegate folderSelectedDelegate,
        string parentWindowName, string defaultFolder);


    [DllImport("PCNativeDialogs", CharSet = CharSet.Unicode, EntryPoint = "PC_ShowSaveFileDialog",
        CallingConvention = CallingConvention.Cdecl)]
    private static extern void PC_ShowSaveFileDialog(FileSelectedDelegate callback,
        [MarshalAs(UnmanagedType.LPWStr)] string title,
        [MarshalAs(UnmanagedType.LPWStr)] string defaultFileName, [MarshalAs(UnmanagedType.LPWStr)] string filter,
        uint defaultFilterIndex, IntPtr parentWindow);

    [DllImport("PCNativeDialogs", CharSet = CharSet.Unicode, EntryPoint = "_openSelectFileDialog",
        CallingConvention = CallingConvention.Cdecl)]
    private static extern void _openSelectFileDialog(FilesSelectedDelegate fileSelectedDelegate,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)]
        string[] filterNames,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)]
        string[] filterValues, int filterCount, bool allowMultiSelect, string parentWindowName);

    [DllImport("PCNativeDialogs", CharSet = CharSet.Unicode, EntryPoint = "_openSaveFileDialog",
        CallingConvention = CallingConvention.Cdecl)]
    private static extern void _openSaveFileDialog(ItemSaveSelectedDelegate fileSelectedDelegate, string tempName,
        string filter, string defaultExtension, string parentWindowName);

    /// <summary>
    /// SizeParamIndex = 7 names the eighth parameter, qualityCount, as the length of the quality
    /// array.
    /// </summary>
    [DllImport("PCNativeDialogs", CharSet = CharSet.Unicode, EntryPoint = "_openSaveVideoDialog",
        CallingConvention = CallingConvention.Cdecl)]
    private static extern void _openSaveVideoDialog(VideoSelectedDelegate fileSelectedDelegate,
        [MarshalAs(UnmanagedType.LPWStr)] string tempName, [MarshalAs(UnmanagedType.LPWStr)] string filter,
        int selectedQualityID, [MarshalAs(UnmanagedType.LPWStr)] string parentWindowName, [MarshalAs(UnmanagedType.LPWStr)] 
        string selectedExtension,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr, SizeParamIndex = 7)] string[] quality, int qualityCount);

    [DllImport("PCNativeDialogs", CharSet = CharSet.Unicode, EntryPoint = "_openSelectMacAppFolderDialog",
        CallingConvention = CallingConvention.Cdecl)]
    private static extern void _openSelectMacAppFolderDialog(ExportToExeDelegate folderSelectedDelegate,
        string parentWindowName, string defaultFolder, bool exportIssues);

    [DllImport("PCNativeDialogs", CharSet = CharSet.Unicode, EntryPoint = "_openExportToExeDialog",
        CallingConvention = CallingConvention.Cdecl)]
    private static extern void _openExportToExeDialog(ExportToExeDelegate fileSelectedDelegate,
        [MarshalAs(UnmanagedType.LPWStr)] string tempName, [MarshalAs(UnmanagedType.LPWStr)] string filter,
        [MarshalAs(UnmanagedType.Bool)] bool exportIssuesPicked,
        [MarshalAs(UnmanagedType.LPWStr)] string parentWindowName, [MarshalAs(UnmanagedType.LPWStr)] string selectedExtension);

    [DllImport("PCNativeDialogs", CharSet = CharSet.Unicode, EntryPoint = "_openSystemColorPicker",
        CallingConvention = CallingConvention.Cdecl)]
    private static extern void _openSystemColorPicker(ColorSelectedDelegate callback,
        [MarshalAs(UnmanagedType.LPWStr)] string parentWindowName);

    private static bool _isNativeDialogVisible = false;
    private const string pluginName = "PCNativeDialogs";

    public static bool IsNativeDialogVisible
    {
        get { return _isNativeDialogVisible; }
        // Mirrors the flag into UIHelper.IgnoreInput so the game UI ignores input while a native
        // dialog is open; the equality check skips repeated writes.
        private set
        {
            if (_isNativeDialogVisible == value)
                return;
            _isNativeDialogVisible = value;
            UIHelper.IgnoreInput = IsNativeDialogVisible;
        }
    }
    private delegate void ColorSelectedDelegate(bool approved, int color);

    private static void OpenSelectFileDialogMAC(Action<bool, String[]> callback,
        Dictionary<string, string> filter, bool allowMultiSelect)
    {
    }
    private static void OpenSelectFileDialogPC(Action<bool, String[]> callback,
        Dictionary<string, string> filter, bool allowMultiSelect)
    {
        if (IsNativeDialogVisible)
            return;
        IsNativeDialogVisible = true;

        // Builds parallel name and value arrays in dictionary order, for example {"Models":
        // "*.fbx"} gives ["Models"] and ["*.fbx"] with a count of 1; the result comes back through
        // OnFileSelected and the callback stored by OpenSelectFileDialog.
        string[] filterNames = new string[filter.Count];
        string[] filterValues = new string[filter.Count];
        int index = 0;
        foreach (var key in filter.Keys)
        {
            filterNames[index] = key;
            filterValues[index] = filter[key];
            ++index;
        }
        _openSelectFileDialog(OnFileSelected, filterNames, filterValues, index, allowMultiSelect, PlatformHelper.MainWindowTitle);
    }

    public static void OpenColorPicker(Action<bool, int> callback)
    {
        if (IsNativeDialogVisible)
            return;
        IsNativeDialogVisible = true;
        // The flag is set before the callback is stored, and OnColorSelected clears it again.
        onFinishColorSelectingCallback = callback;
        _openSystemColorPicker(OnColorSelected, PlatformHelper.MainWindowTitle);
    }

    public static void OpenSelectFileDialog(Action<bool, string[]> callback,
        Dictionary<string, string> filter, bool allowMultiSelect)
    {
        if (IsNativeDialogVisible)
            return;
        onFinishFileSelectingCallback = callback;
        // A null or empty filter is replaced by one all-files entry so the plugin always gets at
        // least one filter.
        if (filter == null || filter.Count == 0)
            filter = new Dictionary<string, string>
            {
                {"*.*", "*.*"}
            };
        OpenSelectFileDialogPC(callback, filter, allowMultiSelect);
    }

    public static void ShowSelectFolderDialog(string defaultFolder, Action<bool, string> callback)
    {
        if (IsNativeDialogVisible)
            return;

        IsNativeDialogVisible = true;
        onFinishFolderSelectingCallback = callback;

        // Registers LogHandler with the plugin before the dialog opens; its empty body means
        // native log messages are dropped.
        SetLogCallback(LogHandler);

        _openSelectFolderDialog(OnFolderSelected, PlatformHelper.MainWindowTitle, defaultFolder);
    }

    public static string MakeExtensionFilterString(ExtensionFilter item)
    {
        List<ExtensionFilter> list = new List<ExtensionFilter>();
        list.Add(item);
        return MakeExtensionFilterString(list);
    }

    /// <summary>
    /// For each entry it appends "desc|*.ext|", then one final "|"; for example Images/png and
    /// Text/txt give "Images|*.png|Text|*.txt||", and an empty list gives "|".
    /// </summary>
    public static string MakeExtensionFilterString(List<ExtensionFilter> list)
    {
        string filter = string.Empty;
        foreach (var item in list)
        {
            filter += $"{item.desc}|*.{item.extNoDot}|";
        }
        filter += "|";
        return filter;
    }

    [MonoPInvokeCallback(typeof(ExportToExeDelegate))]
    private static void OnSaveToExeFileSelected(bool state,
        [MarshalAs(UnmanagedType.LPWStr)] string folderPath, bool exportIssues)
    {
        // A null path becomes empty, and only a confirmed dialog (state true) stores the
        // export-issues choice, so cancelling keeps the previous value.
        if (folderPath == null)
            folderPath = string.Empty;

        if (state)
            PlayerPrefs.SetInt(keyExportIssues, exportIssues ? 1 : 0);

        Debug.Log($"EXE SaveFileSelected State {state} Path {folderPath} ExportIssues {exportIssues}");
        onFinishExportToExeCallback(state, folderPath, exportIssues);
        IsNativeDialogVisible = false;
    }

    private const string keyExportIssues = "keyExportIssues";

    public static void ShowSaveFileDialog(Action<bool, string> callback, string defaultFileName, string filter, string defaultExtension = null)
    {
        if (IsNativeDialogVisible)
            return;
        IsNativeDialogVisible = true;

        onFinishFileSavingCallback = callback;
        // A null extension is sent as an empty string, but an empty filter is sent as null; the
        // result comes back through OnSaveFileSelected.
        if (defaultExtension == null)
            defaultExtension = string.Empty;

        if (string.IsNullOrEmpty(filter))
            filter = null;

        _openSaveFileDialog(OnSaveFileSelected, defaultFileName, filter, defaultExtension,
                                   PlatformHelper.MainWindowTitle);
    }

    public static void ShowSaveFileDialog(Action<bool, string, uint> callback, string defaultFileName, string filter, uint filterIndex = 0, string title = "Save as")
    {
        if (IsNativeDialogVisible)
            return;
        IsNativeDialogVisible = true;

        // This overload uses its own callback slot and passes the window handle rather than the
        // title; FileWasSelectedCallbackWrapper also returns the chosen filter index.
        _fileWasSelectedCallbackCache = callback;

        PC_ShowSaveFileDialog(FileWasSelectedCallbackWrapper, title, defaultFileName, filter, filterIndex, PlatformHelper.MainWindowHandler);
    }

    public static void ShowSaveVideoDialog(Action<bool, string> callback, string tempName, string filter, string defaultExtension = null)
    {
        if (IsNativeDialogVisible)
            return;
        IsNativeDialogVisible = true;

        if (defaultExtension == null)
            defaultExtension = string.Empty;

        if (resolutionIDByTitle == null)
        {
            resolutionIDByTitle = new Dictionary<string, int>();
            resolutionIDByTitle.Add("640x360 (360p)", 0);
            resolutionIDByTitle.Add("854x480 (480p)", 1);
            resolutionIDByTitle.Add("960x540 (540p)", 2);
            resolutionIDByTitle.Add("1280x720 (720p)", 3);
            resolutionIDByTitle.Add("1920x1080 (1080p)", 4);
        }

        onFinishVideoCallback = callback;

        var resolutionTitle = DropDownList.ResolutionListBuilder.videoResolutionEnum2string(Singleton<SettingsService>.Instance.CurrentSettings.VideoResolution);
        // The current setting's title must be one of the five keys above; the dictionary indexer
        // throws KeyNotFoundException for any other.
        int resolutionID = resolutionIDByTitle[resolutionTitle];

        string[] availableQualityInStringArray = availableQuality.Split(new char[]{ ';' });

        _openSaveVideoDialog(OnVideoSelected, tempName, filter, resolutionID,
                                   PlatformHelper.MainWindowTitle, defaultExtension, availableQualityInStringArray, 5);
    }

    public static void ShowExportToExeDialog(Action<bool, string, bool> callback, string tempName, string filter, string defaultExtension = null)
    {
        if (IsNativeDialogVisible)
            return;
        IsNativeDialogVisible = true;

        onFinishExportToExeCallback = callback;
        // The export-issues checkbox starts from the saved choice, which defaults to off when it
        // was never stored.
        var issues = PlayerPrefs.GetInt(keyExportIssues, 0) == 1;

        if (defaultExtension == null)
            defaultExtension = "";

        _openExportToExeDialog(OnSaveToExeFileSelected, tempName, filter, issues, PlatformHelper.MainWindowTitle, defaultExtension);
    }

    public static void ShowSelectMacAppFolderDialog(string defaultFolder, Action<bool, string, bool> callback)
    {
        if (IsNativeDialogVisible)
            return;
        IsNativeDialogVisible = true;

        var issues = PlayerPrefs.GetInt(keyExportIssues, 0) == 1;

        // Shares the export callback slot and OnSaveToExeFileSelected with ShowExportToExeDialog,
        // so both report the path and the export-issues flag the same way.
        onFinishExportToExeCallback = callback;

        SetLogCallback(LogHandler);

        _openSelectMacAppFolderDialog(OnSaveToExeFileSelected,
            PlatformHelper.MainWindowTitle, defaultFolder, issues);
    }


    [MonoPInvokeCallback(typeof(LogDelegate))]
    static void LogHandler([MarshalAs(UnmanagedType.LPWStr)] string message)
    {
    }

    [MonoPInvokeCallback(typeof(ItemSaveSelectedDelegate))]
    private static void OnSaveFileSelected(bool state, [MarshalAs(UnmanagedType.LPWStr)] string path)
    {
        // A null path is passed on as empty so the callback never gets null.
        if (path == null)
            path = string.Empty;
        Debug.Log($"SaveFileSelected State {state} Path {path}");
        onFinishFileSavingCallback(state, path);
        IsNativeDialogVisible = false;
    }

    /// <summary>
    /// Callback slot for the save overload that reports a filter index; it stays null until that
    /// overload is used and is null-checked before the call.
    /// </summary>
    private static System.Action<bool, string, uint> _fileWasSelectedCallbackCache;

    private delegate void FileSelectedDelegate(
        bool approved,
        [MarshalAs(UnmanagedType.LPWStr)] string fullPath,
        uint extensionIndex);

    [MonoPInvokeCallback(typeof(FileSelectedDelegate))]
    private static void FileWasSelectedCallbackWrapper(bool approved, 
        [MarshalAs(UnmanagedType.LPWStr)] string path, uint filterIndex)
    {
        Debug.LogFormat("file was selectded, approved: {0}, path: {1}, filterIndex: {2}", approved, path, filterIndex);
        // The visible flag is cleared before the callback runs, so the callback can open another
        // dialog at once.
        IsNativeDialogVisible = false;

        if (string.IsNullOrEmpty(path))
            approved = false;

        // An empty path forces a cancel, and a path that cannot be written logs a localized error
        // and also reports false, though the path is still passed along.
        if (approved && !SystemHelpers.IsFileWritable(path))
        {
            Trace.Error(string.Format(UserText.GetLocalizedString("Warning! File '{0}' is not writable"), path));
            approved = false;
        }

        if (_fileWasSelectedCallbackCache != null)
            _fileWasSelectedCallbackCache(approved, path, filterIndex); 
    }

    [MonoPInvokeCallback(typeof(FilesSelectedDelegate))]
    private static void OnFileSelected(int fileCount,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr, SizeParamIndex = 0)] string[] path,
        bool state)
    {
        if (!state)
            path = null;

        Debug.Log(String.Format("native filedialog result: {0}, path: {1}", state, path));
        onFinishFileSelectingCallback(state, path);

        IsNativeDialogVisible = false;
    }

    private delegate void FilesSelectedDelegate(int fileCount,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr, SizeParamIndex = 0)] string[] filePaths,
            bool state);

    private delegate void FolderSelectedDelegate(bool state,
        [MarshalAs(UnmanagedType.LPWStr)]string folderPath);

    private delegate void VideoSelectedDelegate(bool state,
        [MarshalAs(UnmanagedType.LPWStr)] string folderPath, [MarshalAs(UnmanagedType.LPWStr)] string quality);

    private delegate void ItemSaveSelectedDelegate(bool state,
            [MarshalAs(UnmanagedType.LPWStr)] string Path);

    private delegate void ExportToExeDelegate(bool state,
            [MarshalAs(UnmanagedType.LPWStr)] string folderPath, bool exportIssues);

    private delegate void LogDelegate([MarshalAs(UnmanagedType.LPWStr)] string message);

    [MonoPInvokeCallback(typeof(FilesSelectedDelegate))]
    private static void OnFolderSelected(bool state,
       [MarshalAs(UnmanagedType.LPWStr)] string path)
    {
        if (!state)
            path = null;

        Debug.Log("native filedialog result: " + state + ", path: " + path);
        onFinishFolderSelectingCallback(state, path);

        IsNativeDialogVisible = false;
    }

    [MonoPInvokeCallback(typeof(VideoSelectedDelegate))]
    private static void OnVideoSelected(bool state,
        [MarshalAs(UnmanagedType.LPWStr)] string path, [MarshalAs(UnmanagedType.LPWStr)] string quality)
    {
        if (path == null)
            path = string.Empty;

        Debug.Log(string.Format("Set Video resolution: {0} returned quality: {1}", Singleton<SettingsService>.Instance.CurrentSettings.VideoResolution, quality));
        var videoResolutionEnum = DropDownList.ResolutionListBuilder.string2videoResolutionEnum(quality);
        // The quality returned by the plugin updates the saved video resolution whenever it maps
        // to a value other than None, whether the dialog was confirmed or cancelled.
        if (videoResolutionEnum != settings.Paramerters.VideoResolutionEnum.None)
            Singleton<SettingsService>.Instance.CurrentSettings.VideoResolution = videoResolutionEnum;


        onFinishVideoCallback(state, path);
        IsNativeDialogVisible = false;
    }

    [MonoPInvokeCallback(typeof(FilesSelectedDelegate))]
    private static void OnColorSelected(bool approved, int color)
    {
        // The colour is logged as eight hex digits; the callback is skipped if none was stored.
        Debug.Log("native color picker approved: " + approved.ToString() + ", color: 0x" + color.ToString("X8"));

        if (onFinishColorSelectingCallback != null)
        {
            onFinishColorSelectingCallback(approved, color);
        }

        IsNativeDialogVisible = false;
    }
}
