using System;
using System.Diagnostics;

namespace amazon.lib
{
    /// <summary>
    /// What a sync is doing now; reported with its byte counts to progress listeners (as int).
    /// </summary>
    public enum SyncOperation
    {
        None, PrepareUpdate, Update, PrepareCommit, Commit, UpdateDB, Download, DownloadOnly, UpdateItems, Checkout, Import_project,
    }

    /// <summary>
    /// Transfer statistics of the running sync: the bytes expected, the bytes moved so far (as
    /// sent and as uncompressed), the files, and the time since Init. Each transfer reports into
    /// it through a Counter (ProcessFile, ProcessS3).
    /// </summary>
    public class ScoreCounter
    {
        public enum objType { unknown, upload, download, read }

        public class ScoreInfo
        {
            public SyncOperation operation;
            public long transferredBytes;
            public long totalBytes;
        }

        static ScoreCounter instance;
        static readonly object sync = new object();

        public Stopwatch stopWatch = Stopwatch.StartNew();
        SyncOperation operation;
        long total, transferred, transferred2;
        int elements;

        public static bool IsInited { get { return instance != null; } }

        public static void Init(long totalBytes, SyncOperation op)
        {
            lock (sync)
                instance = new ScoreCounter { total = totalBytes, operation = op };
        }

        /// <summary>Starts counting unless a count runs already; true when one did.</summary>
        public static bool InitIfNotExist(long totalBytes, SyncOperation op)
        {
            lock (sync)
            {
                if (instance != null)
                    return true;
                Init(totalBytes, op);
                return false;
            }
        }

        public static void Reset()
        {
            lock (sync)
                instance = null;
        }

        public static void AddTotal(long bytes)
        {
            lock (sync)
                if (instance != null) instance.total += bytes;
        }

        public static void DecrementTotal(long bytes)
        {
            AddTotal(-bytes);
        }

        public static ScoreInfo GetScoreInfo()
        {
            lock (sync)
                return instance == null ? null : new ScoreInfo { operation = instance.operation, transferredBytes = instance.transferred, totalBytes = instance.total };
        }

        /// <summary>Sets the state from a transfer that is counted elsewhere.</summary>
        public static void SetScoreInfo(SyncOperation op, long transferredBytes, long totalBytes)
        {
            lock (sync)
            {
                if (instance == null)
                    instance = new ScoreCounter();
                instance.operation = op;
                instance.transferred = transferredBytes;
                instance.total = totalBytes;
            }
        }

        /// <summary>Bytes per second moved since Init (0 before anything moved).</summary>
        public static double GetAvgSpeed()
        {
            lock (sync)
            {
                if (instance == null)
                    return 0;
                double seconds = instance.stopWatch.Elapsed.TotalSeconds;
                return seconds > 0 ? instance.transferred / seconds : 0;
            }
        }

        public new static string ToString()
        {
            lock (sync)
            {
                if (instance == null)
                    return "not counting";
                return string.Format("{0}: {1} of {2} bytes ({3} uncompressed) in {4} files, {5:0} ms",
                    instance.operation, instance.transferred, instance.total, instance.transferred2, instance.elements, instance.stopWatch.ElapsedMilliseconds);
            }
        }

        /// <summary>A counter of one file transfer that has moved transferredBytes of totalBytes.</summary>
        public static Counter ProcessFile(long transferredBytes, long totalBytes, float sizeRatio, objType category)
        {
            var c = instance;
            return new Counter(c, transferredBytes, totalBytes, sizeRatio, c == null ? 0 : c.stopWatch.ElapsedMilliseconds, 1, category);
        }

        /// <summary>A counter of one storage request of size bytes; it adds them when disposed.</summary>
        public static Counter ProcessS3(long size, float sizeRatio, objType category)
        {
            var c = instance;
            return new Counter(size, sizeRatio, c, c == null ? 0 : c.stopWatch.ElapsedMilliseconds, 1, category);
        }

        public void Add(long bytes, long uncompressedBytes, int numElements, long startTimeMs, objType category)
        {
            lock (sync)
            {
                transferred += bytes;
                transferred2 += uncompressedBytes;
                elements += numElements;
            }
        }

        public void Sub(long bytes, long uncompressedBytes, int numElements, long startTimeMs, objType category)
        {
            lock (sync)
            {
                transferred -= bytes;
                transferred2 -= uncompressedBytes;
            }
        }
    }
}
