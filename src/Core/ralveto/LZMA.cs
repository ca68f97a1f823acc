/*
 * Compresses and uncompresses whole files as .xz streams through the native liblzma library.
 * Lzma2Compress and Lzma2Uncompress each set up a coder in a fresh lzma_stream and hand it to run.
 * run streams the source through 64 KiB pinned buffers into the destination and then ends the
 * coder. On any failed result the partial destination file is deleted. RequestLzma2Uncompress runs
 * the same uncompression on a pool thread, while progress reaches the caller as the share of the
 * source read and reaches the static hooks as raw byte counts.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using amazon.lib;

namespace ralveto
{
	/// <summary>
	/// LZMA2 compression of cloud content (ItemLocation.Flags.CLOUD_CMP_LZMA2): files are kept as
	/// .xz streams (LZMA2 inside), made and read by the system's liblzma.
	/// </summary>
	public static partial class LZMA
	{
		/// <summary>
		/// Mirrors liblzma's lzma_stream field by field in sequential layout so it can be passed by
		/// reference; the reserved fields keep the native size and offsets.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		struct lzma_stream
		{
			public IntPtr next_in;
			public UIntPtr avail_in;
			public ulong total_in;
			public IntPtr next_out;
			public UIntPtr avail_out;
			public ulong total_out;
			public IntPtr allocator;
			public IntPtr internal_;
			public IntPtr reserved_ptr1, reserved_ptr2, reserved_ptr3, reserved_ptr4;
			public ulong reserved_int1, reserved_int2;
			public UIntPtr reserved_int3, reserved_int4;
			public int reserved_enum1, reserved_enum2;
		}

		const string lib = "liblzma.so.5";
		/// <summary>
		/// LZMA_OK and LZMA_RUN are both 0, but one is a return code of lzma_code and the other an
		/// action passed to it.
		/// </summary>
		const int LZMA_OK = 0, LZMA_STREAM_END = 1, LZMA_RUN = 0, LZMA_FINISH = 3, LZMA_CHECK_CRC64 = 4;

		[DllImport(lib)] static extern int lzma_easy_encoder(ref lzma_stream strm, uint preset, int check);
		[DllImport(lib)] static extern int lzma_stream_decoder(ref lzma_stream strm, ulong memlimit, uint flags);
		[DllImport(lib)] static extern int lzma_code(ref lzma_stream strm, int action);
		[DllImport(lib)] static extern void lzma_end(ref lzma_stream strm);

		/// <summary>
		/// Runs an initialised coder over src into dst; progress gets the share of src read, and hook (the
		/// application's progress callback) the bytes read and written so far: a non-zero answer stops it.
		/// </summary>
		static ResultInfo run(ref lzma_stream strm, string src, string dst, ProgressAsyncInterface progress, CompressProgress hook)
		{
			var inBuf = new byte[1 << 16];
			var outBuf = new byte[1 << 16];
			// The buffers are pinned so the addresses given to liblzma in next_in and next_out
			// stay valid across every lzma_code call.
			var hIn = GCHandle.Alloc(inBuf, GCHandleType.Pinned);
			var hOut = GCHandle.Alloc(outBuf, GCHandleType.Pinned);
			try
			{
				using (var input = File.OpenRead(src))
				using (var output = File.Create(dst))
				{
					long length = input.Length;
					int action = LZMA_RUN;
					strm.next_out = hOut.AddrOfPinnedObject();
					strm.avail_out = (UIntPtr)outBuf.Length;
					while (true)
					{
						// A new chunk is read only after the coder has consumed all of the
						// previous one; once the action is LZMA_FINISH, no more reads or progress
						// reports happen.
						if (strm.avail_in == UIntPtr.Zero && action == LZMA_RUN)
						{
							int n = input.Read(inBuf, 0, inBuf.Length);
							strm.next_in = hIn.AddrOfPinnedObject();
							strm.avail_in = (UIntPtr)n;
							// A read of 0 bytes marks end of file, and from then on lzma_code is
							// asked to flush and finish the stream.
							if (n == 0)
								action = LZMA_FINISH;
							if (hook != null && hook(strm.total_in, strm.total_out) != 0)
								return new ResultInfo(Result.Cancelled);
							if (progress != null)
							{
								if (progress.isCancelRequest())
									return new ResultInfo(Result.Cancelled);
								// For example, after reading 32768 bytes of a 131072-byte file
								// this reports 0.25; an empty file reports nothing.
								if (length > 0)
									progress.set((float)input.Position / length);
							}
						}
						int ret = lzma_code(ref strm, action);
						int produced = outBuf.Length - (int)(ulong)strm.avail_out;
						// Output is written only when the buffer is full or the stream has ended,
						// so a partly filled buffer keeps collecting bytes across calls.
						if (strm.avail_out == UIntPtr.Zero || ret == LZMA_STREAM_END)
						{
							output.Write(outBuf, 0, produced);
							strm.next_out = hOut.AddrOfPinnedObject();
							strm.avail_out = (UIntPtr)outBuf.Length;
						}
						if (ret == LZMA_STREAM_END)
							return ResultInfo.Ok;
						// Any code other than LZMA_OK or LZMA_STREAM_END, such as a decoder error
						// on bad input, ends the run as data corruption.
						if (ret != LZMA_OK)
							return new ResultInfo(Result.DataCorruption, "lzma error " + ret);
					}
				}
			}
			catch (Exception e)
			{
				return new ResultInfo(Result.IOError, e.Message, e);
			}
			finally
			{
				// This frees the coder's native state on every exit path, including cancellation
				// and exceptions.
				lzma_end(ref strm);
				hIn.Free();
				hOut.Free();
			}
		}

		public static ResultInfo Lzma2Compress(string src, string dst, ProgressAsyncInterface progress = null)
		{
			var strm = new lzma_stream();
			// Preset 6, with a CRC64 check stored in the stream.
			int ret = lzma_easy_encoder(ref strm, 6, LZMA_CHECK_CRC64);
			if (ret != LZMA_OK)
				return new ResultInfo(Result.ErrorInternal, "lzma encoder " + ret);
			var res = run(ref strm, src, dst, progress, unityProgressCompress);
			if (!res.IsOk)
				Utils.TryDeleteFile(dst);
			return res;
		}

		public static ResultInfo Lzma2Uncompress(string src, string dst, ProgressAsyncInterface progress = null)
		{
			var strm = new lzma_stream();
			// No memory limit and no decoder flags.
			int ret = lzma_stream_decoder(ref strm, ulong.MaxValue, 0);
			if (ret != LZMA_OK)
				return new ResultInfo(Result.ErrorInternal, "lzma decoder " + ret);
			var res = run(ref strm, src, dst, progress, unityProgressUncompress);
			if (!res.IsOk)
				Utils.TryDeleteFile(dst);
			return res;
		}

		/// <summary>Uncompresses src into dst on a pool thread; answer gets the result there.</summary>
		public static void RequestLzma2Uncompress(string src, string dst, Action<ResultInfo> answer, ProgressAsyncInterface progress = null, bool disposeProgress = false)
		{
			// answer is called on the pool thread, after TaskEnded has been set when
			// disposeProgress asks for it.
			ThreadPool.QueueUserWorkItem(_ =>
			{
				var res = Lzma2Uncompress(src, dst, progress);
				if (disposeProgress && progress != null)
					progress.TaskEnded = true;
				if (answer != null)
					answer(res);
			});
		}
	}
}
