/*
 * Raises a motion event on the frame a controller button or key is pressed. The ray starts at the
 * controller transform's position and points along its forward axis.
 */
using System;
using UnityEngine;

namespace MotionInput.VR
{
    public sealed class ControllerClickMotion : MotionBase
    {
        [SerializeField]
        private ControllerInputPair _oculusInputPair;

        [SerializeField]
        private ControllerInputPair _oculusXboxPair;

        [SerializeField]
        private KeyCode _oculusKeyCode;

        [SerializeField]
        private KeyCode _viveKeyCode;

        [SerializeField]
        private Transform _controllerTransform;

        public override event EventHandler<MotionEventData> MotionEvent = delegate { };

        private void Update()
        {
            if (CheckDown())
            {
                var ray = new Ray(_controllerTransform.position, _controllerTransform.forward);
                MotionEvent(this, new MotionEventData(ray));
            }
        }

        /// <summary>
        /// Oculus mode accepts either OVR button/controller pair or its key, and SteamVR mode
        /// accepts only its key. When neither mode is forced, this returns false and no event
        /// fires.
        /// </summary>
        private bool CheckDown()
        {
            // Oculus is tested first, so if both flags are set the Vive key is ignored.
            if (VRManager.OculusVRForced)
            {
                return OVRInput.GetDown(_oculusInputPair.Button, _oculusInputPair.Controller) ||
                    OVRInput.GetDown(_oculusXboxPair.Button, _oculusXboxPair.Controller) ||
                    Input.GetKeyDown(_oculusKeyCode);
            }
            return VRManager.SteamVRForced && Input.GetKeyDown(_viveKeyCode);
        }
    }
}
