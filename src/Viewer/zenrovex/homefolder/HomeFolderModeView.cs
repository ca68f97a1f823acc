/*
 * Shows one button row per home folder item, built from a prefab and destroyed again for every new
 * listing, and keeps the selected row as an index into rows. Clicks, a quick second click, Enter,
 * Up, Down, and the history keys and buttons become the view's events; nothing is opened here.
 * Visibility is the canvas's enabled flag, which also serves as the consumer's IsActive.
 * ShowItems, ShowEmpty and Hide each start with Clear, so only the latest listing exists.
 */
using System;
using aux;
using System.Collections.Generic;
using input2;
using UnityEngine;
using UnityEngine.UI;

namespace zenrovex.homefolder
{
	/// <summary>
	/// The home folder: one row per service shortcut (click selects, double click or Enter opens),
	/// history buttons and refresh. It raises the user's requests as events for HomeFolderMode.
	/// </summary>
	public class HomeFolderModeView : MonoBehaviour, IToggleConsumer
	{
		[SerializeField] Canvas canvas;
		[SerializeField] Button refreshBtn;
		[SerializeField] Button backNavButton;
		[SerializeField] Button forwardNavButton;
		[SerializeField] Transform itemsParent;
		[SerializeField] Button itemPrefab;
		[SerializeField] ZText noItemsLabel;

		public event Action<IHomeFolderItemModel> OnOpenItemRequested;
		public event Action OnRefreshRequested;
		public event Action OnHistoryGoBackRequested;
		public event Action OnHistoryGoForwardRequested;

		/// <summary>
		/// Rows in display order; a row's position here is the index that selectedIndex and the
		/// click handlers use.
		/// </summary>
		readonly List<KeyValuePair<IHomeFolderItemModel, Button>> rows = new List<KeyValuePair<IHomeFolderItemModel, Button>>();
		int selectedIndex = -1;
		/// <summary>
		/// Created in Start; Consume and Fill check for null, so calls made before Start skip them.
		/// </summary>
		BrowserKeysConsumer browserConsumer;
		List<TriggerData> triggers;

		void Start()
		{
			refreshBtn.onClick.AddListener(() => OnRefreshRequested?.Invoke());
			backNavButton.onClick.AddListener(() => OnHistoryGoBackRequested?.Invoke());
			forwardNavButton.onClick.AddListener(() => OnHistoryGoForwardRequested?.Invoke());

			browserConsumer = new BrowserKeysConsumer(BrowserKeysConsumer.Keys.AltArrows);
			browserConsumer.HandleBack += () => OnHistoryGoBackRequested?.Invoke();
			browserConsumer.HandleForward += () => OnHistoryGoForwardRequested?.Invoke();
			// Up and Down go through Select, which clamps. Down on the last row stays there, Down
			// with nothing selected picks the first row, and Up on the first row clears the
			// selection.
			triggers = new List<TriggerData>
			{
				new TriggerData("Enter - Open Home Folder Item", OpenSelected, () => selectedIndex >= 0, new HotKeyConfig(KeyCode.Return)),
				new TriggerData("Down - Next Home Folder Item", () => Select(selectedIndex + 1), new HotKeyConfig(KeyCode.DownArrow)),
				new TriggerData("Up - Previous Home Folder Item", () => Select(selectedIndex - 1), new HotKeyConfig(KeyCode.UpArrow)),
			};
		}

		public void ShowItems(List<IHomeFolderItemModel> items, IHomeFolderItemModel itemToSelect)
		{
			Clear();
			foreach (var item in items)
			{
				var row = Instantiate(itemPrefab, itemsParent);
				// Activated explicitly, since the copy starts with the prefab's active state.
				row.gameObject.SetActive(true);
				var label = row.GetComponentInChildren<ZText>();
				if (label != null)
					label.text = item.Title;
				// Taken before the row is added, so it equals the row's position in rows.
				var index = rows.Count;
				// Kept per row and started at float.MinValue, so a first click never counts as a
				// double click. Example: clicks at 10.0 s and 10.3 s select and then open; a
				// further click at 10.7 s only selects again.
				float lastClick = float.MinValue;
				row.onClick.AddListener(() =>
				{
					// A second click within half a second opens.
					if (selectedIndex == index && Time.unscaledTime - lastClick < 0.5f)
						OpenSelected();
					else
						Select(index);
					lastClick = Time.unscaledTime;
				});
				rows.Add(new KeyValuePair<IHomeFolderItemModel, Button>(item, row));
			}
			// FindIndex gives -1 when the item is not among the rows, which leaves nothing
			// selected.
			Select(itemToSelect != null ? rows.FindIndex(r => r.Key == itemToSelect) : -1);
			SetVisible(true);
		}

		public void ShowEmpty()
		{
			Clear();
			noItemsLabel.gameObject.SetActive(true);
			noItemsLabel.text = UserText.NoItems;
			SetVisible(true);
		}

		public void Hide()
		{
			Clear();
			SetVisible(false);
		}

		public void SetNavHistoryAvailability(bool canGoBack, bool canGoForward)
		{
			backNavButton.interactable = canGoBack;
			forwardNavButton.interactable = canGoForward;
		}

		void Select(int index)
		{
			if (rows.Count == 0)
			{
				selectedIndex = -1;
				return;
			}
			selectedIndex = index < 0 ? -1 : Mathf.Min(index, rows.Count - 1);
			// Button.Select makes the row the UI's selected object, so it shows as selected.
			if (selectedIndex >= 0)
				rows[selectedIndex].Value.Select();
		}

		void OpenSelected()
		{
			if (selectedIndex >= 0 && selectedIndex < rows.Count)
				OnOpenItemRequested?.Invoke(rows[selectedIndex].Key);
		}

		/// <summary>
		/// Destroy removes the row objects at the end of the frame, while the list, the selection
		/// and the empty label are reset at once.
		/// </summary>
		void Clear()
		{
			foreach (var row in rows)
				Destroy(row.Value.gameObject);
			rows.Clear();
			selectedIndex = -1;
			noItemsLabel.gameObject.SetActive(false);
		}

		void SetVisible(bool value)
		{
			canvas.enabled = value;
		}

		/// <summary>
		/// Reports the view as active exactly while its canvas is shown.
		/// </summary>
		bool IToggleConsumer.IsActive => canvas.enabled;

		void IConsumer.Consume(IReusableData inputData)
		{
			// The browser history keys are handled before the Enter, Up and Down triggers.
			browserConsumer?.Consume(inputData);
			if (triggers != null)
				Strategy.Consume(inputData, triggers);
		}

		void IConsumer.Fill(Input2Log log)
		{
			log.Add("Home Folder Mode View");
			browserConsumer?.Fill(log);
			if (triggers != null)
				TriggerData.Fill(log, triggers, true);
		}
	}
}
