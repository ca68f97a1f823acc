/*
 * Provides three pieces of the markers UI: a MarkersWindow method that parks the window on its
 * wait tab with an empty message and no cancel button, a small window with a 0 to 100 progress
 * bar, and a static wrapper that drives the taskbar button's progress through the shell's
 * ITaskbarList3 COM interface. Updates to the progress window are queued onto its dispatcher.
 * Taskbar calls create the COM object on first use and log and swallow any exception, so a failure
 * only loses the indicator.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace BribeRo
{
    public partial class MarkersWindow
    {
        /// <summary>The progress window of a clash export's file transfer while one is shown.</summary>
        public Window fileTransfer;

        /// <summary>Takes the current page down (a quiet wait page) while a dialog page is prepared.</summary>
        public void hide_for_dialog()
        {
            // These are cleared before the tab switch so nothing from the previous wait page
            // carries over. Hidden keeps the button's layout space, unlike Collapsed.
            wait_cancel_answer = null;
            wait_msg.Text = null;
            wait_cancel.Visibility = Visibility.Hidden;
            showTab(tab_wait, null);
        }
    }

    /// <summary>The progress of a clash export's file transfer, in percent.</summary>
    public class BackgroundFileTransferringWindow : Window
    {
        readonly ProgressBar progress = new ProgressBar { Minimum = 0, Maximum = 100, Height = 16, Margin = new Thickness(12) };

        public BackgroundFileTransferringWindow()
        {
            App.SetWindowIco(this);
            Title = "Evvirel";
            Width = 360;
            SizeToContent = SizeToContent.Height;
            Content = progress;
        }

        public void setProg(int percent)
        {
            // BeginInvoke queues the update and returns at once, so a non-UI thread can call this.
            // The ProgressBar coerces values outside its range, so 130 shows as 100.
            Dispatcher.BeginInvoke(new Action(() => progress.Value = percent));
        }
    }

    /// <summary>The windows' progress in the taskbar button (ITaskbarList3); nothing where the shell has none.</summary>
    public static class Helpers
    {
        public static class TaskbarProgress
        {
            /// <summary>
            /// These values are passed straight to SetProgressState, so they must stay equal to the
            /// shell's flag values.
            /// </summary>
            public enum TaskbarStates { NoProgress = 0, Indeterminate = 1, Normal = 2, Error = 4, Paused = 8 }

            /// <summary>
            /// With an IUnknown-based ComImport, methods bind by declaration order, so members must
            /// not be reordered or removed even when unused.
            /// </summary>
            [System.Runtime.InteropServices.ComImport, System.Runtime.InteropServices.Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf"),
             System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
            interface ITaskbarList3
            {
                void HrInit();
                void AddTab(IntPtr hwnd);
                void DeleteTab(IntPtr hwnd);
                void ActivateTab(IntPtr hwnd);
                void SetActiveAlt(IntPtr hwnd);
                void MarkFullscreenWindow(IntPtr hwnd, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Bool)] bool fullscreen);
                void SetProgressValue(IntPtr hwnd, ulong completed, ulong total);
                void SetProgressState(IntPtr hwnd, TaskbarStates state);
            }

            [System.Runtime.InteropServices.ComImport, System.Runtime.InteropServices.Guid("56fdf344-fd6d-11d0-958a-006097c9a090")]
            class TaskbarInstance { }

            static ITaskbarList3 taskbar;

            static void call(Action<ITaskbarList3> action)
            {
                try
                {
                    // The object is created on the first call and reused. If creation throws,
                    // taskbar stays null and the next call tries again.
                    if (taskbar == null)
                        taskbar = (ITaskbarList3)new TaskbarInstance();
                    action(taskbar);
                }
                catch (Exception e)
                {
                    DorviLin.SLog.Write("TaskbarProgress: {0}", e.Message);
                }
            }

            public static void SetState(IntPtr hwnd, TaskbarStates state)
            {
                call(t => t.SetProgressState(hwnd, state));
            }

            public static void SetValue(IntPtr hwnd, double value, double max)
            {
                // The casts drop fractions: a value of 42.9 with a max of 100 sends 42 of 100.
                call(t => t.SetProgressValue(hwnd, (ulong)value, (ulong)max));
            }
        }
    }
}
