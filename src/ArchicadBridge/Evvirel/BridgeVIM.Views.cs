using System;
using System.Collections.Generic;
using DorviLin;
using vim;

namespace Evvirel
{
    public partial class BridgeVIM
    {
        /// <summary>
        /// The views the export dialog offers: the add-on exports its current 3D view (it pushes
        /// the saved views as viewpoints during the export), so that is the one view listed.
        /// </summary>
        public void OnGetViews(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            SLog.Write("OnGetViews");
            var views = new ExportNightViewsAndWorksets { views = new List<ExportWorkset> { new ExportWorkset { name = "Current View" } } };
            answer(ExportNightViewsAndWorksets.SerializeToBytes(views));
        }
    }
}
