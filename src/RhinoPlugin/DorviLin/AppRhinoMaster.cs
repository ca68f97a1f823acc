/*
 * Answers clash requests from another app over RPC. doAnswerClashes streams a result's markers to
 * the requester in batches of at most 512, sending each batch only after the previous one is
 * acknowledged Ok. It finishes by passing the clash tests to the answer callback.
 * rpcRequestClashes checks that the rpc can be made active, then queues its work to the markers
 * dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using ralveto;
using vim;
using Evvirel;

namespace DorviLin
{
    public class AppRhinoMaster : AppCadMasterClient
    {
        public AppRhinoMaster(AppType app_type)
            : base(new AppConfig { type = app_type, major_version = 1, minor_version = 0, custom_id = AppCadMasterClient.GetClientRegestryName() })            
        {
        }
        //---------------------------------------------
        void doAnswerClashes(AppCommon from, Action<byte[]> answer, SMarkerApi res)
        {
            var count = res.markers.Count;
            int cur = 0;
            // Declared as null first so the lambda can call itself to chain the next batch.
            Action post = null;
            post = () =>
            {
                var answerMarkers = new SMarkerApi {
                    code = res.code,
                    result = (int)ClashError.eOk
                };
                if (cur < count)
                {
                    answerMarkers.markers = new List<SMarker>();
                    // With 1200 markers, calls send 512, 512 and 176, and a fourth call sends the
                    // final answer.
                    for (int i = 0; i < 512 && cur < count; i++)
                        answerMarkers.markers.Add(res.markers[cur++]);
                    from.rpc.request("rpcAnswerClashes", SMarkerApi.SerializeToBytes(answerMarkers), (rpcRes, data) =>
                    {
                        // On any non-Ok result the chain stops and answer is never called.
                        if (rpcRes != RPC.Result.Ok)
                            return;
                        post();
                    });
                }
                else
                {
                    // The final message carries the clash tests, and its markers list is left
                    // unset.
                    answerMarkers.clash_tests = res.clash_tests;
                    answer(SMarkerApi.SerializeToBytes(answerMarkers));
                }
            };
            post();
        }
        /// <summary>
        /// Answers null at once if the rpc cannot be made active. Otherwise the work is queued to
        /// the markers dispatcher.
        /// </summary>
        public void rpcRequestClashes(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            if (!setRpcActive())
            {
                answer(null);
                return;
            }
            // The lambda runs later on the dispatcher thread, so this method returns without
            // answering.
            MarkersApp.Instance.dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                //showing of markers no more, so block perform clash creation
                if (MarkersApp.Instance == null)
                    return;
                var code = SMarkerApi.Deserialize(data).code;
            }));
        }
    }
}
