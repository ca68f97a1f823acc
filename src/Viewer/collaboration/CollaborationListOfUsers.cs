/*
 * Lists the other users in the network client's current room as rows built from a prefab, each
 * titled with the user's display name. While the panel is visible, Update polls every frame and
 * builds a key from user ids and names. Rows are destroyed and rebuilt only when that key changes
 * or when the panel is shown. Closing is only signalled through the Closed event, raised by the
 * close button or Escape, and the panel does not hide itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib.Notifier;
using iGUI;
using input2;
using ui.common;
using ui.screens;
using UnityEngine;

namespace collaboration
{
    /// <summary>
    /// The side panel window (camera sharing) listing the other users who have the project open in the
    /// notification room, one row per user (full name or e-mail), ordered by name. The list is rebuilt
    /// when the room's users change while the window is shown; Escape closes it.
    /// </summary>
    public class CollaborationListOfUsers : MonoBehaviour, IPanelChild, IToggleConsumer
    {
        [SerializeField] private iGUIContainer listHolder = null;
        [SerializeField] private Element rowPrefab = null;
        [SerializeField] private Element emptyLabel = null;
        [SerializeField] private Element closeButton = null;
        [SerializeField] private float rowHeight = 32f;

        private readonly List<Element> rows = new List<Element>();
        private string shownKey;
        private iGUIElement holder;

        public event Action Closed;

        private iGUIElement Holder
        {
            get
            {
                if (holder == null)
                    holder = GetComponent<iGUIElement>();
                return holder;
            }
        }

        private void Awake()
        {
            if (closeButton != null)
                closeButton.clickCallback += FireClosed;
        }

        public bool Visible
        {
            // Visibility uses the iGUIElement's enabled flag when the object has one, otherwise
            // the GameObject's active state, and the setter follows the same choice.
            get { return Holder != null ? Holder.enabled : gameObject.activeSelf; }
            set
            {
                if (Holder != null)
                    Holder.setEnabled(value);
                else
                    gameObject.SetActive(value);
                // Showing forces a rebuild, so the list is current even when the key matches the
                // one last shown.
                if (value)
                    Refresh(true);
            }
        }

        public Transform Parent
        {
            get { return transform.parent; }
            set { transform.SetParent(value, false); }
        }

        public void Hide() { Visible = false; }
        public void Minimize() { }
        public void Open() { Visible = true; }

        /// <summary>
        /// FireClosed does not hide the panel, so listeners of Closed decide what happens next.
        /// </summary>
        public void FireClosed()
        {
            if (Closed != null)
                Closed();
        }

        /// <summary>The other users in the room (not the local one), by display name.</summary>
        public static List<NetworkUser> RoomUsers()
        {
            var client = NetworkBaseClient.Instance;
            var room = client != null ? client.CurrentEvvirelRoom : null;
            if (room == null)
                return new List<NetworkUser>();
            // Null entries and the local user are dropped, then users are sorted by display name
            // ignoring case in the current culture, so "alice" comes before "Bob".
            return room.Users.Values.Where(u => u != null && !u.IsLocal).OrderBy(DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        public static string DisplayName(NetworkUser user)
        {
            // Empty or null name parts are skipped: FirstName "Ann" with a null LastName gives
            // "Ann". When both are empty, the e-mail is used, or an empty string if that is null
            // too.
            string name = (string.Join(" ", new[] { user.FirstName, user.LastName }.Where(s => !string.IsNullOrEmpty(s)).ToArray())).Trim();
            return name.Length > 0 ? name : user.EMail ?? string.Empty;
        }

        private void Update()
        {
            // Polling each frame relies on Refresh's key check, so rows are recreated only when
            // the room's users actually change.
            if (Visible)
                Refresh(false);
        }

        private void Refresh(bool force)
        {
            var users = RoomUsers();
            // For example, two users give "7|Ann\n9|Bob", so a join, a leave or a rename changes
            // the key.
            string key = string.Join("\n", users.Select(u => u.UserId + "|" + DisplayName(u)).ToArray());
            if (!force && key == shownKey)
                return;
            shownKey = key;

            foreach (var row in rows)
                if (row != null)
                    Destroy(row.gameObject);
            rows.Clear();
            // The empty label is set before the holder and prefab check, so it still toggles when
            // no rows can be built.
            if (emptyLabel != null)
                emptyLabel.setEnabled(users.Count == 0);
            if (listHolder == null || rowPrefab == null)
                return;
            for (int i = 0; i < users.Count; i++)
            {
                var row = Instantiate(rowPrefab.gameObject, listHolder.transform).GetComponent<Element>();
                row.gameObject.SetActive(true);
                row.Title = DisplayName(users[i]);
                // Rows are stacked vertically, so with the default height of 32 the third row sits
                // at y = 64.
                row.setPosition(new Vector2(0f, i * rowHeight));
                rows.Add(row);
            }
        }

        #region IToggleConsumer

        public bool IsActive { get { return Visible; } }

        public void Consume(IReusableData inputData)
        {
            // Escape only raises Closed, and IsActive ties this input handling to the panel's
            // visibility.
            if (inputData.ConsumeKeyDown(KeyCode.Escape))
                FireClosed();
        }

        public void Fill(Input2Log log)
        {
            log.Add("CollaborationListOfUsers visible: " + Visible);
        }

        #endregion
    }
}
