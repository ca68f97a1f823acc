/*
 * Installs a Windows message hook on the current thread and uses it to dismiss particular dialogs
 * by clicking their buttons. The constructor hooks only when the static m_force_suppress_enabled
 * flag is set and Utils.IsNightExport is true. The hook handle lives in the static Hooking.hookId,
 * which is shared across instances, so only one hook is installed until UnHook clears it.
 * HookCallback looks at WM_SHOWWINDOW messages and matches the window title against fixed phrases.
 * On a match it calls PressButton, which searches that window's child tree for a button with a
 * given caption and sends it a mouse press and release.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using amazon.lib;
using Win32;

namespace Evvirel
{
    public class HookManager
    {
        /// <summary>
        /// Static and false by default, so no hook is installed unless this is set before a
        /// HookManager is constructed.
        /// </summary>
        public static bool m_force_suppress_enabled = false;
        
        /// <summary>
        /// Captures the main window handle of the current process when the hook is installed.
        /// </summary>
        private static IntPtr owner_window = IntPtr.Zero;
        /// <summary>
        /// Holding the delegate registered with Windows in a field keeps it reachable for as long
        /// as this instance lives, and native code may call it for that whole time.
        /// </summary>
        private readonly Hooking.HookHandlerDelegate activeDelegate;

        public bool BlockAllKeys { get; set; }


        public HookManager()
        {
            if(!m_force_suppress_enabled)
                return;

            if (!Utils.IsNightExport)
                return;

            // check if already hooked
            if (Hooking.hookId != IntPtr.Zero)
                return;

            using (var curProcess = Process.GetCurrentProcess())
            {
                UnHook();

                Log.Write("Hook dialog suppressor");

                // Hooking.HookFired receives this instance's handler, while the
                // Hooking.HookCallback delegate is the one handed to SetWindowsHookEx.
                Hooking.HookFired = HookCallback;
                activeDelegate = Hooking.HookCallback;
                owner_window = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;

                Hooking.GetCurrentThreadId();
                // WH_CALLWNDPROCRET with the current thread id and no module handle limits the
                // hook to messages handled on this thread, and it fires after each window
                // procedure returns.
                Hooking.hookId = Hooking.SetWindowsHookEx((int)HookType.WH_CALLWNDPROCRET, activeDelegate, IntPtr.Zero, Hooking.GetCurrentThreadId());
                // The last Win32 error is turned into text, and any non-empty text ends the
                // constructor before the success line is logged.
                String errorMessage = new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message;
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    Log.Write("Hook dialog suppressor has error message: {0}", errorMessage);
                    return;
                }

                Log.Write("Hook dialog suppressor was setuped");

            }
        }
        public void UnHook()
        {
            try
            {
                // Checking the shared handle makes repeated calls harmless, and resetting it to
                // zero lets the constructor's guard install a hook again later.
                if (Hooking.hookId != IntPtr.Zero)
                {
                    Log.Write("Unhook dialog suppressor");
                    Hooking.UnhookWindowsHookEx(Hooking.hookId);
                    Hooking.hookId = IntPtr.Zero;
                }
            }
            catch (Exception e)
            {
                Log.Write("Unhook exception: '{0}'", e.ToString() );
            }
        }

        IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            // Under the hook contract, negative codes are passed straight on without being
            // processed.
            if (nCode >= 0)
            {
                // lParam points to the record of the message that has just returned, laid out as
                // CWPRETSTRUCT.
                CWPRETSTRUCT msg = (CWPRETSTRUCT)Marshal.PtrToStructure(lParam, typeof(CWPRETSTRUCT));

                // WM_SHOWWINDOW
                if (msg.message == 0x0018)
                {
                    // get owner window
                    int parent_hwnd = Hooking.GetWindow(msg.hwnd, (int)HookDefines.GW_OWNER);

                    // Titles longer than 255 characters are cut off, so matching relies on short
                    // phrases.
                    System.Text.StringBuilder title = new StringBuilder(255);
                    Hooking.GetWindowText(msg.hwnd, title, 255);

                    var szTitle = title.ToString();
                    
                    // "Revit" must match exactly and case-sensitively, while the other phrases
                    // match anywhere in the lowercased title, so "Requested Service Not Found"
                    // qualifies.
                    if (szTitle == "Revit" ||
                        szTitle.ToLower().Contains("connector is not") ||
                        szTitle.ToLower().Contains("autodesk desktop connector isn't installed") ||
                        szTitle.ToLower().Contains("requested service not")
                    )
                    {
                        Log.Write("Hook is checking dialog....");

                        int child_hwnd = Hooking.GetWindow(msg.hwnd, (int)HookDefines.GW_CHILD);

                        // get title of child
                        System.Text.StringBuilder child_title = new StringBuilder(255);
                        Hooking.GetWindowText(new IntPtr(child_hwnd), child_title, 255);

                        // Only a dialog whose first child window has empty text is treated as one
                        // to dismiss.
                        if (child_title.Length == 0)
                        {
                            // press Ok

                          
                            String button_text = "OK";
                            bool result =  PressButton(child_hwnd, button_text);
                            Log.Write("Suppress dialog press button '{0}' , result = {1}", button_text, result.ToString() );
                            
                            if (!result)
                            {
                                // press cross button at right top 
                                button_text = "&Close";
                                result = PressButton(child_hwnd, button_text);
                                Log.Write("Suppress dialog press button '{0}' , result = {1}", button_text, result.ToString());
                            }
                           

                        }

                    } else if( szTitle.Contains("Elements Lost on Import") )
                    {
                        int child_hwnd = Hooking.GetWindow(msg.hwnd, (int)HookDefines.GW_CHILD);

                        // get title of child
                        System.Text.StringBuilder child_title = new StringBuilder(255);
                        Hooking.GetWindowText(new IntPtr(child_hwnd), child_title, 255);

                        if (child_title.Length == 0)
                        {
                            // for Revit 2023 Message: Elements Lost on Import - List of lost Elements

                            // press cross button at right top 
                            String button_text = "&Close";
                            bool result = PressButton(child_hwnd, button_text);
                            Log.Write("Suppress dialog press button '{0}' , result = {1}", button_text, result.ToString());
                        }

                    }
                }

            }


            // Every message, matched or not, is passed on so that other hooks and the normal
            // processing still run.
            return Hooking.CallNextHookEx(Hooking.HookId, nCode, wParam, lParam);
        }
        /// <summary>
        /// Searches depth-first for a child of class Button with the exact caption, then through
        /// each child's subtree and each later sibling, and returns true at the first click; a zero
        /// handle returns false.
        /// </summary>
        private bool PressButton(int ihwnd, string button)
        {
            if (ihwnd == 0)
                return false;

            // Only direct children of ihwnd are searched here; deeper levels come from the
            // recursion below.
            IntPtr buttonPtr = (IntPtr)Hooking.FindWindowEx(new IntPtr(ihwnd), IntPtr.Zero, "Button", button);
              
            if (buttonPtr != IntPtr.Zero)
            {
                // WM_LBUTTONDOWN, WM_LBUTTONUP
                Hooking.SendMessage(buttonPtr, 0x0201, 0, 0);
                Hooking.SendMessage(buttonPtr, 0x0202, 0, 0);
                    
                return true;
            }

            while (ihwnd != 0)
            {
                int child_window = Hooking.GetWindow(new IntPtr(ihwnd), (int)HookDefines.GW_CHILD);
                if (child_window != 0 && PressButton(child_window, button))
                    return true;


                // GW_HWNDNEXT returns 0 after the last sibling, which ends the loop.
                ihwnd = Hooking.GetWindow(new IntPtr(ihwnd), (int)HookDefines.GW_HWNDNEXT);
                if (PressButton(ihwnd, button))
                    return true;
                
            }
            

            return false;
        }
    }
}
