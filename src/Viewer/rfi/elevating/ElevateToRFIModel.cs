/*
 * Drives the elevate-to-RFI popup through its steps. An access check gates searching, and a search
 * fills RFIs with presenters built from the prefab. Clicking a presenter toggles SelectedRFI, and
 * elevation sends the issue GUIDs together with that RFI. Each request sets its own in-flight
 * flag, and handlers wired in the constructor fold the three flags into IsBackgroundProcessActive.
 * Calls must come in this order, since searching needs IsAccessAllowed and elevation needs both
 * access and a selection. Every async callback checks released first, so Release may be called
 * while requests are still outstanding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using amazon.lib.MarkerWebAPI;
using aux;
using vim;

namespace rfi.elevating
{
    /// <summary>
    /// The state of elevating issues to a Procore RFI: first whether the user may (SendRightRequest),
    /// then a search of the project's RFIs, one picked, and the elevation request. Every change raises
    /// OnChanged. After Release, late answers are dropped.
    /// </summary>
    public class ElevateToRFIModel
    {
        /// <summary>
        /// Never null, because the constructor replaces a null list with an empty one; null entries
        /// inside it are skipped when GUIDs are collected.
        /// </summary>
        readonly List<Marker> issues;
        readonly RFIView prefab;
        readonly ralveto.ProjectReference project;
        /// <summary>
        /// Set only by Release and never cleared; every public entry point and every callback
        /// returns early once it is true.
        /// </summary>
        bool released;
        /// <summary>
        /// Stamped onto each search; a callback whose captured id differs belongs to a superseded
        /// search and is ignored. Example: searches 1 and 2 are sent, and answer 1 arrives after
        /// search 2 was sent, so 1 != 2 and it is dropped, leaving IsSearchRequestActive true until
        /// answer 2 arrives.
        /// </summary>
        int searchId;

        /// <summary>
        /// The model owns these presenters: SetRFIs and Release call Release on each one before
        /// clearing the list.
        /// </summary>
        public readonly List<RFIPresenter> RFIs = new List<RFIPresenter>();
        public RFIPresenter SelectedRFI { get; private set; }

        public readonly EventedProperty<bool> IsAccessAllowed = new EventedProperty<bool>(false);
        public readonly EventedProperty<bool> IsAccessRequestActive = new EventedProperty<bool>(false);
        public readonly EventedProperty<bool> IsSearchRequestActive = new EventedProperty<bool>(false);
        public readonly EventedProperty<bool> IsElevationRequestActive = new EventedProperty<bool>(false);
        public readonly EventedProperty<bool> IsBackgroundProcessActive = new EventedProperty<bool>(false);
        public readonly EventedProperty<bool> IsAnErrorOccured = new EventedProperty<bool>(false);
        public readonly EventedProperty<string> Message = new EventedProperty<string>(string.Empty);

        public event Action OnChanged;

        public ElevateToRFIModel(List<Marker> issues, RFIView prefab)
        {
            this.issues = issues ?? new List<Marker>();
            this.prefab = prefab;
            var loaded = LoadedProject.Instance;
            // Stays null when no project is loaded; SendRightRequest then shows the cloud-only
            // message, IsAccessAllowed stays false, and so search and elevation never pass their
            // guards.
            project = loaded != null ? loaded.GetProjectReference() : null;

            // Each handler ignores the new value and rereads all three flags, so any single change
            // recomputes the combined flag.
            IsAccessRequestActive.OnChanged += v => RefreshBackground();
            IsSearchRequestActive.OnChanged += v => RefreshBackground();
            IsElevationRequestActive.OnChanged += v => RefreshBackground();
        }

        void RefreshBackground()
        {
            // Example: access false, search true, elevation false gives true; it turns false only
            // once all three requests have finished.
            IsBackgroundProcessActive.Value = IsAccessRequestActive.Value || IsSearchRequestActive.Value || IsElevationRequestActive.Value;
        }

        void FireChanged()
        {
            OnChanged?.Invoke();
        }

        void SetMessage(string text, bool isError)
        {
            // Setting the flag before the text means the error flag already holds its new value
            // when Message changes.
            IsAnErrorOccured.Value = isError;
            // A null text becomes empty, so Message never holds null.
            Message.Value = text ?? string.Empty;
        }

        /// <summary>Asks whether the user may elevate issues of the project (the popup does so when shown).</summary>
        public void SendRightRequest()
        {
            // A call made while a check is outstanding is ignored, so at most one access request
            // is in flight.
            if (released || IsAccessRequestActive.Value)
            {
                return;
            }
            if (project == null || !project.IsCloudProject())
            {
                SetMessage(UserText.GetLocalizedString("RFIs are available for cloud projects only"), true);
                FireChanged();
                return;
            }
            IsAccessRequestActive.Value = true;
            SetMessage(UserText.GetLocalizedString("Checking access to RFIs..."), false);
            FireChanged();
            RfiApi.RequestAccess(project, (res, allowed) =>
            {
                if (released)
                {
                    return;
                }
                IsAccessRequestActive.Value = false;
                // Access is granted only when the call succeeded and the server said yes; a failed
                // call leaves it false, which blocks search and elevation.
                IsAccessAllowed.Value = res.IsOk && allowed;
                if (!res.IsOk)
                {
                    SetMessage(string.Format("{0}: {1}", UserText.UnknownError, res.info), true);
                }
                else if (!allowed)
                {
                    SetMessage(UserText.GetLocalizedString("You have no rights to elevate issues to RFIs"), true);
                }
                else
                {
                    SetMessage(UserText.GetLocalizedString("Search for an RFI to elevate the issue to"), false);
                }
                FireChanged();
            });
        }

        /// <summary>Searches the RFIs; an answer of an older search is dropped.</summary>
        public void SendSearchRequest(string text)
        {
            // Empty text is ignored. Searching is also refused during an elevation, so the list
            // and SelectedRFI cannot be replaced while the elevation that uses them is pending.
            if (released || !IsAccessAllowed.Value || IsElevationRequestActive.Value || string.IsNullOrEmpty(text))
            {
                return;
            }
            int id = ++searchId;
            IsSearchRequestActive.Value = true;
            FireChanged();
            RfiApi.RequestSearch(project, text, (res, list) =>
            {
                if (released || id != searchId)
                {
                    return;
                }
                IsSearchRequestActive.Value = false;
                // The list is replaced before the outcome is checked, so the old rows and the old
                // selection go in every case.
                SetRFIs(list);
                if (!res.IsOk)
                {
                    SetMessage(string.Format("{0}: {1}", UserText.UnknownError, res.info), true);
                }
                else if (list.Count == 0)
                {
                    SetMessage(UserText.GetLocalizedString("No RFIs found"), false);
                }
                else
                {
                    SetMessage(string.Empty, false);
                }
                FireChanged();
            });
        }

        /// <summary>
        /// Releases the old presenters and clears the selection, then builds one presenter per RFI
        /// and wires its click to Select. Each lambda captures that iteration's own presenter
        /// variable, so every row selects itself.
        /// </summary>
        void SetRFIs(List<Rfi> list)
        {
            foreach (var presenter in RFIs)
            {
                presenter.Release();
            }
            RFIs.Clear();
            SelectedRFI = null;
            foreach (var rfi in list)
            {
                var presenter = new RFIPresenter(rfi, prefab);
                presenter.OnClicked += () => Select(presenter);
                RFIs.Add(presenter);
            }
        }

        void Select(RFIPresenter presenter)
        {
            // Clicks are ignored while an elevation runs, so the RFI being sent cannot change.
            if (IsElevationRequestActive.Value)
            {
                return;
            }
            // The old mark is cleared first, so at most one presenter shows as selected.
            if (SelectedRFI != null)
            {
                SelectedRFI.IsSelected.Value = false;
            }
            // A second click on the selected RFI unselects it.
            SelectedRFI = SelectedRFI == presenter ? null : presenter;
            if (SelectedRFI != null)
            {
                SelectedRFI.IsSelected.Value = true;
            }
            FireChanged();
        }

        /// <summary>Elevates the issues to the selected RFI; onSuccess runs when the server accepted it.</summary>
        public void SendElevateRFIRequest(Action onSuccess)
        {
            if (released || SelectedRFI == null || IsElevationRequestActive.Value || !IsAccessAllowed.Value)
            {
                return;
            }
            IsElevationRequestActive.Value = true;
            // Rows are made passive for the length of the request and made active again in the
            // callback whatever the outcome.
            foreach (var presenter in RFIs)
            {
                presenter.IsPassive.Value = true;
            }
            FireChanged();
            // GUID strings come from the non-null issues only; if every entry is null the list is
            // empty and is still sent.
            var guids = issues.Where(x => x != null).Select(x => x.GUID.ToString()).ToList();
            RfiApi.RequestElevate(project, guids, SelectedRFI.RawData, null, res =>
            {
                if (released)
                {
                    return;
                }
                IsElevationRequestActive.Value = false;
                foreach (var presenter in RFIs)
                {
                    presenter.IsPassive.Value = false;
                }
                if (res.IsOk)
                {
                    SetMessage(string.Empty, false);
                    FireChanged();
                    // Runs after FireChanged, so listeners have already seen the cleared flags and
                    // message; it does not run on failure.
                    onSuccess?.Invoke();
                    return;
                }
                SetMessage(string.Format("{0}: {1}", UserText.UnknownError, res.info), true);
                FireChanged();
            });
        }

        public void Release()
        {
            // Set first so that callbacks arriving later do nothing; clearing OnChanged stops any
            // further notification to listeners.
            released = true;
            foreach (var presenter in RFIs)
            {
                presenter.Release();
            }
            RFIs.Clear();
            SelectedRFI = null;
            OnChanged = null;
        }
    }
}
