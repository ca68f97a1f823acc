using System.Collections.Generic;
using UnityEngine;

namespace stamps_optimization_3d
{
    /// <summary>
    /// The parent of the stamps drawn in 3D: makes them from one prefab, on the issues' layer, and
    /// keeps them together so they can be shown or hidden at once.
    /// </summary>
    public class SceneStamps : MonoBehaviour
    {
        [SerializeField] private SceneStampGO stampPrefab;

        private readonly List<SceneStampGO> stamps = new List<SceneStampGO>();

        public IList<SceneStampGO> Stamps
        {
            get
            {
                stamps.RemoveAll(s => s == null);
                return stamps;
            }
        }

        public SceneStampGO CreateStamp()
        {
            var stamp = Instantiate(stampPrefab, transform);
            stamp.gameObject.layer = gameObject.layer;
            stamps.Add(stamp);
            return stamp;
        }

        public void SetVisible(bool visible)
        {
            gameObject.SetActive(visible);
        }
    }
}
