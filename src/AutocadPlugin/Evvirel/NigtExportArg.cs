/*
 * Bundles export inputs: a source AppCommon, a byte payload, a byte-array reply callback and a
 * progress reporter.
 */
using DorviLin;
using System;
using ralveto;

namespace Evvirel
{
    struct NigtExportArg
    {
        public AppCommon from;
        public byte[] data;
        public Action<byte[]> answer;
        public ProgressAsyncInterface progress;
    }
}
