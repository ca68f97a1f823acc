/*
 * Wraps Win32 and OpenGL native calls for the standalone viewer window, plus a few platform
 * queries. FindMainWindow must run first: it enumerates top-level windows and stores in
 * _mainWindowHandler the one owned by this process whose title equals
 * standAlongInitialWindowTitle. MainWindowTitle, WindowStateMode and MaximizeWindow all act on
 * that stored handle. Each wrapper catches exceptions, logs them through Debug and returns a
 * fallback value, so callers still get a title, a show state or a layout code when the native call
 * throws.
 */
using MindTouch.IO;
using System;
using System.Runtime.InteropServices;
using AOT;
using UnityEngine;
using Object = UnityEngine.Object;

namespace aux
{
	public static class PlatformHelper
	{
		#region user32
		/// <summary>
		/// Show-command values in the Win32 numbering; GetWindowShowState returns
		/// WINDOWPLACEMENT.showCmd in the same scheme, so its result compares directly against
		/// these.
		/// </summary>
		public const int SW_HIDE = 0;
		public const int SW_SHOWNORMAL = 1;
		public const int SW_NORMAL = 1;
		public const int SW_SHOWMINIMIZED = 2;
		public const int SW_SHOWMAXIMIZED = 3;
		public const int SW_MAXIMIZE = 3;
		public const int SW_SHOWNOACTIVATE = 4;
		public const int SW_MINIMIZE = 6;
		public const int SW_SHOWMINNOACTIVE = 7;
		public const int SW_SHOWNA = 8;
		public const int SW_RESTORE = 9;
		/// <summary>
		/// Zero until FindMainWindow matches a window; only WindowProcCallback writes it.
		/// </summary>
		static IntPtr _mainWindowHandler;

		/// <summary>
		/// WindowProcCallback matches windows on this exact title, so FindMainWindow only finds the
		/// window while it still carries this title, before any change through MainWindowTitle.
		/// </summary>
		const string standAlongInitialWindowTitle = "Evvirel";

		/// <summary>
		/// Callback shape for EnumWindows: returning true continues the enumeration, false stops
		/// it.
		/// </summary>
		delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

		[StructLayout(LayoutKind.Sequential)]
		struct Point
		{
			int x;
			int y;
		}

		/// <summary>
		/// Fields are declared int, so the marshalled WINDOWPLACEMENT size and the showCmd offset
		/// follow these declarations.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		struct Rectangle
		{
			int left;
			int top;
			int right;
			int bottom;
		}

		[StructLayout(LayoutKind.Sequential)]
		struct WINDOWPLACEMENT
		{
			/// <summary>
			/// Must hold the marshalled struct size before GetWindowPlacement is called;
			/// GetWindowShowState sets it from Marshal.SizeOf.
			/// </summary>
			public int length;
			public int flags;
			public int showCmd;

			public Point ptMinPosition;
			public Point ptMaxPosition;
			public Rectangle rcNormalPosition;
		}


		[DllImport("user32.dll", EntryPoint = "GetWindowText", CharSet = CharSet.Unicode)]
		public static extern int GetWindowText(IntPtr hWnd, System.Text.StringBuilder strText, int maxCount);

		[DllImport("user32.dll", EntryPoint = "GetWindowTextLength", CharSet = CharSet.Unicode)]
		public static extern int GetWindowTextLength(IntPtr hWnd);


		[DllImport("user32.dll", EntryPoint = "SetWindowText", CharSet = CharSet.Unicode)]
		public static extern int SetWindowText(IntPtr hWnd, string text);

