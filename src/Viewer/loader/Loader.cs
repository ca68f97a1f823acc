/*
 * Declares loader contracts and the result codes they report. Loaders deliver data through a
 * callback passed to Load. Result holders return a ZenrovexResult together with the data as an out
 * value and extra error text. Success handlers register callbacks and fire them with file or sheet
 * load results.
 */
using amazon.lib;
using DataServices;
using System;
using UnityEngine;

namespace loader
{
    public interface ILoader<DATA>
    {
        void Load(Action<DATA> loadHandler);
    }

    /// <summary>
    /// UNKNOWN_ERROR is first, so default(ZenrovexResult) and any unset result read as an error, never
    /// as success.
    /// </summary>
    public enum ZenrovexResult
    {
        UNKNOWN_ERROR,
        SUCCESS,
        OFFLINE,
        NO_ACCESS,
        SERVER_ERROR,
        SHEET_BODY_NULL,
        NO_LOGIN
    }

    public interface ICancelable
    {
        void Cancel();
    }

    public interface ILoaderProcess
    {
        void Load();
    }

    public interface IHasDataOrZenrovexResult<DATA>
    {
        /// <summary>
        /// The out data is assigned on every return, as C# requires, whatever the result.
        /// </summary>
        ZenrovexResult GetResult(out DATA info);
        string GetExtraErrorText();
    }

    public interface ICacheLoader<DATA> : ILoader<DATA>
    {
        bool HasCache();
    }

    public interface IZenrovexFileWithVersionResult : IZenrovexFileResult, IHasDataOrZenrovexResult<FileLoadResult?>
    {
        string version { get; }
        long? versionNumber { get; }
    }

    public interface IFileSuccessHandler
    {
        void AddSuccessHandler(Action<FileLoadResult> onReady);
        void FireReady(FileLoadResult path);
    }

    public interface ISheetSuccessHandler
    {
        /// <summary>
        /// Nullable, so a sheet handler may have no rect.
        /// </summary>
        Rect? rect { get; }
        RectOffset GetMargins();
        void AddSuccessHandler(Action<SheetFileLoadResult> onReady);
        void FireReady(SheetFileLoadResult data);
    }

    public interface IVersionTarget
    {
        void HandleLoadedVersion(string version, long? versionNumber);
    }
}
