/*
 * Exposes the running SketchUPClient singleton through a static Instance property.
 */
using ralveto;
using vimexp;

using DorviLin;

using vim;
using amazon.lib;

namespace Evvirel
{
    public class MarkersApp
    {
        public static SketchUPClient Instance { get { return Evvirel.SketchUPClient.Instance; } }
    }
}
