/*
 * Declares interop types nested in AppShareGUIMaster: a bitmap info header and a memory status
 * struct, both with sequential layout in the field order of the Win32 structures of the same
 * names, plus an export-kind enum. A static helper captures the screens to PNG files under a log
 * path, logging any failure instead of throwing.
 */
using System;
using System.Runtime.InteropServices;

using ralveto;
using DorviLin;
using System.Diagnostics.Contracts;

namespace BribeRo
{
    public partial class AppShareGUIMaster : AppMasterClient
    {
        /// <summary>
        /// Sequential layout keeps fields in declared order with their declared sizes, so
        /// reordering or retyping a field breaks marshalling to the native header.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct BITMAPINFOHEADER
        {
            public Int32 biSize;
            public Int32 biWidth;
            public Int32 biHeight;
            public Int16 biPlanes;
            public Int16 biBitCount;
            public Int32 biCompression;
            public Int32 biSizeImage;
            public Int32 biXPelsPerMeter;
            public Int32 biYPelsPerMeter;
            public Int32 biClrUsed;
            public Int32 biClrImportant;
        }

        public enum ExportType
        {
            /// <summary>
            /// Export is pinned to 0, so the following members take 1 to 5 in declared order;
            /// inserting or reordering members changes their numeric values.
            /// </summary>
            Export = 0,
            Link,
            Night,
            Clashes,
            Markers,
            Edit
        };

        [StructLayoutAttribute(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct MEMORYSTATUSEX
        {
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong dwTotalPhys;
            public ulong dwAvailPhys;
            public ulong dwTotalPageFile;
            public ulong dwAvailPageFile;
            public ulong dwTotalVirtual;
            public ulong dwAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }
    }

    public static class ScreenshotUtil
    {
        public static void MakeScreenshot()
        {
            // Any exception from path building or capture is only logged, so callers never see a
            // screenshot failure.
            try
            {
                Evvirel.ScreenCapture screenCapture = new Evvirel.ScreenCapture();
                string fileName = ralveto.Utils.MakeLogPath("screenshot", "{1}_{0}.png");

                screenCapture.CaptureScreensToFiles(fileName, System.Drawing.Imaging.ImageFormat.Png);
            }
            catch (Exception e)
            {
                SLog.Write("Error making ScreenCapture : {0}", e.ToString());
            }
        }
    }
}
