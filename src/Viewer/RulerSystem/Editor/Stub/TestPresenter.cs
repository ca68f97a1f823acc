/*
 * On Awake, assigns the ruler data and edit strategy set in the inspector to a ruler editor. The
 * endpoint strategy and visualizator fields are held here but not read.
 */
using MotionInput;
using Operation.Domain;
using RulerSystem;
using RulerSystem.Editor;
using RulerSystem.Visualization;
using UnityEngine;

namespace RulerSystem.Editor.Stub
{
    public sealed class TestPresenter : MonoBehaviour
    {
        public EditorRulerData ruler;
        public RulerEditorBase rulerEditor;
        public RulerEditStrategy editStrategy;
        public RulerEndpointStrategy endingStrategy;
        public RulerVisualizatorBase visualizator;

        public void Awake()
        {
            rulerEditor.RulerData = ruler;
            rulerEditor.EditStrategy = editStrategy;
        }
    }
}
