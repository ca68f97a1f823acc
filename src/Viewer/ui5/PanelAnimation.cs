using System;
using System.Collections;
using iTween.Scripts;
using UnityEngine;

namespace ui5
{
    /// <summary>
    /// uGUI counterpart of ui.common.Animatable: moves Element from FromPosition to TargetPosition over
    /// animationTime. Setting AnimationState to ReadyToStart arms the animation; it runs on the next
    /// frame. Each step goes to the method named by onUpdateName (when set) or to Element's anchored
    /// position; SetFrom and SetTarget fix the two ends. Reset (called from Awake) drops the handlers of
    /// AnimationStarted/AnimationFinished, so subclasses add theirs in their Reset override.
    /// </summary>
    public abstract class PanelAnimation : MonoBehaviour
    {
        public enum AnimationStateEnum
        {
            None,
            ReadyToStart,
            InProgress,
            Finished
        }

        [SerializeField]
        protected float defaultAnimationTime = 0.3f;

        protected float animationTime;
        protected string onUpdateName;
        protected iTweeniGUI.EaseType easeType = iTweeniGUI.EaseType.easeInOutQuad;

        private Canvas canvas;
        private Coroutine running;
        private Coroutine armed;
        private bool pixelPerfect;
        private AnimationStateEnum animationState;

        public event Action AnimationStarted;
        public event Action AnimationFinished;

        /// <summary>The moved rect: this transform unless a subclass picks another.</summary>
        public RectTransform Element { get; protected set; }

        public Canvas Canvas
        {
            get
            {
                if (canvas == null)
                    canvas = GetComponent<Canvas>();
                return canvas;
            }
        }

        /// <summary>Setting ReadyToStart arms the animation: it starts on the next frame (at once when inactive).</summary>
        public AnimationStateEnum AnimationState
        {
            get { return animationState; }
            protected set
            {
                animationState = value;
                if (value != AnimationStateEnum.ReadyToStart || armed != null)
                    return;
                if (isActiveAndEnabled)
                    armed = StartCoroutine(StartNextFrame());
                else
                    Animate();
            }
        }

        /// <summary>Canvas pixel snapping while at rest; it is off during a move and restored after.</summary>
        public bool PixelPerfect
        {
            get { return pixelPerfect; }
            set
            {
                pixelPerfect = value;
                if (Canvas != null && AnimationState != AnimationStateEnum.InProgress)
                    Canvas.pixelPerfect = value;
            }
        }

        protected virtual Vector2 FromPosition { get; set; }
        protected virtual Vector2 TargetPosition { get; set; }

        protected virtual void Awake()
        {
            Element = transform as RectTransform;
            Reset();
        }

        public virtual void Reset()
        {
            StopRunning();
            AnimationStarted = null;
            AnimationFinished = null;
            animationTime = defaultAnimationTime;
            AnimationState = AnimationStateEnum.None;
        }

        private IEnumerator StartNextFrame()
        {
            yield return null;
            armed = null;
            if (animationState == AnimationStateEnum.ReadyToStart)
                Animate();
        }

        protected virtual void SetFrom()
        {
            if (Element != null)
                Element.anchoredPosition = FromPosition;
        }

        protected virtual void SetTarget()
        {
            if (Element != null)
                Element.anchoredPosition = TargetPosition;
        }

        protected virtual void Animate()
        {
            StopRunning();
            AnimationStart();
            SetFrom();
            if (animationTime <= 0f || !isActiveAndEnabled)
            {
                SetTarget();
                AnimationEnd();
                return;
            }
            running = StartCoroutine(Run(FromPosition, TargetPosition, animationTime));
        }

        /// <summary>Stops a running animation where it is; no finish event is raised.</summary>
        protected void AbortAnimation()
        {
            StopRunning();
            AnimationState = AnimationStateEnum.None;
            if (Canvas != null)
                Canvas.pixelPerfect = pixelPerfect;
        }

        protected void AnimationStart()
        {
            AnimationState = AnimationStateEnum.InProgress;
            if (Canvas != null)
                Canvas.pixelPerfect = false;
            if (AnimationStarted != null)
                AnimationStarted();
        }

        protected void AnimationEnd()
        {
            AnimationState = AnimationStateEnum.Finished;
            if (Canvas != null)
                Canvas.pixelPerfect = pixelPerfect;
            if (AnimationFinished != null)
                AnimationFinished();
        }

        private IEnumerator Run(Vector2 from, Vector2 target, float time)
        {
            float passed = 0f;
            while (passed < time)
            {
                passed += Time.deltaTime;
                float k = iTweeniGUI.Ease(easeType, Mathf.Clamp01(passed / time));
                Step(Vector2.LerpUnclamped(from, target, k));
                yield return null;
            }
            running = null;
            SetTarget();
            AnimationEnd();
        }

        private void Step(Vector2 position)
        {
            if (!string.IsNullOrEmpty(onUpdateName))
                SendMessage(onUpdateName, position, SendMessageOptions.DontRequireReceiver);
            else if (Element != null)
                Element.anchoredPosition = position;
        }

        private void StopRunning()
        {
            if (armed != null)
                StopCoroutine(armed);
            armed = null;
            if (running != null)
                StopCoroutine(running);
            running = null;
        }
    }
}
