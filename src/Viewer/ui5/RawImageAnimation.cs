using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    /// <summary>A busy indicator: while playing, its image is shown and turns at a steady speed; stopped, it is hidden.</summary>
    [RequireComponent(typeof(RawImage))]
    public class RawImageAnimation : MonoBehaviour
    {
        [SerializeField]
        private float degreesPerSecond = 360f;

        public bool IsPlaying { get; private set; }

        public void Play()
        {
            IsPlaying = true;
            GetComponent<RawImage>().enabled = true;
        }

        public void Stop()
        {
            IsPlaying = false;
            GetComponent<RawImage>().enabled = false;
            transform.localRotation = Quaternion.identity;
        }

        void Update()
        {
            if (IsPlaying)
                transform.Rotate(0f, 0f, -degreesPerSecond * Time.deltaTime);
        }
    }
}
