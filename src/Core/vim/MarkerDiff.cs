/*
 * Pairs a previous and a new Marker with a Marker.Field value; all three setters are private.
 */
namespace vim {
    public class MarkerDiff {
        public Marker.Field Fields { get; private set;}

        public Marker Prev { get; private set;}
        public Marker New { get; private set;}
    }
}
