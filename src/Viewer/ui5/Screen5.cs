/*
 * Canvas panel that slides its first child between the position it had at Start and an off-screen
 * position chosen by AnimationType. Setting IsMinimized arms the PanelAnimation base by setting
 * AnimationState to ReadyToStart, then raises MinimizedWasChanged. Awake maps animation start and
 * finish to the ViewWill and ViewDid hooks and calls ResetView on minimizing. Reset adds handlers
 * that show the canvas and block input around each run. Screens start hidden and minimized, and
 * while enabled they receive FeaturesController state changes through ProcessStateChanging.
 */
namespace ui5
{
    using System.Collections;
    using application.logic;
    using aux;
    using UnityEngine;

    [RequireComponent(typeof(Canvas))]
    public abstract class Screen5 : PanelAnimation
    {
        private Vector2 expandedPosition;
        private Vector2 minimizedPosition;

        [SerializeField]
        private AnimationEnum _animationType;

        private bool _isMinimized = true;

        public enum AnimationEnum
        {
            None,
            Up,
            Down,
            Left,
            Right
        }

        public bool IsVisible
        {
            get
            {
                return Canvas.enabled;
            }

            private set
            {
                Canvas.enabled = value;
            }
        }

        public virtual bool IsMinimized
        {
            get
            {
                return this._isMinimized;
            }

            set
            {
                if (this._isMinimized == value)
                {
                    return;
                }

                this._isMinimized = value;
                this.AnimationState = AnimationStateEnum.ReadyToStart;
                if (this.MinimizedWasChanged != null)
                {
                    this.MinimizedWasChanged(this._isMinimized);
                }
            }
        }

        public event System.Action<bool> MinimizedWasChanged;

        protected abstract void ProcessStateChanging(ScreensEnum from, ScreensEnum to);

        /// <summary>
        /// Off-screen point one screen size away along the chosen axis, keeping the other
        /// coordinate: on a 1920x1080 screen, Left gives (-1920, current y). None returns the
        /// current position, so nothing moves.
        /// </summary>
        protected Vector2 MinimizedPosition
        {
            get
            {
                switch (this.AnimationType)
                {
                    case AnimationEnum.Up:
                        return new Vector2(this.Element.anchoredPosition.x, Screen.height);
                    case AnimationEnum.Down:
                        return new Vector2(this.Element.anchoredPosition.x, -Screen.height);
                    case AnimationEnum.Left:
                        return new Vector2(-Screen.width, this.Element.anchoredPosition.y);
                    case AnimationEnum.Right:
                        return new Vector2(Screen.width, this.Element.anchoredPosition.y);
                    default:
                        return this.Element.anchoredPosition;
                }
            }
        }

        protected override void Awake()
        {
            base.Awake();

            this.Element = this.transform.GetChild(0) as RectTransform;
            // The cached minimized target is recomputed on each AnimationType change; otherwise it
            // keeps the value taken in Start.
            this.AnimationTypeChanged += (from, to) => { this.minimizedPosition = this.MinimizedPosition; };

            // IsMinimized already holds the new state when an animation starts, so minimizing
            // leads to ViewWillDisappear and expanding leads to ViewWillAppear.
            this.AnimationStarted += () =>
            {
                if (this.IsMinimized)
                {
                    this.ViewWillDisappear();
                }
                else
                {
                    this.ViewWillAppear();
                }
            };

            this.AnimationFinished += () =>
            {
                if (this.IsMinimized)
                {
                    this.ViewDidDisappear();
                }
                else
                {
                    this.ViewDidAppear();
                }
            };

            // MinimizedWasChanged fires inside the IsMinimized setter, so ResetView runs right
            // away, before the hide animation plays.
            this.MinimizedWasChanged += minimized =>
            {
                if (minimized)
                {
                    this.ResetView();
                }
            };
        }

        protected virtual void Start()
        {

            // The layout position at Start becomes the expanded target, so later layout changes do
            // not move it.
            this.expandedPosition = this.Element.anchoredPosition;
            this.minimizedPosition = this.MinimizedPosition;

            this.InitialAnimationType = this._animationType;

            this.IsVisible = false;
            // Written through the field, so neither the animation nor MinimizedWasChanged fires
            // for the initial hidden state.
            this._isMinimized = !this.IsVisible;
            this.PixelPerfect = this.IsVisible;
        }

        protected virtual void OnEnable()
        {
            // Needs FeaturesController.Instance to exist here; OnDisable checks for null before
            // unsubscribing.
            FeaturesController.Instance.CurrentStateChanged += this.ProcessStateChanging;
        }

        protected virtual void OnDisable()
        {
            if (FeaturesController.Instance != null)
            {
                FeaturesController.Instance.CurrentStateChanged -= this.ProcessStateChanging;
            }
        }

        protected virtual void ViewWillAppear()
        {

        }

        protected virtual void ViewDidAppear()
        {

        }

        protected virtual void ViewWillDisappear()
        {

        }

        protected virtual void ViewDidDisappear()
        {

        }

        protected virtual void ResetView()
        {

        }

        public override void Reset()
        {
            base.Reset();

            // Every run enables the canvas and blocks input at its start. At the end input is
            // released, and the canvas is disabled again only when the screen ended minimized.
            this.AnimationStarted += () =>
            {
                UIHelper.IgnoreInput = true;
                this.IsVisible = true;
            };

            this.AnimationFinished += () =>
            {
                UIHelper.IgnoreInput = false;
                if (this.IsMinimized)
                {
                    this.IsVisible = false;
                }
            };
        }

        protected override Vector2 FromPosition
        {
            get
            {
                // Minimizing runs from the expanded to the minimized point; expanding runs the
                // reverse.
                if (this.IsMinimized)
                {
                    return this.expandedPosition;
                }

                return this.minimizedPosition;
            }
        }

        protected override Vector2 TargetPosition
        {
            get
            {
                if (this.IsMinimized)
                {
                    return this.minimizedPosition;
                }

                return this.expandedPosition;
            }
        }

        protected AnimationEnum InitialAnimationType { get; private set; }

        protected AnimationEnum AnimationType
        {
            get
            {
                return this._animationType;
            }

            set
            {
                if (this._animationType == value)
                {
                    return;
                }

                var from = this._animationType;
                this._animationType = value;
                if (this.AnimationTypeChanged != null)
                {
                    this.AnimationTypeChanged(from, this._animationType);
                }
            }
        }

        protected event System.Action<AnimationEnum, AnimationEnum> AnimationTypeChanged;

        protected override void Animate()
        {
            // With None, the start and finish events still fire back to back without the base
            // animation, so the hooks, visibility and input handlers still run.
            if (this.AnimationType == AnimationEnum.None)
            {
                this.AnimationStart();
                this.AnimationEnd();
                return;
            }

            base.Animate();
        }

        /// <summary>
        /// After the delay, it minimizes without sliding by switching the type to None for one
        /// Animate call and then restoring it. Each switch also recomputes minimizedPosition
        /// through AnimationTypeChanged.
        /// </summary>
        protected virtual IEnumerator MinimizeWithDelay(float delay)
        {
// задержка показа
            yield return new WaitForSeconds(delay);
            var backUp = this.AnimationType;
            this.AnimationType = Screen5.AnimationEnum.None;
            this.IsMinimized = true;
            // Runs the armed animation now, while the type is still None; a wait here could be
            // stopped by StopAllCoroutines and leave the type at None.
            if (this.AnimationState == AnimationStateEnum.ReadyToStart)
            {
                this.Animate();
            }

            this.AnimationType = backUp;
        }
    }
}
