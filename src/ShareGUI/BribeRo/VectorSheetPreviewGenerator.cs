/*
 * Renders preview images and converts documents to PDF through a native plugin, running every job
 * on one background worker thread. Public calls enqueue closures into a locked queue and signal an
 * auto-reset event; the worker dequeues one job at a time, initialising the plugin before it and
 * deinitialising after, so native library state never spans two jobs. When the queue is empty the
 * worker posts any pending WaitUntilFinished callback to the WPF dispatcher, otherwise it blocks
 * on the event. Every native string argument is written into one unmanaged buffer owned by the
 * singleton and freed in Close. An access violation inside a job stops the worker and asks the
 * application to exit.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Text;
using DorviLin;

namespace BribeRo
{
    public class VectorSheetPreviewGenerator
    {
        private struct ByteArrayArg
        {
            public byte[] buf;
        }

        /// <summary>
        /// Plugin results are compared against these values as ints; Success must stay 0 because
        /// InitLib also tests its result against a literal 0.
        /// </summary>
        public enum OpenResultCode
        {
            Success   = 0,
            InvalidFileName,
            ErrorWhileOpenFile,
            ErrorWhileReadFile,
            ErrorWhileProcessing
        }

        const string PDFRenderPlugin = "PDFRenderPlugin.dll";

        private delegate int GetClockTickDelegate();
        /// <summary>
        /// InitLib passes null for this parameter of Lib_Init, so the plugin is given no conversion
        /// callback.
        /// </summary>
        private delegate int ConvertRTLDelegate(IntPtr pSrcBytes, [In, Out] ref int dataBytesLen);
        private delegate void LogFuncDelegate(bool error, IntPtr pStr);

        // Held for the lifetime of the process because the plugin stores these callbacks.
        private static readonly GetClockTickDelegate clockTickDelegate = Dummy;
        private static readonly LogFuncDelegate logFuncDelegate = Log;

        /// <summary>
        /// Loaded through P/Invoke on the first call of any Lib_ function, so the DLL must be
        /// findable at that moment, not at startup.
        /// </summary>
        [DllImport(PDFRenderPlugin, EntryPoint = "Lib_Init")]
        static extern int Lib_Init(int previewWidth, int previewHeight, GetClockTickDelegate unused, ConvertRTLDelegate unused2, LogFuncDelegate logFunc);
        [DllImport(PDFRenderPlugin, EntryPoint = "Lib_Deinit")]
        static extern int Lib_Deinit();
        [DllImport(PDFRenderPlugin, EntryPoint = "Lib_OpenPage")]
        static extern int Lib_OpenPage(IntPtr handle, int pageNumber, [In, Out] ref IntPtr pageHandle);
        [DllImport(PDFRenderPlugin, EntryPoint = "Lib_ClosePage")]
        static extern int Lib_ClosePage(IntPtr handle);
        [DllImport(PDFRenderPlugin, EntryPoint = "Lib_CloseDocument")]
        static extern int Lib_CloseDocument(IntPtr handle);
        /// <summary>
        /// On success fills handle, page count and type; the handle must later be passed to
        /// Lib_CloseDocument, as both queue methods do.
        /// </summary>
        [DllImport(PDFRenderPlugin, EntryPoint = "Lib_Parse_CStr")]
        static extern int Lib_Parse_CStr(IntPtr pathStrHandle, [In, Out] ref IntPtr handle, [In, Out] ref int pagesCount, [In, Out] ref int docType);
        [DllImport(PDFRenderPlugin, EntryPoint = "Lib_RenderPreview_CStr")]
        static extern int Lib_RenderPreview_CStr(IntPtr pageHandle, IntPtr pathStrHandle);
        [DllImport(PDFRenderPlugin, EntryPoint = "Lib_LoadFontFromFile_CStr")]
        static extern int Lib_LoadFontFromFile_CStr(IntPtr pathStrHandle);
        [DllImport(PDFRenderPlugin, EntryPoint = "Lib_CreateDocument")]
        static extern int Lib_CreateDocument([In, Out] ref IntPtr handle);
        [DllImport(PDFRenderPlugin, EntryPoint = "Lib_ImportPage_CStr")]
        static extern int Lib_ImportPage_CStr(IntPtr handleDst, int dstPageIdx, IntPtr handleSrcDoc, IntPtr handleSrcDwfPage, IntPtr srcPath, int srcPageIdx, int rotation, [In, Out] ref int pageIdx);
        [DllImport(PDFRenderPlugin, EntryPoint = "Lib_SaveDocument_CStr")]
        static extern int Lib_SaveDocument_CStr(IntPtr handle, IntPtr fileName);


        private Thread thread;
        /// <summary>
        /// Read by the worker loop on each pass; cleared by threadStop or by an access violation in
        /// a job.
        /// </summary>
        private bool threadRun;
        /// <summary>
        /// Once set, CloseLib is skipped for the failing job, because native state after an access
        /// violation can't be relied on.
        /// </summary>
        private bool emergencyStop;

        private readonly string assemblyPath;
        /// <summary>
        /// Allocated with bufSize bytes in the constructor and freed in Close; each
        /// MarshalStringToNative call overwrites it, so it only ever holds the most recent string.
        /// </summary>
        private IntPtr HandleStringBuffer { get; }

        private static VectorSheetPreviewGenerator _instance;
        private readonly Queue<Action> tasksList = new Queue<Action>();
        private readonly AutoResetEvent threadNewTaskEvent = new AutoResetEvent(false);
        /// <summary>
        /// Holds at most one pending callback; a second WaitUntilFinished call before the queue
        /// drains replaces the first.
        /// </summary>
        private Action callbackAfterWait = null;

        private static int previewWidth = 224;
        private static int previewHeight = 175;
        /// <summary>
        /// Caps a marshalled string at 31999 UTF-8 bytes plus its terminating zero.
        /// </summary>
        private static int bufSize = 32000;

        public static VectorSheetPreviewGenerator Instance
        {
            get
            {
                // The first read creates the instance, which allocates the string buffer and
                // starts the worker thread.
                return _instance ?? (_instance = new VectorSheetPreviewGenerator());
            }
        }

        /// <summary>
        /// Does nothing if Instance was never read, so no thread or buffer is created just to be
        /// closed.
        /// </summary>
        public static void CloseInstance()
        {
            if (_instance != null)
            {
                _instance.Close();
            }
        }

        /// <summary>
        /// Drops queued jobs only; a job already running on the worker completes.
        /// </summary>
        public static void CancelInstance()
        {
            if (_instance != null)
            {
                _instance.Cancel();
            }
        }

        /// <summary>
        /// With no instance the callback runs synchronously on the caller's thread; with a running
        /// worker it is stored and later posted to the dispatcher once the queue is empty.
        /// </summary>
        public static void WaitUntilFinished(Action callback)
        {
            if (_instance == null)
            {
                callback();
                return;
            }

            if (_instance.threadRun)
            {
                Interlocked.Exchange(ref _instance.callbackAfterWait, callback);
                // Wakes the worker if it is blocked, so it can see the stored callback.
                _instance.threadNewTaskEvent.Set();
            }
        }

        private void Cancel()
        {
            if (threadRun)
            {
                lock(tasksList)
                {
                    tasksList.Clear();
                }
                // Waking the worker lets it find the now empty queue and dispatch any pending wait
                // callback.
                _instance.threadNewTaskEvent.Set();
            }
        }

        private VectorSheetPreviewGenerator()
        {
            // The font files loaded by LoadFonts are looked up in this directory.
            assemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            HandleStringBuffer = Marshal.AllocHGlobal(bufSize);
            threadStart();
        }

        public void Close()
        {
            // Joining the worker before freeing ensures no job is still writing to the string
            // buffer.
            threadStop();
            Marshal.FreeHGlobal(HandleStringBuffer);
        }

        public void AddToQueueMakePreview(string pathDwfx, string pathPreview)
        {
            threadAddTask(() =>
            {
                IntPtr handle = IntPtr.Zero;
                int pagesCount = 0;
                int docType = 0;
                int result = Lib_Parse_CStr(MarshalStringToNative(pathDwfx), ref handle, ref pagesCount, ref docType);
                if (result == (int)OpenResultCode.Success)
                {
                    IntPtr page = IntPtr.Zero;
                    // Only page 0 is rendered, whatever pagesCount reports.
                    result = Lib_OpenPage(handle, 0, ref page);
                    if (result != (int)OpenResultCode.Success)
                    {
                        SLog.Write("Error during open page '{0}'", pathDwfx);
                    }
                    else
                    {
                        // Marshalling pathPreview overwrites the buffer that held pathDwfx, which
                        // parsing no longer needs at this point.
                        result = Lib_RenderPreview_CStr(page, MarshalStringToNative(pathPreview));
                        if (result != (int)OpenResultCode.Success)
                        {
                            SLog.Write("Error during render preview '{0}'", pathDwfx);
                        }
                        // The page is closed before its document, on both the success and
                        // render-failure paths.
                        Lib_ClosePage(page);
                    }
                    Lib_CloseDocument(handle);
                }
                else
                {
                    SLog.Write("Error {0} during load '{1}'", result, pathDwfx);
                }
            });
        }

        public void AddToQueueConvertToPdf(string pathDwf, string pathPdf, string thumbPath)
        {
            // Each step runs only if the previous one returned Success: parse, open page 0, create
            // the PDF, import the page, save, then render the thumbnail; the source page and
            // document are closed on every path that opened them.
            threadAddTask(() =>
            {
                IntPtr handleSrc = IntPtr.Zero;
                int pagesCount = 0;
                int docType = 0;
                IntPtr srcPath = MarshalStringToNative(pathDwf);
                int resultSrc = Lib_Parse_CStr(srcPath, ref handleSrc, ref pagesCount, ref docType);
                if (resultSrc == (int)OpenResultCode.Success)
                {
                    IntPtr handlePageSrc = IntPtr.Zero;
                    resultSrc = Lib_OpenPage(handleSrc, 0, ref handlePageSrc);
                    if (resultSrc == (int)OpenResultCode.Success)
                    {
                        IntPtr handleDst = IntPtr.Zero;
                        resultSrc = Lib_CreateDocument(ref handleDst);
                        if (resultSrc == (int)OpenResultCode.Success)
                        {
                            int pageIdx = 0;
                            // Imports source page 0 as destination page 0 with rotation 0.
                            resultSrc = Lib_ImportPage_CStr(handleDst, 0, handleSrc, handlePageSrc, srcPath, 0, 0, ref pageIdx);
                            if (resultSrc == (int)OpenResultCode.Success)
                            {
                                resultSrc = Lib_SaveDocument_CStr(handleDst, MarshalStringToNative(pathPdf));
                                if (resultSrc == (int)OpenResultCode.Success)
                                {
                                    // The thumbnail is rendered from the source page only after
                                    // the PDF was saved.
                                    resultSrc = Lib_RenderPreview_CStr(handlePageSrc, MarshalStringToNative(thumbPath));
                                    if (resultSrc != (int)OpenResultCode.Success)
                                    {
                                        SLog.Write("Error during render preview '{0}'", pathDwf);
                                    }
                                }
                                else
                                {
                                    SLog.Write("Error during save pdf document {0}", pathPdf);
                                }
                            }
                            else
                            {
                                SLog.Write("Error during import page '{0}'", pathDwf);
                            }
                        }
                        else
                        {
                            SLog.Write("Error during create pdf doc");
                        }
                        Lib_ClosePage(handlePageSrc);
                    }
                    else
                    {
                        SLog.Write("Error during open page '{0}'", pathDwf);
                    }
                    Lib_CloseDocument(handleSrc);
                }
                else
                {
                    SLog.Write("Error {0} during load '{1}'", resultSrc, pathDwf);
                }
            });
        }

        /// <summary>
        /// Loads two font files from the assembly directory; failures are only logged, so a missing
        /// font does not stop the job.
        /// </summary>
        private void LoadFonts()
        {
            try
            {
                if (Lib_LoadFontFromFile_CStr(MarshalStringToNative(Path.Combine(assemblyPath, "NotoSansUI-Regular.ttf"))) != (int)OpenResultCode.Success)
                {
                    SLog.Write("Error during load font");
                }

                if (Lib_LoadFontFromFile_CStr(MarshalStringToNative(Path.Combine(assemblyPath, "NotoSansCJK-Regular.ttc"))) != (int)OpenResultCode.Success)
                {
                    SLog.Write("Error during load font");
                }
            }
            catch (Exception e)
            {
                SLog.Write("Exception: {0}", e.ToString());
            }
        }

        private IntPtr MarshalStringToNative(String str)
        {
            if (str == null)
                throw new ArgumentNullException();

            // Length is checked in bytes, not characters: "é" encodes to 2 bytes, so a
            // 16000-character string of it (32000 bytes) is rejected while 31999 ASCII characters
            // fit.
            byte[] tempBuf = Encoding.UTF8.GetBytes(str);
            if (tempBuf.Length > bufSize - 1)
                throw new Exception("String size is too large");

            Marshal.Copy(tempBuf, 0, HandleStringBuffer, tempBuf.Length);
            // The trailing zero lets the native side read the buffer as a C string.
            Marshal.WriteByte(HandleStringBuffer + tempBuf.Length, 0);

            return HandleStringBuffer;
        }

        private static void Log(bool error, IntPtr pStr)
        {
            // The error flag is not used, so errors and informational messages reach the log with
            // the same prefix.
            SLog.Write("plot_lib: {0}", Marshal.PtrToStringAnsi(pStr));
        }

        /// <summary>
        /// A nonzero Lib_Init result is logged and rethrown, and threadExecuteTask then skips the
        /// job; fonts are reloaded on every init because the library is reinitialised per job.
        /// </summary>
        private void InitLib()
        {
            try
            {
                int result = Lib_Init(previewWidth, previewHeight, clockTickDelegate, null, logFuncDelegate);
                if (result != 0)
                {
                    throw new Exception("Error during init");
                }
            }
            catch (Exception e)
            {
                SLog.Write("Exeption at InitLib : " + e.ToString());
                throw;
            }
            LoadFonts();
        }

        private void CloseLib()
        {
            Lib_Deinit();
        }

        /// <summary>
        /// After a stop the job is only logged and dropped.
        /// </summary>
        private void threadAddTask(Action func)
        {
            if (threadRun)
            {
                lock (tasksList)
                {
                    tasksList.Enqueue(func);
                }
                threadNewTaskEvent.Set();
            }
            else
            {
                SLog.Write("Trying to add task while already closed");
            }
        }

        /// <summary>
        /// Queued jobs take priority; the wait callback is taken only when the queue is seen empty,
        /// and the thread blocks only when neither exists. Several Set calls before one WaitOne
        /// collapse into a single wake-up, which loses nothing because the loop drains the queue
        /// before waiting.
        /// </summary>
        private void threadLoop()
        {
            while (threadRun)
            {
                Action task;
                Action new_action = null;
                lock (tasksList)
                {
                    task = (tasksList.Count > 0) ? tasksList.Dequeue() : null;
                    if (task == null)
                    {
                        // Taking the callback under the same lock as the empty check keeps it from
                        // running while a job is still queued.
                        new_action = Interlocked.Exchange(ref callbackAfterWait, null);
                    }
                }

                if (task != null)
                {
                    threadExecuteTask(task);
                }
                else if (new_action != null)
                {
                    // Runs the callback asynchronously on the UI thread, so Application.Current
                    // must exist.
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new_action);
                }
                else
                {
                    threadNewTaskEvent.WaitOne();
                }
            }
        }

        /// <summary>
        /// The attribute lets the catch below receive AccessViolationException raised by native
        /// code, which .NET Framework otherwise does not deliver to managed catch blocks.
        /// </summary>
        [HandleProcessCorruptedStateExceptions, SecurityCritical]
        private void threadExecuteTask(Action task)
        {
            try
            {
                InitLib();
            }
            catch (Exception)
            {
                // The init failure was already logged in InitLib, and the job is discarded without
                // running.
                return;
            }
            try
            { 
                task();
            }
            catch (AccessViolationException e)
            {
                SLog.Write("Exception: {0}", e.ToString());
                // Stops the loop after this job and requests application exit with code -1 on the
                // UI thread.
                threadRun = false;
                emergencyStop = true;
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { App.OpAppExit(-1); }));
            }
            catch (Exception e)
            {
                SLog.Write("Exception: {0}", e.ToString());
            }
            finally
            {
                if (emergencyStop == false)
                {
                    CloseLib();
                }
            }
        }

        /// <summary>
        /// Supplies 0 for every clock tick the plugin requests.
        /// </summary>
        private static int Dummy()
        {
            return 0;
        }

        private void threadMain()
        {
            threadLoop();
        }

        private void threadStart()
        {
            thread = new Thread(threadMain);
            // Set before Start so the loop does not see false and exit at once.
            threadRun = true;
            // A background thread does not keep the process alive at exit.
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Sets the flag, wakes the worker and joins it before closing the event; later calls to
        /// threadAddTask, Cancel and WaitUntilFinished see threadRun false and do not touch the
        /// closed event.
        /// </summary>
        private void threadStop()
        {
            if (threadRun)
            {
                threadRun = false;
                threadNewTaskEvent.Set();
                thread.Join();
                thread = null;
                threadNewTaskEvent.Close();
            }
        }
    }
}
