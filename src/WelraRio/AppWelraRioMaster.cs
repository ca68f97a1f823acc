using System;
using System.Diagnostics;
using System.Windows.Threading;
using vim;

namespace DorviLin
{
    /// <summary>
    /// The automation app's master joined to the running program: made on the thread whose
    /// dispatcher runs it, it hands itself to Core's MarkersApp hook (AppCadMasterClient's rpcExport
    /// then reaches OnExport) and starts the watchdog's 20 s timer. It is no CAD program: the calls
    /// for views, merge data, sheets and issues get no data.
    /// </summary>
    public partial class AppWelraRioMaster : IMarkersApp
    {
        public AppWelraRioMaster() : base(new AppConfig { type = AppType.WelraRio, major_version = 1 })
        {
            Instance = this;
            MarkersApp.Instance = this;
            dispatcher = Dispatcher.CurrentDispatcher;
            try
            {
                avail_mem_pc = new PerformanceCounter("Memory", "Available Bytes");
                // Mono has no "Memory" counter (it reads 0): there this machine's free memory is Mono's own counter.
                if (avail_mem_pc.NextValue() == 0)
                    avail_mem_pc = new PerformanceCounter("Mono Memory", "Available Physical Memory");
            }
            catch (Exception e)
            {
                SLog.Write("no memory counter : {0}", e.Message);
            }
            timerTick = new DispatcherTimer(new TimeSpan(TICK_PERIOD), DispatcherPriority.Normal, Timer_Tick, dispatcher);
        }

        void IMarkersApp.OnGetViews(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            answer(null);
        }

        void IMarkersApp.OnGetMergeData(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            answer(null);
        }

        void IMarkersApp.OnSheets(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            answer(null);
        }

        void IMarkersApp.disassemble(SMarkerApi In, Action<SMarkerApi> answer)
        {
            answer(null);
        }
    }
}
