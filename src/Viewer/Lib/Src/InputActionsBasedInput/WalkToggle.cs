/*
 * Binds a toggle button to the fly/walk mode held in FeaturesHlp. Clicks, the gamepad B button and
 * an R-key trigger tied to the button can all change the mode. A flip takes effect only while
 * FeaturesController reports the 3D state. Each FlyModeChanged event sets the button's
 * CurrentState, and the button is interactable only while collisions are present. Init wires all
 * of this and fills the trigger list, so Consume and Fill see no triggers until it has run.
 */
namespace Lib.Src.InputActionsBasedInput
{
    using System.Linq;
    using U = UnityEngine;
    using ui.common;
    using input2;
    using aux;
    using System.Collections.Generic;
    using settings;
    using application.logic;

    public class WalkToggle : IConsumer
    {
        private ToggleButton walkTgl;
        private List<TriggerData> triggers;

        public WalkToggle(ToggleButton tgl)
        {
            this.walkTgl = tgl;
            this.triggers = new List<TriggerData>();
        }

        private TriggerData GetTrigger_RunWalk()
        {
            // The trigger is generated for the toggle button itself, not for ToggleFlyMode
            // directly.
            var config = new HotKeyConfig(U.KeyCode.R, HotkeyOptions.PartialMatch_NotBlocker_Letter);
            return TriggerData.Generate(this.walkTgl, config);
        }

        private FeaturesHlp features
        {
            get { return Singleton<FeaturesHlp>.Instance; }
        }

        public void Init()
        {
            this.walkTgl.clickCallback += this.ToggleFlyMode;
            Events.Subscribe<GamepadButtonsHolded>(this.OnGamepadButtonsHolded);

            Singleton<SettingsService>.Instance.CurrentSettings.NavigationModeChanged += 
                (from, to) => this.UpdateFlyWalkAccessibility();
            this.features.AreCollisionsPresentChanged += 
                (value) => this.UpdateFlyWalkAccessibility();
            this.features.FlyModeChanged += this.OnFlyModeChanged;
            // Both syncs run once here because the subscriptions above only fire on later changes.
            this.UpdateState();
            this.UpdateFlyWalkAccessibility();

            this.triggers.Add(this.GetTrigger_RunWalk());
        }
        void ToggleFlyMode()
        {
            // Outside the 3D state, clicks and B presses are ignored and FlyMode keeps its value.
            if (Singleton<FeaturesController>.Instance.Is3dState())
                this.features.FlyMode = !this.features.FlyMode;
        }

        void OnFlyModeChanged(bool fly)
        {
            this.UpdateState();
        }

        void UpdateState()
        {
            // Fly mode maps to state 0 and walk mode to state 1.
            this.walkTgl.CurrentState = Singleton<FeaturesHlp>.Instance.FlyMode
                ? 0
                : 1;
        }

        void UpdateFlyWalkAccessibility()
        {
            // This is re-evaluated on navigation-mode changes and collision changes, though only
            // the collision flag decides the result.
            this.walkTgl.Interactable = this.features.AreCollisionsPresent;
        }

        void OnGamepadButtonsHolded(GamepadButtonsHolded ev)
        {
            if (ev.buttons.Contains(GamepadButtons.B))
                this.ToggleFlyMode();
        }

        public void Consume(IReusableData inputData)
        {
            // Input is handed to the shared Strategy together with this toggle's triggers, which
            // hold only the R-key entry after Init.
            Strategy.Consume(inputData, this.triggers);
        }

        public void Fill(Input2Log log)
        {
            TriggerData.Fill(log, this.triggers, true);
        }
    }
}
