/*
 * Makes callback-based RPC requests blocking for the tests. RequestBytes waits on an event that
 * the answer callback sets. Request adds MsgArg serialization on top, and its overload without a
 * result also asserts Ok.
 */
using System;
using System.Threading;
using DorviLin;
using Xunit;

namespace Service.Tests
{
    /// <summary>Blocking forms of RPC calls for the tests.</summary>
    static class Rpc
    {
        /// <summary>owner.rpc.request(target, ...), waited for; the answer's MsgArg or null.</summary>
        public static MsgArg Request(AppCommon owner, AppCommon target, string method, MsgArg arg, out RPC.Result result)
        {
            // A null arg goes out as null data, and a null answer comes back as null instead of
            // being deserialized.
            var answer = RequestBytes(owner, target, method, arg == null ? null : arg.SerializeToBytes(), out result);
            return answer == null ? null : MsgArg.Deserialize(answer);
        }

        public static byte[] RequestBytes(AppCommon owner, AppCommon target, string method, byte[] data, out RPC.Result result)
        {
            var done = new ManualResetEvent(false);
            // This starting value is never returned: if the callback never runs, the assert below
            // throws first.
            RPC.Result res = RPC.Result.Exception;
            byte[] answer = null;
            owner.rpc.request(target, method, data, (r, bytes) =>
            {
                res = r;
                answer = bytes;
                done.Set();
            });
            // Fails the test after ServiceFixture.Wait, three minutes, with the method's name.
            Assert.True(done.WaitOne(ServiceFixture.Wait), method + " not answered");
            result = res;
            return answer;
        }

        /// <summary>
        /// For calls expected to succeed: any result other than Ok fails the test.
        /// </summary>
        public static MsgArg Request(AppCommon owner, AppCommon target, string method, MsgArg arg)
        {
            RPC.Result result;
            var answer = Request(owner, target, method, arg, out result);
            Assert.Equal(RPC.Result.Ok, result);
            return answer;
        }
    }
}
