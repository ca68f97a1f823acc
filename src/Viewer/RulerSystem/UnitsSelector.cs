/*
 * Units selector for length units that mirrors Units in the current settings: clicks write to
 * settings and settings changes update the selection.
 */
using System.Collections.Generic;
using ui5;
using UnityEngine;
using aux;
using settings;

namespace RulerSystem
{
    public sealed class UnitsSelector : UnitsSelectorBase<UnitsEnum>
    {
        [SerializeField] private List<UnitsData> _unitsDataList = new List<UnitsData>();
        protected override void Awake()
        {
            // Must precede base.Awake, which reads _dataList.
            _dataList = _unitsDataList.ConvertAll(item => (UnitsDataBase)item);
            base.Awake();
        }

        private void Start()
        {
            CurrentSettings.UnitsChanged += UnitsChanged;
            // Synced before UnitsChangedHandler is attached so the initial load does not echo back
            // into settings.
            CurrentValue = CurrentSettings.Units;
            UnitsChangedEvent += UnitsChangedHandler;
        }

        private void UnitsChanged(UnitsEnum newUnits)
        {
            CurrentValue = newUnits;
        }

        private void UnitsChangedHandler(UnitsEnum unitsType)
        {
            CurrentSettings.Units = unitsType;
        }

        public override string GetLocalizationKey(UnitsEnum value)
        {
            // Uses the extension method on UnitsEnum, where the slope selector goes through
            // UserText.
            return value.GetLocalizationKey();
        }
        [System.Serializable]
        public class UnitsData : UnitsDataBase
        {
            [SerializeField] private TextButtonToggle5 _button;
            [SerializeField] private UnitsEnum _unitsType;

            public override TextButtonToggle5 Button => _button;
            public override UnitsEnum UnitsType => _unitsType;
        }
    }
}
