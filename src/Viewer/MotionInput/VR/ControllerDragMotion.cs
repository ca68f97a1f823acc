/*
 * Turns controller button or key presses into a drag with start, stop and per-frame move events.
 * Each event carries a ray from the controller transform along its forward axis, computed fresh
 * each time. The inputs follow ControllerClickMotion, with the Oculus mode taking precedence over
 * SteamVR.
 */
using System;
using MotionInput.RayCast;
using UnityEngine;

namespace MotionInput.VR
{
    public sealed class ControllerDragMotion : ContinuousMotionBase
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

        /// <summary>
        /// Set on press and cleared on release or by CancelMotion; while it is set, a move event is
        /// raised every LateUpdate.
        /// </summary>
        private bool _inDrag;

        public override event EventHandler<MotionEventData> MotionStartEvent = delegate { };
        public override event EventHandler<MotionEventData> MotionStopEvent = delegate { };
        public override event EventHandler<MotionEventData> MotionEvent = delegate { };

        public override void CancelMotion()
        {
            // Only the move events end here; the next release still raises a stop event.
            _inDrag = false;
        }

        private void LateUpdate()
        {
            // Any of the Oculus inputs can start the drag and any of them can end it. Pressing the
            // button and releasing the key therefore still stops the drag.
            if ( CheckDown() )
            {
                _inDrag = true;
                MotionStartEvent( this, CalculateData() );
            }
            // Checked after the press, so a press and a release in the same frame raise start then
            // stop, with no move event.
            if ( CheckUp() )
            {
                _inDrag = false;
                MotionStopEvent( this, CalculateData() );
            }
            // This also fires on the press frame right after the start event, so a one-frame drag
            // reports its start position twice.
            if ( _inDrag )
            {
                MotionEvent( this, CalculateData() );
            }
        }

        private MotionEventData CalculateData()
        {
            // Unlike the mouse drag, no offset is applied, so start, move and stop rays all use
            // the same pose source.
            return new MotionEventData( new Ray( _controllerTransform.position, _controllerTransform.forward ) );
        }

        private bool CheckDown()
        {
            if (VRManager.OculusVRForced)
            {
                return OVRInput.GetDown(_oculusInputPair.Button, _oculusInputPair.Controller) ||
                    OVRInput.GetDown(_oculusXboxPair.Button, _oculusXboxPair.Controller) ||
                    Input.GetKeyDown(_oculusKeyCode);
            }
            return VRManager.SteamVRForced && Input.GetKeyDown( _viveKeyCode );
        }

        /// <summary>
        /// Mirrors CheckDown with release tests. When neither mode is forced, a drag can begin only
        /// if it was never started, so nothing is raised at all.
        /// </summary>
        private bool CheckUp()
        {
            if (VRManager.OculusVRForced)
            {
                return OVRInput.GetUp(_oculusInputPair.Button, _oculusInputPair.Controller) ||
                    OVRInput.GetUp(_oculusXboxPair.Button, _oculusXboxPair.Controller) ||
                    Input.GetKeyUp( _oculusKeyCode );
            }
            return VRManager.SteamVRForced && Input.GetKeyUp( _viveKeyCode );
        }
    }
}
