/*
 * Connects a ruler view, a color selector and a ruler editor around one ruler data object.
 * Activation enables the objects, gives the data to the editor, applies the saved color index from
 * player prefs and starts a new ruler. Deactivation disables the objects and detaches the data. A
 * color choice is saved as an index under one prefs key and applied to the visualizator.
 */
using MeasurementMode.Application;
using MotionInput;
using RulerSystem.Editor;
using RulerSystem.Visualization;
using UnityEngine;
using aux;
using SetapPositions.Domain;
using settings;

namespace RulerSystem.Editor.Presenter
{
    public sealed class RulerEditorPresenter : MonoBehaviour
    {
        [SerializeField] RulerViewBase _rulerView = null;
        [SerializeField] ColorSelectorBase _colorSelector = null;
        [SerializeField] RulerEditorBase _rulerEditor = null;
        [SerializeField] EditorRulerData _rulerData = null;

        [SerializeField] RulerModificatorBase _initModification = null;

        const string ColorSaveString = "RulerColorSaveString";
        Paramerters CurrentSettings { get { return Singleton<SettingsService>.Instance.CurrentSettings; } }

        public void SetPresenterActive(bool state) 
        {
            if (state)
            {
                ActivatePresenter();
            }
            else
            {
                DeactivatePresenter();
            }
        }

        public void ActivatePresenter()
        {
            gameObject.SetActive(true);
            _rulerData.gameObject.SetActive(true);
            _rulerEditor.RulerData = _rulerData;
            var currentColor = PlayerPrefs.GetInt(ColorSaveString, 0);
            // The saved index may not fit the current color list, so it is clamped; for example, a
            // saved 7 with four colors becomes 3.
            currentColor = Mathf.Clamp(currentColor, 0, _colorSelector.AvailableColors.Count - 1);
            _rulerData.RulerVisualizator.RuleColor = _colorSelector.AvailableColors[currentColor];
            NewRulerHandler();
        }

        public void DeactivatePresenter()
        {
            gameObject.SetActive(false);
            _rulerData.gameObject.SetActive(false);
            _rulerEditor.RulerData = null;
        }

        void Start()
        {
            _rulerView.SetMode(_rulerEditor.EditStrategy);
            _rulerView.ModeChangedEvent += ModeChangedHandler;
            _rulerView.NewRulerEvent += NewRulerHandler;

            _colorSelector.ColorNum = PlayerPrefs.GetInt(ColorSaveString, 0);
            _colorSelector.ColorChangeEvent += ColorChangeHandler;

            _rulerEditor.StartModificationEvent += StartModificationHandler;

            _rulerEditor.RulerData = _rulerData;
        }

        void ColorChangeHandler(Color newColor)
        {
            // Saves the selector's index rather than the color, so the stored value depends on the
            // order of the color list.
            PlayerPrefs.SetInt(ColorSaveString, _colorSelector.ColorNum );
            _rulerData.RulerVisualizator.RuleColor = newColor;
        }

        void ModeChangedHandler(RulerEditStrategy newMode)
        {
            _rulerEditor.EditStrategy = newMode;
        }

        void StartModificationHandler(EditorRulerData data)
        {
            // Any ruler data the editor starts modifying is recolored to the selector's current
            // color.
            data.RulerVisualizator.RuleColor = _colorSelector.CurrentColor;
        }

        void NewRulerHandler()
        {
            _initModification.ModifyRuler(_rulerEditor.RulerData.Ruler);

            //force refresh
            var data = _rulerEditor.RulerData;
            // Assigning null and then the same data again runs the editor's setter twice, instead
            // of making one assignment of an unchanged value.
            _rulerEditor.RulerData = null;
            _rulerEditor.RulerData = data;
        }
    }
}
