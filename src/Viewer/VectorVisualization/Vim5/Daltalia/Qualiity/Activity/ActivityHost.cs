/*
 * Runs queued routing slips one at a time as coroutines on this component. AddRoutingSlip
 * enqueues, and Update starts the next slip only while none is current. The finish callback logs
 * each work result, then clears the current slip so a later frame can start the next one.
 */
using System.Collections.Generic;
using LightWeightSaga;
using UnityEngine;

namespace VectorVisualization.Vim5.Daltalia.Qualiity.Activity
{
    public class ActivityHost : MonoBehaviour
    {
        private readonly Queue<RoutingSlip> routingSlips = new Queue<RoutingSlip>();
        private RoutingSlip currentRoutingSlip;


        private void Start()
        {
        }

        private void Update()
        {
            // At most one slip is dequeued per frame, and a running slip blocks the queue until
            // its callback fires.
            if (this.currentRoutingSlip == null && this.routingSlips.Count > 0)
            {
                this.currentRoutingSlip = this.routingSlips.Dequeue();
                Debug.Log(string.Format("Processing currentRoutingSlip "));
                // An already completed slip is dequeued but never started, so currentRoutingSlip
                // is cleared and the queue moves on.
                if (!this.currentRoutingSlip.IsCompleted)
                {
                    StartCoroutine(this.currentRoutingSlip.Process(this, this.OnRoutingSlipFinishExecution));
                }
                else
                {
                    this.currentRoutingSlip = null;
                }
            }
        }

        private void OnRoutingSlipFinishExecution(IEnumerable<WorkLog> logs)
        {
            Debug.Log(string.Format("RoutingSlip finished execution"));
            foreach (var log in logs)
            {
                Debug.Log(string.Format("Activity Type: {0} Result: {1}", log.ActivityType, log.Result));
                // Only failed entries add their error message to the log.
                if (log.Result == WorkResult.Failed)
                {
                    Debug.Log(string.Format("Error Message: {0}", log.ErrorMessage));
                }
            }

            this.currentRoutingSlip = null;
        }

        public void AddRoutingSlip(RoutingSlip newRoutingSlip)
        {
            Debug.Log(string.Format("Adding RoutingSlip to queue"));
            // Slips may be added at any time, and they start no earlier than the next Update.
            this.routingSlips.Enqueue(newRoutingSlip);
        }
    }
}
