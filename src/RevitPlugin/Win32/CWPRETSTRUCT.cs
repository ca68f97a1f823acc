using System;

namespace Win32
{
    /// <summary>
    /// Fields are declared in the order Marshal.PtrToStructure reads them in HookCallback.
    /// </summary>
    public struct CWPRETSTRUCT {
        public IntPtr lResult;
        public IntPtr lParam;
        public IntPtr wParam;
        public UInt32 message;
        public IntPtr hwnd;
        };

}
