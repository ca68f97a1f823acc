using System;
using System.Collections.Generic;
using System.IO;
using amazon.lib;
using aux;

namespace async
{
    /// <summary>
    /// Moves the viewer to another working folder (local projects and caches): the folder is created
    /// when missing and must be writable; the open project is closed (its caches live in the old
    /// folder); then the working folder, the misc-file, marker and download caches and the cloud
    /// projects path all point at the new one. The same folder changes nothing.
    /// </summary>
    public sealed class ChangeWorkingFolderProcess : EnumerableProcess
    {
        private readonly string path;

        public ChangeWorkingFolderProcess(string path)
        {
            this.path = path;
            OperationName = UserText.GetLocalizedString("Changing the working folder");
            Result = ResultInfo.Ok;
            Process = Run();
        }

        private IEnumerable<float> Run()
        {
            if (string.IsNullOrEmpty(path))
            {
                Result = new ResultInfo(amazon.lib.Result.InvalidParameters, "empty path");
                yield break;
            }
            string folder;
            try
            {
                folder = Path.GetFullPath(path);
            }
            catch (Exception e)
            {
                Result = new ResultInfo(amazon.lib.Result.InvalidParameters, e.Message, e);
                yield break;
            }
            var current = ralveto.Utils.GlobalConfig.WorkingFolder;
            if (!string.IsNullOrEmpty(current) && string.Equals(Path.GetFullPath(current).TrimEnd(Path.DirectorySeparatorChar), folder.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            {
                Result = new ResultInfo(amazon.lib.Result.NoChanges);
                yield break;
            }
            Information = folder;
            yield return 0.1f;

            try
            {
                Directory.CreateDirectory(folder);
                var probe = Path.Combine(folder, ".write_test_" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(probe, string.Empty);
                File.Delete(probe);
            }
            catch (Exception e)
            {
                Result = new ResultInfo(amazon.lib.Result.WritingDenied, e.Message, e);
                Trace.Error(string.Format(UserText.GetLocalizedString("The folder {0} cannot be used: {1}"), folder, e.Message));
                yield break;
            }
            yield return 0.3f;

            if (LoadedProject.Instance != null)
            {
                LoadedProject.Close();
                yield return 0.6f;
            }

            ralveto.Utils.SetWindowsWorkingFolder(folder);
            ralveto.Utils.GlobalConfig.WorkingFolder = folder;
            vim.MiscFilesAPI.Cache.FolderStorage.SetWorkingFolder(folder);
            vim.MarkerAPI.Cache.FolderStorage.folder_path = Path.Combine(folder, ".markers_cache");
            amazon.lib.RevisionControl.cloudProjectsPath = folder;
            Web.SetCachedDownloadFolder(folder);
            yield return 1f;
        }
    }
}
