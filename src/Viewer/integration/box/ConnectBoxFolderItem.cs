using System;
using UnityEngine;
using UnityEngine.UI;
using amazon.lib;
using ui.groups_list;
using ui6;

namespace integration.box
{
	/// <summary>A Box folder of the connect-folder dialog (a folder entry, or the open folder itself).</summary>
	public class ConnectBoxFolderItemModel
	{
		public Box.ItemShort Item { get; }

		public ConnectBoxFolderItemModel(Box.ItemShort item)
		{
			Item = item;
		}

		/// <summary>The folder with its entries when the model was made from a loaded folder; else null.</summary>
		public Box.Folder Folder => Item as Box.Folder;

		public string Title => Item != null ? Item.name : string.Empty;
	}

	/// <summary>A folder row of the connect-folder dialog: name, selection highlight; click and double click.</summary>
	public class ConnectBoxFolderItem : MonoBehaviour, IClickable, IDoubleClickable, IViewPrefab
	{
		[SerializeField] Button button;
		[SerializeField] ZText titleLabel;
		[SerializeField] GameObject selectedBg;
		[SerializeField] float rowHeight = 32f;
		[SerializeField] float doubleClickTime = 0.4f;

		public event Action OnClick;
		public event Action OnDoubleClick;

		public float height => rowHeight;

		float lastClick = float.MinValue;

		void Awake()
		{
			button.onClick.AddListener(HandleClick);
		}

		void HandleClick()
		{
			OnClick?.Invoke();
			if (Time.unscaledTime - lastClick <= doubleClickTime)
			{
				lastClick = float.MinValue;
				OnDoubleClick?.Invoke();
			}
			else
				lastClick = Time.unscaledTime;
		}

		public void Refresh(string title, bool isSelected)
		{
			titleLabel.text = title;
			selectedBg.SetActive(isSelected);
		}

		public void SetPosition(float x, float y)
		{
			var rect = transform as RectTransform;
			if (rect != null)
				rect.anchoredPosition = new Vector2(x, y);
		}
	}

	/// <summary>Presents a folder row in the dialog's list; selecting it is reported by OnIsSelectedChanged.</summary>
	public class ConnectBoxFolderItemPresenter : ToggleablePresenter<ConnectBoxFolderItem, ConnectBoxFolderItemModel>, IToggleablePresenterInGroup
	{
		public event Action OnDoubleClick;
		public event Action OnIsSelectedChanged;

		public string groupId { get; set; } = string.Empty;
		public string orderInGroup => data.Title;
		public bool IsSelected { get; private set; }

		public ConnectBoxFolderItemPresenter(ConnectBoxFolderItemModel data, ConnectBoxFolderItem prefab) : base(data, prefab, prefab.height)
		{
		}

		public void Select(bool state)
		{
			if (IsSelected == state)
				return;
			IsSelected = state;
			RefreshView();
			OnIsSelectedChanged?.Invoke();
		}

		protected override void SubscribeForView()
		{
			base.SubscribeForView();
			View.OnDoubleClick += HandleDoubleClick;
		}

		protected override void UnsubscribeFromView()
		{
			base.UnsubscribeFromView();
			View.OnDoubleClick -= HandleDoubleClick;
		}

		void HandleDoubleClick()
		{
			OnDoubleClick?.Invoke();
		}

		protected override void RefreshView()
		{
			if (IsViewExist)
				View.Refresh(data.Title, IsSelected);
		}
	}
}
