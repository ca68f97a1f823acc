// Stand-in for MindTouch's ChunkedMemoryStream, which no registry serves: an in-memory stream kept in
// fixed-size chunks, so that it grows without copying one large buffer. Written from its callers.
using System;
using System.Collections.Generic;
using System.IO;

namespace MindTouch.IO
{
    public class ChunkedMemoryStream : Stream
    {
        const int ChunkSize = 16 * 1024;
        readonly List<byte[]> chunks = new List<byte[]>();
        long length;
        long position;
        bool closed;

        public override bool CanRead { get { return !closed; } }
        public override bool CanSeek { get { return !closed; } }
        public override bool CanWrite { get { return !closed; } }
        public override long Length { get { Check(); return length; } }

        public override long Position
        {
            get { Check(); return position; }
            set
            {
                Check();
                if (value < 0)
                    throw new ArgumentOutOfRangeException("value");
                position = value;
            }
        }

        void Check()
        {
            if (closed)
                throw new ObjectDisposedException("ChunkedMemoryStream");
        }

        public override void Flush() { }

        public override int Read(byte[] buffer, int offset, int count)
        {
            Check();
            int read = 0;
            while (read < count && position < length)
            {
                int inChunk = (int)(position % ChunkSize);
                int n = (int)Math.Min(Math.Min(count - read, ChunkSize - inChunk), length - position);
                Buffer.BlockCopy(chunks[(int)(position / ChunkSize)], inChunk, buffer, offset + read, n);
                read += n;
                position += n;
            }
            return read;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            Check();
            if (position + count > length)
                SetLength(position + count);
            int written = 0;
            while (written < count)
            {
                int inChunk = (int)(position % ChunkSize);
                int n = Math.Min(count - written, ChunkSize - inChunk);
                Buffer.BlockCopy(buffer, offset + written, chunks[(int)(position / ChunkSize)], inChunk, n);
                written += n;
                position += n;
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            long basePos = origin == SeekOrigin.Begin ? 0 : origin == SeekOrigin.Current ? Position : Length;
            Position = basePos + offset;
            return position;
        }

        public override void SetLength(long value)
        {
            Check();
            while ((long)chunks.Count * ChunkSize < value)
                chunks.Add(new byte[ChunkSize]);
            if (value < length)
            {
                // drop whole chunks past the end and zero the cut tail, so a later growth reads zeros
                int keep = (int)((value + ChunkSize - 1) / ChunkSize);
                chunks.RemoveRange(keep, chunks.Count - keep);
                int tail = (int)(value % ChunkSize);
                if (tail != 0)
                    Array.Clear(chunks[keep - 1], tail, ChunkSize - tail);
            }
            length = value;
        }

        protected override void Dispose(bool disposing)
        {
            closed = true;
            chunks.Clear();
            base.Dispose(disposing);
        }
    }
}
