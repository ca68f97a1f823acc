/*
 * Serializable Inspector pair of an OVR controller and button that is read-only at runtime. By
 * default it matches any button on all controllers.
 */
using System;
using UnityEngine;

namespace MotionInput.VR
{
    [Serializable]
    public sealed class ControllerInputPair
    {
        [SerializeField]
        private OVRInput.Controller _controller = OVRInput.Controller.All;

        public OVRInput.Controller Controller
        {
            get { return _controller; }
        }

        [SerializeField]
        private OVRInput.Button _button = OVRInput.Button.Any;

        public OVRInput.Button Button
        {
            get { return _button; }
        }
    }
}
