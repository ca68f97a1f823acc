/*
 * Answers clash requests for the Tekla Structures master client by streaming markers back to the
 * requesting app over RPC in batches. A self-calling delegate sends each batch only after the
 * previous call returns Ok, then sends the final answer with the clash tests.
 */
namespace DorviLin
{
    using System;
    using System.Collections.Generic;
    using amazon.lib;
    using vim;
    using Evvirel;
    using ralveto;

    /// <summary>
    /// Application master client.
    /// </summary>
    public class AppTeklaMaster : AppCadMasterClient
    {
        void doAnswerClashes(AppCommon from, Action<byte[]> answer, SMarkerApi res)
        {
            // Example: 1100 markers go out as batches of 512, 512 and 76, then the final answer;
            // with no markers the final answer goes out at once.
            var count = res.markers.Count;
            var cur = 0;
            Action post = null;
            // Declared before assignment so the RPC callback can call it again; cur is shared
            // across those calls and marks the next marker to send.
            post = delegate
            {
                SMarkerApi _res = new SMarkerApi();
                _res.code = res.code;
                _res.result = 0;

                if (cur < count)
                {
                    _res.markers = new List<SMarker>();
                    // split by 512 markers
                    for (var k = 0; k < 512 && cur < count; k++)
                    {
                        _res.markers.Add(res.markers[cur++]);
                    }
                    from.rpc.request("rpcAnswerClashes", vim.SMarkerApi.SerializeToBytes(_res), delegate (RPC.Result aRes, byte[] aRes_) {
                        if (aRes == RPC.Result.Ok)
                        {
                            post();
                        }
                    });
                }
                else
                {
                    // The final answer carries result 0 and the clash tests but no markers.
                    _res.clash_tests = res.clash_tests;
                    answer(vim.SMarkerApi.SerializeToBytes(_res));
                }
            };
            post();
        }

        /// <summary>
        /// Rpc; request get clashes.
        /// </summary>
        public void rpcRequestClashes(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            // When setRpcActive returns false, the requester gets a null answer right away.
            if (!setRpcActive())
            {
                answer(null);
                return;
            }
            MarkersApp.Instance.dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                (Action)(() =>
                    {
                        if (MarkersApp.Instance == null)
                        {
                            return;
                        }
                        var args = SMarkerApi.Deserialize(data);
                    }
                )
            );
        }

        /// <summary>
        /// The config fixes version 1.0 and the custom id; only the app type comes from the caller.
        /// </summary>
        public AppTeklaMaster(AppType app_type) : base(new AppConfig() { type = app_type, major_version = 1, minor_version = 0, custom_id = "Tekla Structures" })
        {
        }
    }
}
