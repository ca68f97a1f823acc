/*
 * Watches a target directory on a background task for exported files that match a mask, and hands
 * each new file to a subclass once it can be opened exclusively and is non-empty. AsyncStart
 * launches Scan, which makes a directory pass every second until the volatile stop flag is raised
 * by Stop or Dispose. The set of seen paths is local to that loop. Each processed file updates a
 * progress readout against the expected total. SheetsPreviewMaker requests a PNG thumbnail for
 * each .dwfx, and DwfConverterAndPreviewMaker requests a PDF and a thumbnail for each .dwf, both
 * through MarkersApp.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;

using static ralveto.Utils;
using Path = System.IO.Path;

namespace Evvirel
{
    internal abstract class ExportedFilesScanner : IDisposable
    {
        /// <summary>
        /// Search pattern passed to Directory.EnumerateFiles; each subclass fixes it.
        /// </summary>
        readonly string fileMask;
        protected readonly string targetDir;
        /// <summary>
        /// Denominator of the progress fraction; the processed count is divided by it.
        /// </summary>
        readonly int totalItemsExpected;
        readonly ProgressHelper progress;

        /// <summary>
        /// Written by Stop on the caller's thread and read by the Scan loop on a pool thread; it is
        /// volatile so the loop sees the change on its next check.
        /// </summary>
        volatile bool stop;
        /// <summary>
        /// Non-null only between AsyncStart and Stop; AsyncStart uses it to refuse a second start.
        /// </summary>
        Task task;

        /// <summary>
        /// Called on the scan thread once for each ready file, and runs synchronously, so a slow
        /// implementation delays the rest of the pass.
        /// </summary>
        protected abstract void ProcessFile(string path);

        /// <summary>
        /// Uses only the source's file name, so the thumbnail always lands under targetDir. For
        /// example, C:\out\A-101.dwfx with targetDir C:\out gives C:\out\.thumbnails\A-101.png.
        /// </summary>
        protected string GetThumbPath(string sourceFilePath)
        {
            var filename_png = Path.ChangeExtension(Path.GetFileName(sourceFilePath), ".png");
            var pathRelative = Path.Combine(".thumbnails", filename_png);
            return Path.Combine(targetDir, pathRelative);
        }

        /// <summary>
        /// FileShare.None makes the open fail while any other handle to the file is open. Any
        /// exception, including a missing file, returns false, and a zero-length file also counts
        /// as not ready; either way the file is tried again on the next pass.
        /// </summary>
        static bool IsFileReady(string file_path)
        {
            try
            {
                using (var inputStream = File.Open(file_path, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    return inputStream.Length > 0;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        protected ExportedFilesScanner(string fileMask, string targetDir, int totalItemsExpected, ProgressHelper progress)
        {
            this.fileMask = fileMask;
            this.targetDir = targetDir;
            this.totalItemsExpected = totalItemsExpected;
            this.progress = progress;
        }

        /// <summary>
        /// The seen set lives only for this loop, so a file reaches ProcessFile at most once per
        /// scanner. A file that isn't ready is skipped without being recorded.
        /// </summary>
        void Scan()
        {
            var set = new HashSet<string>();
            while (!stop)
            {
                foreach (var path in Directory.EnumerateFiles(targetDir, fileMask))
                {
                    if (set.Contains(path) || !IsFileReady(path)) continue;

                    // The path is recorded before processing. An exception from ProcessFile
                    // escapes Scan and ends the task, so no further passes run.
                    set.Add(path);
                    ProcessFile(path);

                    {
                        // Counts are copied into locals so the queued lambda reports this moment's
                        // values; for example, 3 files of 10 expected shows " 3/10" and 0.3.
                        var processedItemsCount = set.Count;
                        var totalItemsCount = totalItemsExpected;
                        // Progress is updated on a separate pool task so the scan loop doesn't
                        // wait for it; as a result, updates are not guaranteed to arrive in order.
                        Task.Run(() =>
                        {
                            progress.ExMessage = string.Format(" {0}/{1}", processedItemsCount, totalItemsCount);
                            progress.SetValue((float)processedItemsCount / totalItemsCount, progress);
                        });
                    }
                }

                // Pause between passes. The stop flag is checked only after the pause, so stopping
                // can take up to a second plus the current pass.
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Doesn't wait for the scan task; it only raises the flag and drops the reference.
        /// </summary>
        void Stop()
        {
            stop = true;
            task = null;

            Log.Write("ExportedFilesScanner: Stopped");
        }

        protected virtual void Dispose(bool disposing)
        {
            Stop();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// A scanner runs at most once. After Stop the flag stays set, so a restart is refused, and
        /// a second call while task is set is ignored with a log line.
        /// </summary>
        public void AsyncStart()
        {
            var name = GetType().FullName;
            if (stop)
            {
                Log.Write("ExportedFilesScanner: Trying to start {0} while already stopped", name);
                return;
            }

            if (task != null)
            {
                Log.Write("ExportedFilesScanner: Trying to start {0} while already running", name);
                return;
            }

            Log.Write("ExportedFilesScanner: Starting {0}", name);
            task = Task.Run(() => Scan());
        }

        /// <summary>
        /// Returns an unstarted scanner for .dwfx files; the caller must call AsyncStart to begin
        /// scanning.
        /// </summary>
        public static ExportedFilesScanner StartSheetsPreviewMaker(
            string targetDir, ProgressHelper progress, int totalItemsCount)
        {
            return new SheetsPreviewMaker(targetDir, progress, totalItemsCount);
        }

        /// <summary>
        /// Returns an unstarted scanner for .dwf files; AsyncStart must still be called.
        /// </summary>
        public static ExportedFilesScanner StartDwfConverterAndPreviewMaker(
            string targetDir, ProgressHelper progress, int totalItemsCount)
        {
            return new DwfConverterAndPreviewMaker(targetDir, progress, totalItemsCount);
        }
    }

    class SheetsPreviewMaker : ExportedFilesScanner
    {
        const string DwfxFileMask = "*.dwfx";

        public SheetsPreviewMaker(string targetDir, ProgressHelper progress, int totalItemsCount)
            : base(DwfxFileMask, targetDir, totalItemsCount, progress)
        {
        }

        /// <summary>
        /// Asks MarkersApp for a PNG preview at the .thumbnails path for each .dwfx.
        /// </summary>
        protected override void ProcessFile(string path)
        {
            var pngPath = GetThumbPath(path);
            MarkersApp.Instance.Previews_Request(path, pngPath);
        }
    }

    class DwfConverterAndPreviewMaker : ExportedFilesScanner
    {
        const string DwfFileMask = "*.dwf";

        public DwfConverterAndPreviewMaker(string targetDir, ProgressHelper progress, int totalItemsCount)
            : base(DwfFileMask, targetDir, totalItemsCount, progress)
        {
        }

        /// <summary>
        /// Puts the PDF directly in targetDir under the source's file name with a .pdf extension;
        /// for example, A-101.dwf becomes targetDir\A-101.pdf.
        /// </summary>
        string GetPdfPath(string sourceFilePath)
        {
            var pdfName = Path.ChangeExtension(Path.GetFileName(sourceFilePath), ".pdf");
            return Path.Combine(targetDir, pdfName);
        }

        /// <summary>
        /// A single request carries the source, the PDF target and the thumbnail target.
        /// </summary>
        protected override void ProcessFile(string path)
        {
            var pdfPath = GetPdfPath(path);
            var pngPath = GetThumbPath(path);
            MarkersApp.Instance.ConvertDwfToPdf_Request(path, pdfPath, pngPath);
        }
    }
}
