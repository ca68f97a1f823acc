/*
 * Units selector for slope values that keeps its selection in sync with SlopeUnits in the current
 * settings in both directions.
 */
using System.Collections.Generic;
using ui5;
using UnityEngine;
using aux;
using settings;

namespace RulerSystem
{
    public sealed class SlopeUnitsSelector : UnitsSelectorBase<SlopeUnitsEnum>
    {
        [SerializeField] private List<SlopeUnitsData> _unitsDataList = new List<SlopeUnitsData>();
        protected override void Awake()
        {
            // The base Awake iterates _dataList, so it must be filled before base.Awake runs.
            _dataList = _unitsDataList.ConvertAll(item => (UnitsDataBase)item);
            base.Awake();
        }

        private void Start()
        {
            CurrentSettings.SlopeUnitsChanged += UnitsChanged;
            // Set before UnitsChangedEvent is subscribed, so loading the stored value does not
            // write it back to settings.
            CurrentValue = CurrentSettings.SlopeUnits;
            UnitsChangedEvent += UnitsChangedHandler;
        }

        /// <summary>
        /// If settings report back the value just written by UnitsChangedHandler, the equality
        /// check in UnitsChange makes this a no-op.
        /// </summary>
        private void UnitsChanged(SlopeUnitsEnum newUnits)
        {
            CurrentValue = newUnits;
        }

        private void UnitsChangedHandler(SlopeUnitsEnum unitsType)
        {
            CurrentSettings.SlopeUnits = unitsType;
        }

        public override string GetLocalizationKey(SlopeUnitsEnum value)
        {
            return UserText.GetLocalizationKey(value);
        }

        [System.Serializable]
        public class SlopeUnitsData : UnitsDataBase
        {
            [SerializeField] private TextButtonToggle5 _button;
            [SerializeField] private SlopeUnitsEnum _unitsType;

            public override TextButtonToggle5 Button => _button;
            public override SlopeUnitsEnum UnitsType => _unitsType;
        }
    }
}
