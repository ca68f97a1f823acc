/*
 * Counts a transfer's bytes into a ScoreCounter, both as given and scaled by a compression ratio
 * into an uncompressed figure. A Counter is built either with a fixed size or with a start offset
 * and an expected total. UpdateTransfered then tracks the latest position, Flush reports what
 * moved since the last report, and Dispose reports the rest. A position that goes backwards makes
 * UpdateTransfered call ScoreCounter.Sub and restart its offsets there.
 */
using System;


namespace amazon.lib
{
    struct CounterData
    {
        public int numElems;
        public long size;
        public long size2;
        public long time;

        public CounterData(long size, long size2, int numElems, long time)
        {
            this.size = size;
            this.size2 = size2;
            this.numElems = numElems;
            this.time = time;
        }
    }

    public class Counter: IDisposable
    {
        /////////////////////////////////////////////////
        // Declarations

        ScoreCounter scoreCounter;

        /// <summary>
        /// These are the fallback amounts reported when no position was recorded. The
        /// transfer-based constructor leaves them zero, and the Size setter changes only size.
        /// </summary>
        long size;
        long size2;

        /// <summary>
        /// IsExpired compares this with scoreCounter.stopWatch, so it should be a reading of that
        /// stopwatch.
        /// </summary>
        long startTimeMs;

        long transferred;
        long startTransferred;

        long transferred2;
        long startTransferred2;

        /// <summary>
        /// UpdateTransfered measures a rollback from beginTransferred*, while startTransferred*
        /// marks where the last report ended.
        /// </summary>
        long beginTransferred;
        long beginTransferred2;
        long totalTransferred;
        long totalTransferred2;

        int numElements;
        ScoreCounter.objType category;

        /// <summary>
        /// The scaled value is truncated toward zero: 1000 bytes at 2.5 give 2500, and 3 bytes at
        /// 0.5 give 1.
        /// </summary>
        public static long ToUncompressedSize(long bytes, float compressRatio)
        {
            return (long)(compressRatio * bytes);
        }

        public Counter(long size, float compressRatio, ScoreCounter instance, long currentTimeMs, int numElements = 1, ScoreCounter.objType category = ScoreCounter.objType.unknown)
        {
            scoreCounter = instance;
            this.size = size;
            this.size2 = ToUncompressedSize(size, compressRatio);
            this.numElements = numElements;
            this.startTimeMs = currentTimeMs;
            this.category = category;
        }

        public Counter(ScoreCounter instance, long startTransferred, long totalTransferred, float compressRatio, long currentTimeMs, int numElements = 1, ScoreCounter.objType category = ScoreCounter.objType.unknown)
        {
            scoreCounter = instance;
            this.startTransferred = startTransferred;
            this.beginTransferred = this.startTransferred;
            this.startTransferred2 = ToUncompressedSize(startTransferred, compressRatio);
            this.beginTransferred2 = this.startTransferred2;

            this.totalTransferred = totalTransferred;
            this.totalTransferred2 = ToUncompressedSize(totalTransferred, compressRatio);

            this.numElements = numElements;
            this.startTimeMs = currentTimeMs;
            this.category = category;
        }

        public long Size
        {
            set
            {
                this.size = value;
            }
        }

        public bool IsExpired(long lifeTime)
        {
            // A missing ScoreCounter or stopwatch counts as expired. With a start of 1000, a
            // stopwatch at 6500 and a lifeTime of 5000, the counter is expired; exactly 5000
            // elapsed is not.
            if (scoreCounter == null || scoreCounter.stopWatch == null || (scoreCounter.stopWatch.ElapsedMilliseconds - startTimeMs) > lifeTime)
            {
                return true;
            }
            return false;
        }

        public void UpdateTransfered(long bytes, float compressRatio)
        {
            // An equal or larger position just advances the counter.
            if (transferred <= bytes)
            {
                this.transferred = bytes;
                this.transferred2 = ToUncompressedSize(transferred, compressRatio);

                return;
            }

            long correction_len = bytes;
            long correction_len2 = ToUncompressedSize(correction_len, compressRatio);

            if (scoreCounter != null)
            {
                // With begin at 0, transferred at 500 and a new position of 100, Sub receives 400.
                long d_len = transferred - beginTransferred - correction_len;
                long d_len2 = transferred2 - beginTransferred2 - correction_len2;

                scoreCounter.Sub(d_len, d_len2, numElements, startTimeMs, category);
            }


            beginTransferred = (startTransferred = (transferred = correction_len));
            beginTransferred2 = (startTransferred2 = (transferred2 = correction_len2));
        }

        public bool Completed { get; set; }

        public void Dispose()
        {
            if (scoreCounter != null)
            {
                // A completed transfer reports up to its total. A value of zero or less falls back
                // to size: start 200 and transferred 700 report 500.
                long real_len = Completed ? totalTransferred : transferred;
                long real_len2 = Completed ? totalTransferred2 : transferred2;

                long d_len = real_len > 0 ? real_len - startTransferred : size;
                long d_len2 = real_len2 > 0 ? real_len2 - startTransferred2 : size2;

                scoreCounter.Add(d_len, d_len2, numElements, startTimeMs, category);
            }
        }

        public void Flush()
        {
            if (scoreCounter != null)
            {
                long real_len = Completed ? totalTransferred : transferred;
                long real_len2 = Completed ? totalTransferred2 : transferred2;

                long d_len = real_len > 0 ? real_len - startTransferred : size;
                long d_len2 = real_len2 > 0 ? real_len2 - startTransferred2 : size2;

                scoreCounter.Add(d_len, d_len2, numElements, startTimeMs, category);
            }
            // The next report then measures from this position.
            startTransferred = transferred;
            startTransferred2 = transferred2;
        }
    }

}
