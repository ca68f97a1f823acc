/*
 * Shared logic for a units picker made of a label button showing the current unit and one toggle
 * button per unit. Subclasses fill _dataList before Awake, which wires every button to
 * UnitsChange. Both clicks and CurrentValue writes go through UnitsChange, which flips the new and
 * old toggles, updates the label and raises UnitsChangedEvent.
 */
using System;
using System.Collections.Generic;
using ui5;
using UnityEngine;
using aux;
using settings;

namespace RulerSystem
{
    /// <summary>
    /// Non-generic base so other code can hold a selector without knowing its units type.
    /// </summary>
    public abstract class UnitsSelectorBase : MonoBehaviour
    {
    }

    public abstract class UnitsSelectorBase<TUnitsEnum> : UnitsSelectorBase
    {
        [SerializeField] private TextButton5 _selectedUnitsButton;

        private TUnitsEnum _currentUnitsValue;
        private UnitsDataBase _currentDataBase;
        /// <summary>
        /// Must be filled by the subclass before Awake; the foreach there dereferences it.
        /// </summary>
        protected List<UnitsDataBase> _dataList;

        public event Action<TUnitsEnum> UnitsChangedEvent = a => { };

        public abstract string GetLocalizationKey(TUnitsEnum value);

        protected virtual void Awake()
        {
            // At this point _currentUnitsValue is still the default value of TUnitsEnum; the
            // subclasses' Start replaces it with the stored setting.
            _selectedUnitsButton.text = GetLocalizationKey(_currentUnitsValue);
            foreach (var unitData in _dataList)
            {
                var localUnitData = unitData;
                unitData.Button.clickCallback += () => ClickCallbackHandler(localUnitData);
                unitData.Button.Title = GetLocalizationKey(unitData.UnitsType);
            }
        }

        protected Paramerters CurrentSettings => Singleton<SettingsService>.Instance.CurrentSettings;

        public TUnitsEnum CurrentValue
        {
            get => _currentUnitsValue;
            set => UnitsChange(value);
        }

        private void ClickCallbackHandler(UnitsDataBase dataBase)
        {
            UnitsChange(dataBase.UnitsType);
        }

        private void UnitsChange(TUnitsEnum units)
        {
            // An unchanged value does nothing, which also keeps settings change notifications from
            // looping back.
            if (!object.Equals(units, _currentUnitsValue))
            {
                // Example: going from unit A to B flips B's toggle and then A's; on the first
                // change _currentDataBase is null, so only the new toggle flips. A unit with no
                // entry flips no new toggle but still updates the label and raises the event.
                var selectedDataBase = _dataList.Find(x => object.Equals(x.UnitsType, units));
                if (selectedDataBase != null)
                    selectedDataBase.Button.Toggle();
                if (_currentDataBase != null)
                    _currentDataBase.Button.Toggle();

                _currentDataBase = selectedDataBase;
                _currentUnitsValue = units;
                _selectedUnitsButton.text = GetLocalizationKey(units);
                UnitsChangedEvent(units);
            }
        }

        public abstract class UnitsDataBase
        {
            public abstract TextButtonToggle5 Button { get; }
            public abstract TUnitsEnum UnitsType { get; }
        }
    }
}
