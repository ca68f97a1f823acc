using System;
using DorviLin;

namespace Evvirel
{
    /// <summary>
    /// Argument for night export
    /// </summary>
    struct NigtExportArg
    {
        /// <summary>
        /// Identifies the requesting application so the exporter can tailor its answer.
        /// </summary>
        public AppCommon from;
        public byte[] data;
        public Action<byte[]> answer;
        public ralveto.ProgressAsyncInterface progress;
    }
}
