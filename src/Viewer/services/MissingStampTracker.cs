/*
 * Tracks the stamp abbreviations that markers use but that no stamp defines, exposed as Abbrs and
 * announced through OnUpdated. existingAbbrs mirrors the abbreviations of the defined stamps, and
 * a marker adds its abbreviation to Abbrs only if that abbreviation is not defined. The
 * constructor subscribes to project load, unload, marker addition and stamp changes. Everything is
 * rebuilt on load and cleared on unload unless the app is quitting.
 */
using System.Collections.Generic;
using ralveto;
using vim;
using aux;
using System;
using System.Linq;

namespace services
{
    public class MissingStampTracker
    {
        public event Action OnUpdated;
        public HashSet<string> Abbrs { get; private set; }
        private HashSet<string> existingAbbrs;

        public MissingStampTracker()
        {
            ProjectOpener.Instance.AfterLoad += HandleProjectFullyLoaded;
            LoadedProject.OnProjectWillUnloaded += HandleProjectUnloading;
            Markers2.Instance.OnMarkersAdded += HandleMarkersAdded;
            Stamps.Instance.OnChanged += HandleStampsChanged;
            Abbrs = new HashSet<string>();
            existingAbbrs = new HashSet<string>();
        }

        private void Initialize()
        {
            // Stamps are read first so existingAbbrs is current before the markers are checked
            // against it.
            RefreshDataFromStamps();
            var markers = Markers2.Instance.markers;
            AddDataFromMarkers(markers);
            OnUpdated?.Invoke();
        }

        private void AddDataFromMarkers(List<MarkerComponent> markers)
        {
            foreach (var marker in markers)
            {
                // Only stamp markers count; an abbreviation that is already defined is skipped,
                // and repeats collapse in the set.
                if (StampsHelper.IsStamp(marker.data) && !existingAbbrs.Contains(marker.data.StampAbbr))
                {
                    Abbrs.Add(marker.data.StampAbbr);
                }
            }
        }

        private void RefreshDataFromStamps()
        {
            var allStamps = Stamps.Instance.GetStamps();
            // Example: with defined {A, B} and stamps that now define only A, the union adds A and
            // B to Abbrs and the loop removes A, leaving B in Abbrs and only A in existingAbbrs.
            Abbrs.UnionWith(existingAbbrs);
            existingAbbrs.Clear();
            foreach (var stamp in allStamps)
            {
                var currentAbbr = stamp.ABR;
                Abbrs.Remove(currentAbbr);
                existingAbbrs.Add(currentAbbr);
            }
        }

        private void HandleProjectFullyLoaded(Project project, bool willLoad3d)
        {
            Initialize();
        }

        private void HandleProjectUnloading(Project project, bool isOnAppQuit)
        {
            if (!isOnAppQuit)
            {
                Clear();
            }
        }

        private void HandleMarkersAdded(List<MarkerComponent> markers)
        {
            AddDataFromMarkers(markers);
            OnUpdated?.Invoke();
        }

        private void HandleStampsChanged()
        {
            RefreshDataFromStamps();
            OnUpdated?.Invoke();
        }

        private void Clear()
        {
            // Both sets are emptied so the next load starts from nothing, and listeners are told.
            Abbrs.Clear();
            existingAbbrs.Clear();
            OnUpdated?.Invoke();
        }
    }
}
