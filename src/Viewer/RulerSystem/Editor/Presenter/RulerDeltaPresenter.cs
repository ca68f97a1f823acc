/*
 * Shows the active ruler's X/Y/Z delta in a UI element, following the editor's start and stop
 * modification events to know which ruler data to read. Each frame it hides the element unless the
 * ruler is shown and its delta is enabled, and otherwise writes the delta strings.
 */
using RulerSystem.Editor;
using RulerSystem.Visualization;
using UnityEngine;

namespace RulerSystem.Editor.Presenter
{
    public sealed class RulerDeltaPresenter : MonoBehaviour
    {
        [SerializeField]
        UIRulerXYZ _UIRulerXYZ = null;

        [SerializeField]
        RulerEditorBase _rulerEditor = null;

        EditorRulerData _rulerData;

        void Awake()
        {
            _rulerEditor.StartModificationEvent += StartModificationHandler;
            _rulerEditor.StopModificationEvent += StopModificationHandler;

            if (_rulerEditor.RulerData)
            {
                _rulerData = _rulerEditor.RulerData;
            }
        }

        void StopModificationHandler(EditorRulerData data)
        {
            // With the data cleared, Update returns early and leaves the UI element's visibility
            // as it was last set.
            _rulerData = null;
        }

        void StartModificationHandler(EditorRulerData data)
        {
            _rulerData = data;
        }

        void Update()
        {
            if (!_rulerData) return;

            var visibility = _rulerData.RulerVisualizator.Show && _rulerData.Ruler.DeltaIsEnabled;
            _UIRulerXYZ.Visible = visibility;

            if (!visibility) return;

            string x, y, z;
            _rulerData.Ruler.GetDisplayDelta(out x, out y, out z);
            _UIRulerXYZ.SetXYZ(x, y, z);
        }
    }
}
