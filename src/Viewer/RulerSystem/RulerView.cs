/*
 * Mode-selection panel: a New button raises NewRulerEvent, and a list of toggle buttons, each
 * paired with an edit strategy and a units selector, keeps at most one mode selected. Clicks and
 * SetMode both go through ToggleClickHandler, which flips the previous toggle, hides its units
 * selector, raises ModeChangedEvent and then turns the new toggle and selector on.
 */
using System;
using System.Collections.Generic;
using RulerSystem.Editor;
using ui5;
using UnityEngine;
using UnityEngine.UI;

namespace RulerSystem
{
    public sealed class RulerView : RulerViewBase
    {
        [SerializeField] private Button _newButton;
        [SerializeField] private List<SelectModeButtonData> _modesDataList = new List<SelectModeButtonData>();

        /// <summary>
        /// Initialized with empty handlers so the events can be raised without a null check.
        /// </summary>
        public override event Action NewRulerEvent = () => { };
        public override event Action<RulerEditStrategy> ModeChangedEvent = a => { };

        /// <summary>
        /// Null until the first selection; afterwards the entry whose toggle was last turned on.
        /// </summary>
        private SelectModeButtonData _lastSelected;

        private void Awake()
        {
            _newButton.onClick.AddListener(() => NewRulerEvent());
            _modesDataList.ForEach(x => { x.ToggleButton.clickCallback += () => ToggleClickHandler(x); });
        }

        public override void SetMode(RulerEditStrategy strategy)
        {
            // A strategy that evaluates false, such as null, is ignored, as is the strategy
            // already selected.
            if (!strategy)
                return;
            if (_lastSelected != null && object.Equals(_lastSelected.EditorStrategy, strategy))
                return;

            // Every entry whose strategy matches is selected in turn, so with duplicates the last
            // match ends up selected.
            foreach (var b in _modesDataList)
            {
                if (object.Equals(b.EditorStrategy, strategy))
                    ToggleClickHandler(b);
            }
        }

        private void ToggleClickHandler(SelectModeButtonData data)
        {
            // Selecting the already-selected entry flips its toggle here and again below and
            // raises ModeChangedEvent again.
            if (_lastSelected != null)
            {
                _lastSelected.ToggleButton.Toggle();
                _lastSelected.UnitsSelector.gameObject.SetActive(false);
            }

            _lastSelected = data;
            ModeChangedEvent(data.EditorStrategy);
            data.ToggleButton.Toggle();
            data.UnitsSelector.gameObject.SetActive(true);
        }

        [System.Serializable]
        private sealed class SelectModeButtonData
        {
            [SerializeField] private RulerEditStrategy _rullerMode;
            [SerializeField] private ButtonToggle5 _toggleButton;
            [SerializeField] private UnitsSelectorBase _unitsSelector;

            public RulerEditStrategy EditorStrategy => _rullerMode;
            public ButtonToggle5 ToggleButton => _toggleButton;
            public UnitsSelectorBase UnitsSelector => _unitsSelector;
        }
    }
}
