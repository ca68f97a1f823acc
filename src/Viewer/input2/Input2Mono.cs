/*
 * Forwards Unity's Start, Update and LateUpdate callbacks to events so that a plain object can run
 * every frame. OnLog fires from Update, after OnUpdate.
 */
using System;
using UnityEngine;

namespace input2
{
    public class Input2Mono : MonoBehaviour
    {
        private void Start()
        {
            if (OnStart != null)
            {
                OnStart();
            }
        }

        private void Update()
        {
            if (OnUpdate != null)
            {
                OnUpdate();
            }

            // Setting the serialized flag in the Inspector triggers one log. The flag is cleared
            // first, so OnLog runs once for each time it is set.
            if (log)
            {
                log = false;
                if (OnLog != null)
                {
                    OnLog();
                }
            }
        }


        private void LateUpdate()
        {
            if (OnLateUpdate != null)
            {
                OnLateUpdate();
            }
        }

        [SerializeField] bool log;
        public event Action OnStart;
        public event Action OnUpdate;
        public event Action OnLateUpdate;
        public event Action OnLog;
    }
}
