/*
 * Scene descriptor whose units are set to feet; GetScale returns the fixed factor 304.8.
 */
using vim.Vimexp2;
using vimexp;

namespace Evvirel
{
    public class SceneDesc : SceneDescriptor
    {
        public double m_scale = 1.0;
        public SceneDesc()
        {
            data.units = Units.FEET;
        }

        public static double GetScale()
        {
            return 304.8;
        }
    }
}
