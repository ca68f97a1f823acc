using System;
using System.Windows.Threading;
using ralveto;
using vim;

namespace DorviLin
{
    /// <summary>
    /// The CAD plug-in (or WelraRio) that AppCadMasterClient hands the other apps' calls to: export,
    /// views, merge data, sheets and issue messages, run on the plug-in's dispatcher.
    /// </summary>
    public interface IMarkersApp
    {
        Dispatcher dispatcher { get; }
        void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress);
        void OnGetViews(AppCommon from, byte[] data, Action<byte[]> answer);
        void OnGetMergeData(AppCommon from, byte[] data, Action<byte[]> answer);
        void OnSheets(AppCommon from, byte[] data, Action<byte[]> answer);
        void disassemble(SMarkerApi In, Action<SMarkerApi> answer);
    }

    /// <summary>Where the running plug-in hands itself in (MarkersApp.Instance = this) when it starts.</summary>
    public static class MarkersApp
    {
        public static IMarkersApp Instance;
    }
}
