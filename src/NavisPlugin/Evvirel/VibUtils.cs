using amazon.lib;
using Autodesk.Navisworks.Api.Clash;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Windows;
using vim;
using vimexp;
using vmiLib;
using Point3D = Autodesk.Navisworks.Api.Point3D;

namespace Evvirel
{
    public static class ResolveEmbeddedLocAssembly
    {
        /// <summary>
        /// AssemblyResolve handler that loads satellite "LocResources" assemblies embedded in this
        /// assembly. It ignores every other assembly name.
        /// </summary>
        public static ResolveEventHandler GetEventHandler(string namespaceName)
        {
            return (sender, args) =>
            {
                var assemblyName = new System.Reflection.AssemblyName(args.Name).Name;
                if (!assemblyName.StartsWith("LocResources"))
                    return null;

                var thisAssembly = System.Reflection.Assembly.GetExecutingAssembly();
                System.Globalization.CultureInfo culture = new System.Reflection.AssemblyName(args.Name).CultureInfo;
                var resources = thisAssembly.GetManifestResourceNames();

                var cultureName = culture.Name;
                string resourceName;
                // Invariant culture: resource name has no culture segment.
                if (string.IsNullOrEmpty(cultureName))
                {
                    resourceName = $"{namespaceName}.Resources.{assemblyName}.dll";
                }
                else
                {
                    resourceName = $"{namespaceName}.Resources.{cultureName}.{assemblyName}.dll";
                    if (!resources.Contains(resourceName))
                    {
                        // Lookup order: the exact culture name (e.g. "pt-BR"), then with '-'
                        // changed to '_' ("pt_BR"), then the two-letter language ("pt"). It
                        // returns null if none of these is embedded.
                        cultureName = cultureName.Replace('-', '_');
                        resourceName = $"{namespaceName}.Resources.{cultureName}.{assemblyName}.dll";
                        if (!resources.Contains(resourceName))
                        {
                            cultureName = culture.TwoLetterISOLanguageName;
                            resourceName = $"{namespaceName}.Resources.{cultureName}.{assemblyName}.dll";
                            if (!resources.Contains(resourceName))
                            {
                                return null;
                            }
                        }
                    }
                }

                using (var stream = thisAssembly.GetManifestResourceStream(resourceName))
                {
                    if (stream is null)
                        return null;
                    Byte[] assemblyData = new Byte[stream.Length];
                    // Stream.Read may return fewer bytes than requested, and the return value is
                    // not checked here.
                    stream.Read(assemblyData, 0, assemblyData.Length);
                    return System.Reflection.Assembly.Load(assemblyData);
                }
            };
        }
    }

    public static class LocaleUtils
    {
        public const string keyLanguage = "CurrentLanguage_h413354046";
        public const string subKeyDefault = @"Software\Daltalia\Evvirel";

        /// <summary>
        /// Maps a numeric locale code to a culture name. Unknown codes fall back to "en".
        /// </summary>
        private static string GetLanguageNameByLocale(int locale)
        {
            switch (locale)
            {
                case 6:
                    return "zh-CN";
                case 14:
                    return "fr-FR";
                case 15:
                    return "de-DE";
                case 22:
                    return "ja-JP";
                case 28:
                    return "pt-PT";
                case 30:
                    return "ru-RU";
                case 34:
                    return "es-ES";
                default:
                    return "en";
            }
        }

        public static void InitLocale()
        {

        }
    }

#if false // rival copy: Core builds ProgressBar (020 progressbar.cs)
    /// <summary>
    /// Reports export progress to an async progress interface and tracks cancellation. The
    /// constructor subscribes a cancel listener that End removes.
    /// </summary>
    public class ProgressBar
    {
        public int m_elements_count = 0;
        public int m_current_element = 0;
        protected Action<byte[]> answer = null;
        protected ralveto.ProgressAsyncInterface progressa;
        protected Action listener = null;

        private IProgressBarHolder progressOwner;

        private bool _isCanceled;
        public bool isCanceled
        {
            get { return _isCanceled; }
            set
            {
                if (_isCanceled != value)
                {
                    _isCanceled = value;
                }
            }
        }
        void cancelListener()
        {
            isCanceled = progressa.isCancelRequest();
            if (isCanceled)
                DorviLin.SLog.Write("Cancelling...");
        }