		[DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
		static extern IntPtr GetForegroundWindow();

		[DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
		static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

		[DllImport("kernel32.dll", EntryPoint = "GetCurrentProcessId")]
		static extern uint GetCurrentProcessId();

		[DllImport("user32.dll", EntryPoint = "EnumWindows")]
		static extern bool EnumWindows(EnumWindowsProc enumProc, IntPtr lParam);

		[DllImport("user32.dll", EntryPoint = "GetWindowPlacement")]
		static extern bool GetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT lpwndpl);

		[DllImport("user32.dll", EntryPoint = "ShowWindow")]
		static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
		#endregion user32

		#region OpenGL
		private const string OpenGLModuleName = "opengl32.dll";

		/// <summary>
		/// Standard OpenGL capability values for glEnable.
		/// </summary>
		public const uint GL_VERTEX_PROGRAM_POINT_SIZE = 0x8642/*GL_VERTEX_PROGRAM_POINT_SIZE_ARB*/;
		public const uint GL_POINT_SMOOTH = 0x0B10;

		[DllImport(OpenGLModuleName, EntryPoint = "glEnable")]
		public static extern void glEnable(uint cap);
		#endregion OpenGL

		/// <summary>
		/// Overload that takes the process-id pointer as IntPtr, so KeyboardLayoutCode can pass
		/// IntPtr.Zero and get only the thread id back.
		/// </summary>
		[DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
		static extern uint GetWindowThreadProcessId(IntPtr hwnd, IntPtr proccess);

		[DllImport("user32.dll", EntryPoint = "GetKeyboardLayout")]
		static extern IntPtr GetKeyboardLayout(uint thread);


		/// <summary>
		/// Read once at type initialisation; WindowProcCallback compares each enumerated window's
		/// owning process against it.
		/// </summary>
		static readonly uint currentProcessId = GetCurrentProcessId();

		public static bool IsBotomBarExtended
		{
			get { return config.StartupSettings.IsBottomToolbarForciblyExpanded;}
		}

		public static void RequestClipboardGetImage(Action<byte[]> answer)
		{
			// Without a ViewerMaster instance the callback runs at once with null. Otherwise the
			// result is added to vim.MainThreadActions rather than passed to answer inside the
			// ViewerMaster callback.
			if(DorviLin.ViewerMaster.instance != null)
			{
				DorviLin.ViewerMaster.instance.RequestClipboardGetImage(delegate(byte[] buf){
					vim.MainThreadActions.Add(() => answer(buf));
				});
			}
			else
				answer(null);
		}

		public static string MainWindowTitle
		{
			get
			{
				try
				{
					// Falls back to standAlongInitialWindowTitle only when an exception escapes;
					// GetWindowText already returns an empty string for its own failures.
					return GetWindowText(MainWindowHandler);
				}
				catch (Exception exc)
				{
					Debug.LogException(exc);
					return standAlongInitialWindowTitle;
				}
			}

			set
			{
				try
				{
					SetWindowText(MainWindowHandler, value);
				}
				catch (Exception exc)
				{
					Debug.LogException(exc);
				}
			}
		}

		public static FullScreenMode WindowStateMode
		{
			get
			{
				try
				{
					// GetWindowShowState returns -1 on failure, which fails this test and falls
					// through to Unity's own Screen.fullScreenMode.
					if (GetWindowShowState(MainWindowHandler) == SW_SHOWMAXIMIZED)
						return FullScreenMode.MaximizedWindow;
				}
				catch (Exception exc)
				{
					Debug.LogException(exc);
				}
				return Screen.fullScreenMode;
			}
		}

		public static bool MaximizeWindow()
		{
			// Acts on MainWindowHandler, so it depends on FindMainWindow having found the window
			// first.
			return ShowWindow(MainWindowHandler, SW_SHOWMAXIMIZED);
		}

		public static IntPtr MainWindowHandler
		{
			get { return _mainWindowHandler; }
		}

		public static int GetWindowShowState(IntPtr hWnd)
		{
			try
			{
				var placement = new WINDOWPLACEMENT();
				// Example: three ints, two Points of two ints each and one Rectangle of four ints
				// marshal to 11 ints, 44 bytes.
				placement.length = Marshal.SizeOf(placement);
				if (!GetWindowPlacement(hWnd, ref placement))
					return -1;

				return placement.showCmd;
			}
			catch (Exception exc)
			{
				Debug.LogException(exc);
				return -1;
			}
		}

		public static string GetWindowText(IntPtr hWnd)
		{
			try
			{
				// GetWindowTextLength returns 0 both for an empty title and on failure; either way
				// the result is an empty string.
				int size = GetWindowTextLength(hWnd);
				if (size == 0)
					return string.Empty;
				// One extra slot for the terminating null. Example: a 7-character title gets
				// capacity 8, which is also passed as maxCount so the text is not cut short.
				var builder = new System.Text.StringBuilder(size + 1);
				GetWindowText(hWnd, builder, builder.Capacity);
				return builder.ToString();
			}
			catch (Exception exc)
			{
				Debug.LogException(exc);
				return string.Empty;
			}
		}

		/// <summary>
		/// EnumWindows calls this for each top-level window. The attribute marks it as a static
		/// reverse P/Invoke target, which AOT-compiled Unity players need for native callbacks.
		/// </summary>
		[MonoPInvokeCallback(typeof(EnumWindowsProc))]
		static bool WindowProcCallback(IntPtr wnd, IntPtr param)
		{
			uint process;
			GetWindowThreadProcessId (wnd, out process);
			// Skips windows of other processes or with a different title; returning true keeps the
			// enumeration going.
			if (currentProcessId != process || standAlongInitialWindowTitle != GetWindowText(wnd))
			{
				return true;
			}

			// First match wins: returning false ends EnumWindows.
			_mainWindowHandler = wnd;
			return false;
		}


		public static void FindMainWindow()
		{
			try
			{
				EnumWindows(WindowProcCallback, IntPtr.Zero);
				// When nothing matched, MainWindowHandler keeps its previous value, which is zero
				// at start.
				Debug.LogFormat("__________________ found main window '{0}', process '{1}'", MainWindowHandler, currentProcessId);
			}
			catch (Exception exp)
			{
				Debug.LogException (exp);
			}
		}

		/// <summary>
		/// Checks Unity's active graphics API against the three OpenGL device types.
		/// </summary>
		public static bool IsOpenGLEnabled => SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.OpenGLCore
			|| SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.OpenGLES2
			|| SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.OpenGLES3;

		public static bool IsMetalEnabled => SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Metal;


		public static float TooltipDelay
		{
			get
			{
				var platform = Application.platform;

				// iOS and Android get the large constant; every other platform gets 0.5.
				return platform == RuntimePlatform.IPhonePlayer ||
				       platform == RuntimePlatform.Android 
					? 9.77616e+08f
					:(float)0.5;
			}
		}

		public static string KeyboardLayout
		{
			get
			{
				// Any language id other than the six constants below maps to "en".
				switch (KeyboardLayoutCode)
				{
					case ruLayoutCode:
						return "ru";
					case enLayoutCode :
						return "en";
					case frLayoutCode :
						return "fr";
					case ptLayoutCode :
						return "pt";
					case esLayoutCode :
						return "es";
					case deLayoutCode :
						return "de";
					default:
						return "en";
				}
			}
		}

		const int enLayoutCode = 0x0409;

		const int ruLayoutCode = 0x0419;
		const int frLayoutCode = 0x040c;
		const int deLayoutCode = 0x0407;
		const int esLayoutCode = 0x040A;
		const int ptLayoutCode = 0x0816;

		public static int KeyboardLayoutCode
		{
			get
			{
				try
				{
					// The low 16 bits of the foreground window thread's keyboard layout handle are
					// its language identifier. Example: 0x04090409 & 0xFFFF = 0x0409, the en code.
					var code = GetKeyboardLayout(GetWindowThreadProcessId (GetForegroundWindow (), IntPtr.Zero)).ToInt32() & 0xFFFF;
					// A zero language id is treated as English, the same value returned after an
					// exception.
					if(code == 0)
						code = enLayoutCode;
					return code;
				}
				catch (Exception exc)
				{
					Debug.LogException(exc);
				}
				return enLayoutCode;
			}
		}
	}

}
