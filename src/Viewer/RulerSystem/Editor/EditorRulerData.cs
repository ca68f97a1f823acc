/*
 * Serialized bundle of the pieces one editable ruler is made of: its two endpoint handle objects,
 * the ruler model and its visualizator, exposed read-only to the editor and the edit strategies.
 */
using RulerSystem.Visualization;
using UnityEngine;

namespace RulerSystem.Editor
{
    public sealed class EditorRulerData : MonoBehaviour
    {
        /// <summary>
        /// The handle objects are matched by reference in GetSelectPointType to decide which
        /// endpoint a drag grabs.
        /// </summary>
        public GameObject FirstPointObject
        {
            get
            {
                return _firstPointObject;
            }
        }

        public GameObject SecondPointObject
        {
            get
            {
                return _secondPointObject;
            }
        }

        public RulerBase Ruler
        {
            get
            {
                return _ruler;
            }
        }

        public RulerVisualizatorBase RulerVisualizator
        {
            get
            {
                return _rulerVisualizator;
            }
        }

        [SerializeField]
        private GameObject _firstPointObject;
        [SerializeField]
        private GameObject _secondPointObject;
        [SerializeField]
        private RulerBase _ruler;
        [SerializeField]
        private RulerVisualizatorBase _rulerVisualizator;
    }
}