        public int Value
        {
            get
            {
                return m_current_element;
            }
            set
            {
                m_current_element = value;
            }
        }
        public int Maximum
        {
            get
            {
                return m_elements_count;
            }
            set
            {
                m_elements_count = value;
            }
        }

        /// <summary>
        /// With Maximum 0 or less it reports 0 instead of dividing by zero. For example, Maximum
        /// 200 and step 50 gives 0.25.
        /// </summary>
        public virtual bool PerformStep(string info)
        {
            m_current_element++;
            if (m_elements_count > 0)
                return Step((float)m_current_element / m_elements_count, info);
            else
                return Step(0, info);
        }

        public ProgressBar(IProgressBarHolder owner, Action<byte[]> answer, ralveto.ProgressAsyncInterface progressa)
        {
            progressOwner = owner;
            this.answer = answer;
            this.progressa = progressa;
            this.listener = cancelListener;
            progressa.AddCancelRequestListener(listener);
            textSW.Restart();
        }

        public virtual float Current
        {
            get
            {
                return progressa.Get();
            }
        }

        /// <summary>
        /// Sets up all the progress UI to initial conditions
        /// </summary>
        public virtual void Begin(string initInfo)
        {
            progressa.set(0.0f, initInfo);
        }
        private readonly System.Diagnostics.Stopwatch textSW = new System.Diagnostics.Stopwatch();
        long intervalMs = 200;
        float prev_progress = -1f;

        /// <summary>
        /// A negative progress reuses the current value. Updates are throttled: the interface is
        /// pushed only when progress moves by 0.01 or more, or 200 ms have passed since the last
        /// push. Cancellation is polled on every call regardless. Returns true when cancelled.
        /// </summary>
        public virtual bool Step(float progress, string progressInfo)
        {
            if(progress < 0)
                progress = Current;

            var needAsync = Math.Abs(prev_progress - progress) >= 0.01;
            if (textSW.ElapsedMilliseconds >= intervalMs)
            {
                textSW.Restart();
                needAsync = true;
            }

            if (needAsync)
            {
                prev_progress = progress;
                progressa.set(progress, progressInfo);
            }
            
            isCanceled = progressa.isCancelRequest();

            return isCanceled;
        }

        /// <summary>
        /// Turn off the visual aspects, and close down.
        /// </summary>
        public virtual void End(ResultInfo res, string cadNameForBugReport = null)
        {
            Log.Write("OnExportEnd res:[{0}] canceled:[{1}]", res.ToString(), progressa.isCancelRequest());
            if(!(cadNameForBugReport is null) && !res.IsSucceeded && !progressa.isCancelRequest())
            {
                System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(_state =>
                {
                    try
                    {
                        var log = amazon.lib.Log.FullLog();
                        var device_id = ralveto.Utils.GlobalConfig.DeviceId;
                        ralveto.ExceptionSubmit.Send($"{cadNameForBugReport}: Export failed", log, "", "", device_id, false);
                    }
                    catch
                    { }
                }));
            }

            // An Ok result wins over a cancel request. Otherwise a pending cancel is reported as
            // Cancel instead of the failure code.
            answer(ExportArgs.SerializeToBytes(new ExportArgs()
            {
                res = res.IsOk ? (int)ExportArgs.Result.Ok : progressa.isCancelRequest() ? (int)ExportArgs.Result.Cancel : (int)res.res,
                error_message = res.info,
                user_message = res.user_info,
            }));

            // End must be called once only: the owner is detached and the app exits after the
            // answer is sent.
            progressOwner.exportProgress = null;
            if (listener != null)
            {
                progressa.RemCancelRequestListener(listener);
                listener = null;
            }
            progressOwner.ExitApp(res.IsOk);
        }


        public virtual string GetInfo()
        {
            string progressInfo;
            progressa.Get(out progressInfo);

            return progressInfo;
        }

        public void SetInfo(string info)
        {
            if (m_elements_count > 0)
                Step((float)m_current_element / m_elements_count, info);
            else
                Step(0, info);
        }
    }
#endif
}
