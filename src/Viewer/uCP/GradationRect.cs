using UnityEngine;
using UnityEngine.UI;

namespace uCP
{
    /// <summary>
    /// The gradient behind a colour slider: from black (or transparent, for alpha) to the colour it
    /// shows. The end colour is kept and tints the gradient image.
    /// </summary>
    public class GradationRect : MonoBehaviour
    {
        [SerializeField] Image gradient;

        Color color = Color.white;

        public Color Color
        {
            get { return color; }
            set
            {
                color = value;
                if (gradient != null)
                    gradient.color = value;
            }
        }
    }
}
