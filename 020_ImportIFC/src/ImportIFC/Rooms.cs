using amazon;
using amazon.lib;
using vdb;
using vim;
using ralveto;
using vimd;
using v3d;
using vizCommon;
using vComposite;
using Evvirel;

namespace ImportIFC
{
    /// <summary>
    /// Holds no state or behaviour yet.
    /// </summary>
    class Rooms
    {
        public Rooms() { }
    }
}
