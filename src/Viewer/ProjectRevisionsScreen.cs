/*
 * Show opens the window with an empty list and asks the server for the loaded project's revisions.
 * The answer is turned into RevisionItem rows, and the row for the project's current revision is
 * preselected. requestId ties each answer to the Show that asked for it, so Hide or a later Show
 * makes older answers be ignored. RefreshButtons runs on every change of selection and after each
 * load. HandleMakeCurrent hands the picked revision's number and version to ProjectOpener.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using aux;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The revisions of the loaded cloud project (number, author, date, notes), newest first; the
/// picked one can be made the current revision (ProjectOpener.MakeCurrent), which closes the window.
/// </summary>
public class ProjectRevisionsScreen : MonoBehaviour
{
    /// <summary>One revision as the list shows it.</summary>
    public sealed class RevisionItem : IGotName
    {
        public readonly int number;
        public readonly string version;
        readonly string text;

        public RevisionItem(int number, string author, DateTime created, string notes, string version)
        {
            this.number = number;
            this.version = version;
            // DateTime.MinValue means no date, and it leaves the date column empty.
            var date = created == DateTime.MinValue ? string.Empty : created.ToLocalTime().ToString("g");
            // Trim drops the spaces left by empty trailing fields. For example, number 3, author
            // "A", no date and no notes gives "#3  A    ", which is trimmed to "#3  A".
            text = string.Format("#{0}  {1}  {2}  {3}", number, author, date, notes).Trim();
        }

        public string nameStr
        {
            get { return text; }
        }
    }

    [SerializeField] GameObject window;
    [SerializeField] RevisionsList list;
    [SerializeField] Button makeCurrentButton;
    [SerializeField] Button closeButton;
    [SerializeField] Text messageText;
    [SerializeField] int maxVisibleRows = 10;

    int requestId;

    public bool IsVisible
    {
        get { return window != null && window.activeSelf; }
    }

    void Awake()
    {
        // Awake wires the listeners once, so the button and selection handlers work from the first
        // Show on.
        makeCurrentButton.onClick.AddListener(HandleMakeCurrent);
        closeButton.onClick.AddListener(Hide);
        list.OnUserSelectedItem += RefreshButtons;
    }

    /// <summary>Opens the window for the loaded project and asks the server for its revisions.</summary>
    public void Show()
    {
        var project = LoadedProject.Instance;
        if (project == null)
        {
            return;
        }
        window.SetActive(true);
        // The list is cleared before the request, so rows from an earlier project or request are
        // not shown while loading.
        list.Refresh(new List<RevisionItem>(), maxVisibleRows);
        SetMessage(UserText.GetLocalizedString("Loading..."));
        RefreshButtons();
        // The id is captured by the callback below. Hide and each later Show increment requestId,
        // so a late answer no longer matches it and is dropped.
        int id = ++requestId;
        amazon.lib.RevisionControl.Prj4_RequestListRevisions(project.GetProjectReference().BucketName, (res, revisions) =>
        {
            // An answer that arrives after the window was hidden is also dropped, even if no newer
            // request was made.
            if (id != requestId || !IsVisible)
            {
                return;
            }
            if (!res.IsOk || revisions == null)
            {
                SetMessage(string.Format("{0}: {1}", UserText.UnknownError, res.info));
                return;
            }
            var items = revisions.OrderByDescending(r => r.number)
                .Select(r => new RevisionItem(r.number, r.author, r.created, r.notes, r.project_version)).ToList();
            // The revision the project is at now is picked first.
            int current;
            // A missing or non-numeric revision leaves current at 0. In that case no row matches
            // and nothing is preselected by number.
            int.TryParse(project.Params != null ? project.Params.revision : null, out current);
            list.Refresh(items, maxVisibleRows, items.FindIndex(x => x.number == current));
            SetMessage(items.Count == 0 ? UserText.GetLocalizedString("The project has no revisions") : string.Empty);
            RefreshButtons();
        });
    }

    public void Hide()
    {
        // Incrementing here invalidates any request still in flight, so its callback does not
        // refill a closed window.
        requestId++;
        window.SetActive(false);
    }

    void RefreshButtons()
    {
        var project = LoadedProject.Instance;
        var selected = list.SelectedItem;
        int current;
        // This parses current the same way Show does, so both agree on which revision counts as
        // current.
        int.TryParse(project != null && project.Params != null ? project.Params.revision : null, out current);
        // The button stays disabled when nothing is selected or when the selected revision is
        // already the current one.
        makeCurrentButton.interactable = project != null && selected != null && selected.number != current;
    }

    void HandleMakeCurrent()
    {
        var project = LoadedProject.Instance;
        var selected = list.SelectedItem;
        if (project == null || selected == null)
        {
            return;
        }
        // The window closes only when MakeCurrent accepts the request. Otherwise it stays open
        // with a message, and the selection is kept.
        if (ProjectOpener.Instance.MakeCurrent(project.GetProjectReference(), project.Title, selected.number, selected.version))
        {
            Hide();
        }
        else
        {
            SetMessage(UserText.GetLocalizedString("This revision cannot be made current now"));
        }
    }

    void SetMessage(string text)
    {
        if (messageText != null)
        {
            messageText.text = text ?? string.Empty;
        }
    }
}

/// <summary>The single-choice list of project revisions.</summary>
public class RevisionsList : OneSelectToggleList5<ProjectRevisionsScreen.RevisionItem>
{
}
