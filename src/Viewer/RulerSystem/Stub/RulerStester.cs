/*
 * Test component that animates a ruler every frame: the first end circles the origin with radius 5
 * in the XY plane, the second stays at the origin, and the line colour cycles.
 */
using RulerSystem.Visualization;
using UnityEngine;

namespace RulerSystem.Stub
{
    public class RulerStester : MonoBehaviour
    {
        [SerializeField]
        private RulerBase _ruler;
        [SerializeField]
        private RulerLineVisualizator _rulerLineVisualizator;
        [SerializeField]
        private RulerEndpointStrategy _rulerEndingStrategy;
        public bool firstNoEnd;
        public bool secondNoEnd;
        private const float SizeMag = 5f;

        private void Awake()
        {
        }

        private void Update()
        {
            // At Time.time 0 the first end is at (0,5,0) and the colour is (0,1,1).
            var p1 = new Vector3( Mathf.Sin( Time.time ), Mathf.Cos( Time.time ), 0 ) * SizeMag;
            var X = Mathf.Sin( Time.time );
            var Y = Mathf.Cos( Time.time );

            _ruler.FirstEndpoint = new RulerEndpoint( p1, firstNoEnd, true, null );
            _ruler.SecondEndpoint = new RulerEndpoint( Vector3.zero, secondNoEnd, true, null );
            _rulerLineVisualizator.RuleColor = new Color( X, Y, 1 );
        }
    }
}
