using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;

using UnityEngine;

public class AVIMaker
{
	[DllImport("codec", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
	private static extern int av_vim_init_encoder(int width, int height, int bit_rate, IntPtr filename, IntPtr filenameAudio);

	[DllImport("codec", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
	private static extern int av_vim_encode(IntPtr in_buffer);

	[DllImport("codec", CallingConvention = CallingConvention.Cdecl), SuppressUnmanagedCodeSecurity]
	private static extern void av_vim_close_file();

	private int aviWidth = 640;
	private int aviHeight = 400;
	/*
	   Bit rate defines the video quality and the file exported size. 
	   The number selected makes one additional added frame look very different in its quality than the original shot. Our bit_rate is 2048000
	   Example: 640 × 480 ForVCD_PAL file will be 1.7 MiB for one second
		        640 × 480 ForVCD_NTSC file will be 1.2 MiB for one second 
		        720 × 576 ForSVCD_PAL file will be 3.4 MiB for one second
		        720 × 480 ForSVCD_NTSC file will be 2.5 MiB for one second
		        720 × 480 DVD file will be 9.9 MiB for one second
				1440 × 1080 file will be 15 MiB for one second
				1920 × 816 CinemaScope file will be 16 MiB for one second
				1280 × 720 HDTV file will be 18 MiB for one second
	*/

	private int bit_rate = 2048000;
	private IntPtr in_buffer = IntPtr.Zero;

	private bool isCreated = false;
	private string inputFile;

	private string soundFile;

	/// <summary>
	/// Initializes a new instance of the <see cref="AVIMaker"/> class.
	/// </summary>
	/// <param name="w">The width of the frame.</param>
	/// <param name="h">The height of the frame.</param>
	/// <param name="BitRate">The bitrate of the video.</param>
	/// <param name="WEBMpath">The path where the resulting file should be saved. </param>
	/// <param name="SoundFile">The path/file-name of the file that consist the audio track. Assuming the audio track 
	/// will be in .wav format at the moment.</param>
	public AVIMaker(int w, int h, int BitRate, string WEBMpath, string SoundFile)
	{
		aviWidth = w;
		aviHeight = h;
		bit_rate = BitRate;
		inputFile = WEBMpath;
		soundFile = SoundFile;

	}

	/// <summary>
	/// Initializes the avi encoder.
	/// </summary>
	/// <returns>False when encoder fire critical error or not initiated (no file path or file is already exist), when initiation is success - true.</returns>
	public bool Init()
	{
		if (inputFile == null)
			return false;

		// The ANSI path copies are handed to native code and are not freed here.
		IntPtr filePathPtr = Marshal.StringToHGlobalAnsi(inputFile);
		IntPtr soundPathPtr = IntPtr.Zero;

		try
		{
			// A missing, empty or unreadable sound path falls back to a video without audio.
			soundPathPtr = string.IsNullOrEmpty(soundFile) || !File.Exists(soundFile)
				? IntPtr.Zero
				: Marshal.StringToHGlobalAnsi(soundFile);
		}
		catch
		{
			soundPathPtr = IntPtr.Zero;
		}

		int res = av_vim_init_encoder(aviWidth, aviHeight, bit_rate, filePathPtr, soundPathPtr);
		if (res < 0)
		{
			DebugConsole.LogError("Initiation AVI error: {0}", res);
			return false;
		}

		// Buffer holds one frame at 3 bytes per pixel; 640 by 400 gives 768000 bytes.
		in_buffer = Marshal.AllocHGlobal(aviWidth * aviHeight * 3);
		isCreated = true;
		return true;
	}

	/// <summary>
	/// Use this method to add the next frame to the opened avi file.
	/// </summary>
	/// <param name="bytes">Bytes of the captured frame.</param>
	/// <returns>False when critical error occurred during encoding this frame, 
	/// True when no error occurred or nothing to encode(IsCreated == false)</returns>
	public bool AddFrame(byte[] bytes)
	{
		if (isCreated == false)
			return true;

		Marshal.Copy(bytes, 0, in_buffer, bytes.Length);

		int encodeResult = av_vim_encode(in_buffer);

		if (encodeResult < 0)
		{
			Debug.Log(String.Format("Error code = {0}", encodeResult.ToString()));
			return false;
		}

		return true;
	}

	/// <summary>
	/// Use this method to close and save file correcly.
	/// </summary>
	public void CloseAvi()
	{
		if (isCreated == false)
			return;

		Debug.Log("Close AVI");
		Debug.Log("Sound file: " + soundFile);
		av_vim_close_file();
		Marshal.FreeHGlobal(in_buffer);
		isCreated = false;
		if (File.Exists(soundFile))
		{
			File.Delete(soundFile);
		}
	}
}
