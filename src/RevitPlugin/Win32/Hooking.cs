/*
 * Declares user32 and kernel32 entry points for installing a thread's window-message hook and
 * walking windows. HookCallback serves as the hook procedure, forwarding each message to whatever
 * HookFired holds, or to the next hook when it holds nothing.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Win32
{
    /// <summary>Window hook kinds of SetWindowsHookEx.</summary>
    public enum HookType
    {
        WH_CALLWNDPROC = 4,
        WH_CALLWNDPROCRET = 12,
    }

    /// <summary>Relations asked of GetWindow.</summary>
    public enum HookDefines
    {
        GW_HWNDNEXT = 2,
        GW_OWNER = 4,
        GW_CHILD = 5,
    }

    /// <summary>
    /// The thread's window-message hook (user32): HookManager installs HookCallback, which hands each
    /// message to HookFired; hookId is the installed hook (zero when none).
    /// </summary>
    public static class Hooking
    {
        public delegate IntPtr HookHandlerDelegate(int nCode, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// CallNextHookEx is given this value, so it must hold the handle SetWindowsHookEx returned
        /// before messages arrive.
        /// </summary>
        public static IntPtr hookId = IntPtr.Zero;
        public static IntPtr HookId => hookId;
        public static HookHandlerDelegate HookFired;

        public static IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            // Reading HookFired once into a local keeps a handler cleared on another thread
            // between the check and the call from becoming a null call.
            var fired = HookFired;
            return fired != null ? fired(nCode, wParam, lParam) : CallNextHookEx(hookId, nCode, wParam, lParam);
        }

        /// <summary>
        /// The delegate given as lpfn must stay referenced while the hook is installed, because
        /// unmanaged code keeps only a function pointer to it.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr SetWindowsHookEx(int idHook, HookHandlerDelegate lpfn, IntPtr hMod, uint dwThreadId);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool UnhookWindowsHookEx(IntPtr hhk);

        [DllImport("user32.dll")]
        public static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("kernel32.dll")]
        public static extern uint GetCurrentThreadId();

        [DllImport("user32.dll")]
        public static extern int GetWindow(IntPtr hWnd, int uCmd);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern int SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);
    }
}
