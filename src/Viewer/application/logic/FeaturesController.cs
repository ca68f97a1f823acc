/*
 * Screen state machine that tracks the current screen, lets subscribers veto transitions and
 * history pushes, and keeps a back stack for RevertState. Setting CurrentState checks validity,
 * pushes the old screen when history rules allow, and then assigns through
 * CurrentStateWithoutBackup. That setter raises CurrentStateChanged. RevertState uses the same
 * setter, so reverting never pushes. After every project load, the history is reset to a fixed
 * three-screen stack. The instance is reached through aux.Singleton.
 */
using common;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace application.logic
{
    public sealed class FeaturesController : MonoBehaviour, IFiniteStateMachine<ScreensEnum>
    {
        public static FeaturesController Instance { get { return aux.Singleton<FeaturesController>.Instance; } }
        private ScreensEnum _state;       
        /// <summary>
        /// The top of the stack is the screen that RevertState tries first; entries are removed
        /// only by popping or clearing.
        /// </summary>
        private Stack<ScreensEnum> history = new Stack<ScreensEnum>();

        /// <summary>
        /// Every subscriber must return true for the old screen to be pushed, and a single false
        /// keeps it out of the history.
        /// </summary>
        public event Func<ScreensEnum, ScreensEnum, bool> UpdateHistoryValidators;
        /// <summary>
        /// Every subscriber must return true for a transition to happen. They are asked in order,
        /// and the first veto stops the check.
        /// </summary>
        public event Func<ScreensEnum, ScreensEnum, bool> ChangeValidators;
        public event Action<ScreensEnum, ScreensEnum> CurrentStateChanged;

        public ScreensEnum CurrentState
        {
            get { return _state; }
            // Same-value and vetoed assignments are ignored silently, with no event and no history
            // change.
            set
            {
                if (_state == value)
                    return;

                if (!IsChangeValid(_state, value))
                    return;

                if (NeedUpdateHistory(_state, value))
                    history.Push(_state);

                CurrentStateWithoutBackup = value;
            }
        }

        /// <summary>
        /// Returns the validity result and logs a warning when it is false. The assignment below
        /// runs the validators again and ignores an invalid change, so a false result also means
        /// the state did not change.
        /// </summary>
        public bool ChangeCurrentState(ScreensEnum to)
        {
            bool changed = IsChangeValid(CurrentState, to);
            if (!changed)
                Debug.LogWarning("changing is not valid: " + CurrentState + " => " + to);
            CurrentState = to;
            return changed;
        }

        public bool IsChangeValid(ScreensEnum to)
        {
            return IsChangeValid(CurrentState, to);
        }

        public bool IsChangeValid(ScreensEnum from, ScreensEnum to)
        {
            // A transition to the current screen is never valid, so ChangeCurrentState to the same
            // screen returns false and warns.
            if (from == to)
                return false;

            if (ChangeValidators == null)
                return true;

            // Each delegate is invoked separately, because calling a multicast Func would return
            // only the last subscriber's result.
            foreach (Delegate validator in ChangeValidators.GetInvocationList())
                if (!((Func<ScreensEnum, ScreensEnum, bool>)validator)(from, to))
                    return false;

            return true;
        }

       public bool Is3dState()
       {
           return Is3dState(_state);
       }

       public static bool Is3dState(ScreensEnum state)
       {
            return state == ScreensEnum.SCENE_SCREEN || 
                state == ScreensEnum.RULER_SCREEN || 
                state == ScreensEnum.SECTION_CUT || 
                state == ScreensEnum.STAMPS_3D_SCREEN;
       }

        /// <summary>
        /// The screens that count as 3D, plus the observer and map screens.
        /// </summary>
        public static bool Has3DInUI(ScreensEnum state)
        {
            return Is3dState(state)
                || state == ScreensEnum.OBSERVER_SCREEN
                || state == ScreensEnum.MAP_SCREEN;
        }

        /// <summary>
        /// Rules in order: the same screen never pushes, and entering the message box always
        /// pushes, even from the transient screens below. Leaving a transient screen never pushes,
        /// and otherwise every validator must agree. For example, MODAL_BOX to MEASSAGE_BOX pushes
        /// MODAL_BOX.
        /// </summary>
        public bool NeedUpdateHistory(ScreensEnum from, ScreensEnum to)
        {
            if (from == to)
                return false;

            if (to == ScreensEnum.MEASSAGE_BOX)
                return true;

            // these states should not appear in history
            if (from == ScreensEnum.MEASSAGE_BOX ||
                from == ScreensEnum.MODAL_BOX ||
                from == ScreensEnum.MODAL_SCREEN ||
                from == ScreensEnum.SHEETS_IMPORT_SCREEN ||
                from == ScreensEnum.PROGRESS_SCREEN ||
                from == ScreensEnum.SELECT_NAVIGATION_MODE_SCREEN)
            return false;

            if (UpdateHistoryValidators == null)
                return true;

            foreach (Delegate validator in UpdateHistoryValidators.GetInvocationList())
                if (!((Func<ScreensEnum, ScreensEnum, bool>)validator)(from, to))
                    return false;

            return true;
        }

        /// <summary>
        /// Assigns without validation or history, so it is the path for reverting; same-value
        /// writes are skipped and raise no event.
        /// </summary>
        private ScreensEnum CurrentStateWithoutBackup
        {
            set
            {
                if (_state == value)
                    return;

                var oldValue = _state;
                _state = value;

                Debug.LogWarning("Logic changes state: " + oldValue + " => " + _state);

                if (CurrentStateChanged != null)
                    CurrentStateChanged(oldValue, _state);
            }
        }
        
        /// <summary>
        /// A stack is enumerated from its top, so the log lists the most recent screen first.
        /// </summary>
        private void PrintHistory()
        {
            string log = "logic history:";
            foreach (var state in history)
                log += "\n    state: " + state;
            Debug.Log(log);
        }
        
        private void ClearHistory()
        {
            history.Clear();
        }

        /// <summary>
        /// Pops entries until one is a valid change from the current screen, and discards the
        /// invalid ones permanently. Example: with SCENE_SCREEN current and the post-load stack,
        /// SCENE_SCREEN is popped and dropped because it equals the current screen, and
        /// PROJECTS_GALLERY_SCREEN then becomes current.
        /// </summary>
        public bool RevertState()
        {
            if (history.Count == 0)
            {
                Debug.LogWarning("History is empty! Try to revert to nonexistant state!");
                return false;
            }

            var validStateFounded = false;
            while (!validStateFounded)
            {
                var historyTop = history.Pop();
                if (IsChangeValid(CurrentState, historyTop))
                {
                    CurrentStateWithoutBackup = historyTop;
                    validStateFounded = true;
                }

                // This returns false once the stack is empty and no state was restored from it.
                // If no entry is valid, the whole history is used
                // up.
                if (!validStateFounded && history.Count <= 0)
                {
                    return false;
                }
            }

            return true;
        }

        void Awake()
        {
            // Subscribed once and never removed. After each load the stack holds SCENE_SCREEN on
            // top, then PROJECTS_GALLERY_SCREEN, then INITIALIZATiON at the bottom.
            aux.Singleton<ProjectOpener>.Instance.AfterLoad += (project, willLoad3d) => {
                ClearHistory();
                history.Push(ScreensEnum.INITIALIZATiON);
                history.Push(ScreensEnum.PROJECTS_GALLERY_SCREEN);
                history.Push(ScreensEnum.SCENE_SCREEN);
            };
        }
    }
}
