using iGUI;
using UnityEngine;

namespace ui.common
{
    /// <summary>
    /// Plays its textures one after another on the iGUI image it sits on (a progress indicator), at
    /// framesPerSecond, looping; a derived animation picks the frame another way (Index).
    /// </summary>
    public class TextureAnimation : MonoBehaviour
    {
        [SerializeField]
        protected float framesPerSecond = 10f;
        [SerializeField]
        protected Texture2D[] textures = new Texture2D[0];

        private iGUIImage image;
        private bool playing;

        protected virtual void Start()
        {
            image = GetComponent<iGUIImage>();
        }

        /// <summary>The frame shown now.</summary>
        protected virtual int Index
        {
            get { return Mathf.FloorToInt(Time.time * framesPerSecond) % textures.Length; }
        }

        public void Play()
        {
            playing = true;
        }

        public void Stop()
        {
            playing = false;
        }

        private void Update()
        {
            if (!playing || textures == null || textures.Length == 0)
                return;
            if (image == null)
                image = GetComponent<iGUIImage>();
            if (image != null)
                image.setImage(textures[Index]);
        }
    }
}
