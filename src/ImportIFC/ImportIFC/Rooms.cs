/*
 * Declares an empty Rooms class with only a parameterless constructor.
 */
using amazon;
using amazon.lib;
using vim;
using ralveto;
using Evvirel;

namespace ImportIFC
{
    class Rooms
    {
        public Rooms() { }
    }
}
