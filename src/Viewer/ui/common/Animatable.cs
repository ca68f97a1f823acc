using System;
using System.Collections;
using application.logic;
using iGUI;
using iTween.Scripts;
using UnityEngine;

namespace ui.common
{
    /// <summary>
    /// An iGUI element that moves between its original state and the other one with an eased animation:
    /// setting OriginalState animates from From to Target over the duration, handing each step's value to
    /// the method named by onUpdateName, then SetTarget fixes the end. An element hidden in its original
    /// state is disabled when it gets there and enabled when it leaves. Subclasses follow the screen
    /// state machine through ProcessStateChanging.
    /// </summary>
    public abstract class Animatable : MonoBehaviour
    {
        [SerializeField]
        protected float duration = 0.3f;

        protected iTweeniGUI.EaseType easeType = iTweeniGUI.EaseType.easeInOutQuad;
        protected string onUpdateName;

        private bool originalStateField;
        private iGUIElement holder;
        private Coroutine running;

        protected virtual bool _originalState
        {
            get { return originalStateField; }
            set { originalStateField = value; }
        }

        protected virtual bool HideInOriginalState { get { return false; } }

        protected abstract object From { get; }
        protected abstract object Target { get; }

        protected abstract void SetFrom();
        protected abstract void SetTarget();
        protected abstract void ProcessStateChanging(ScreensEnum from, ScreensEnum to);

        public iGUIElement Holder
        {
            get
            {
                if (holder == null)
                    holder = GetComponent<iGUIElement>();
                return holder;
            }
        }

        /// <summary>Shown: not in the original state (the original state of a show/hide animation is hidden).</summary>
        public bool Visible
        {
            get { return !OriginalState; }
            set { OriginalState = !value; }
        }

        /// <summary>An animation reached its end; the argument is OriginalState there.</summary>
        public event Action<bool> AnimationFinished;

        /// <summary>OriginalState changed (raised as its animation starts); the argument is the new value.</summary>
        public event Action<bool> OriginalStateChanged;

        public bool OriginalState
        {
            get { return _originalState; }
            set
            {
                if (_originalState == value)
                    return;
                _originalState = value;
                Animate();
                if (OriginalStateChanged != null)
                    OriginalStateChanged(value);
            }
        }

        protected virtual void Awake()
        {
            aux.Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;
        }

        protected virtual void OnDestroy()
        {
            if (aux.Singleton<FeaturesController>.Exists)
                aux.Singleton<FeaturesController>.Instance.CurrentStateChanged -= ProcessStateChanging;
        }

        /// <summary>Stops a running animation and puts the element at its target.</summary>
        public virtual void Reset()
        {
            if (running != null)
                StopCoroutine(running);
            running = null;
            SetTarget();
            ApplyVisibility();
        }

        private void Animate()
        {
            if (running != null)
                StopCoroutine(running);
            if (Holder != null && !OriginalState)
                Holder.setEnabled(true);
            SetFrom();
            running = isActiveAndEnabled ? StartCoroutine(Run(From, Target)) : null;
            if (running == null)
            {
                Reset();
                if (AnimationFinished != null)
                    AnimationFinished(OriginalState);
            }
        }

        private IEnumerator Run(object from, object target)
        {
            float time = 0f;
            while (time < duration)
            {
                time += Time.deltaTime;
                float k = iTweeniGUI.Ease(easeType, duration > 0f ? time / duration : 1f);
                if (!string.IsNullOrEmpty(onUpdateName))
                    SendMessage(onUpdateName, Interpolate(from, target, k), SendMessageOptions.DontRequireReceiver);
                yield return null;
            }
            running = null;
            SetTarget();
            ApplyVisibility();
            if (AnimationFinished != null)
                AnimationFinished(OriginalState);
        }

        private void ApplyVisibility()
        {
            if (Holder != null && HideInOriginalState)
                Holder.setEnabled(!OriginalState);
        }

        private static object Interpolate(object from, object target, float k)
        {
            if (from is Vector2 && target is Vector2) return Vector2.LerpUnclamped((Vector2)from, (Vector2)target, k);
            if (from is float && target is float) return Mathf.LerpUnclamped((float)from, (float)target, k);
            if (from is int && target is int) return Mathf.RoundToInt(Mathf.LerpUnclamped((int)from, (int)target, k));
            return k < 1f ? from : target;
        }
    }
}
