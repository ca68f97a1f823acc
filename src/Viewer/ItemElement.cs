/*
 * Drives one selectable scene-object row in a list. Initialize binds the row to a scene object and
 * its loaded properties, and sets both toggle buttons to selected or unselected. Clicking the
 * title or info button selects the row, raises OnTeleport and then OnSelected; the info button
 * also opens the tooltip for the object. Select and Unselect only change the button states, and
 * Select also raises OnSelected.
 */
using System;
using System.Collections.Generic;
using aux;
using iGUI;
using layers;
using UnityEngine;
using vim;


[RequireComponent(typeof(iGUIElement))]
	public class ItemElement : CategoryElement
	{
		public ItemElement()
		{
		}

		public ui.common.ToggleButton infoButton;
		public ui.common.ToggleButton titleButton;
		public ui.text.MultilineField titleLabel;



		public System.Action<ItemElement> OnSelected = (a) => { };
		public System.Action<ItemElement> OnTeleport = (a) => { };

		private ui.common.StyleController[] styleControllers;
		public LayerState Model { get; set; }
		public SceneBuilder.Obj ObjectLink { get; private set; }
		public IList<EntryStringString> Descriptor { get; private set; }
		public bool IsRoom { get; private set; }

		public iGUI.iGUIPanel contentHolder;
		private Color defaultColor;
		private Color selectedColor;
		public Guid Id;

		private void Awake()
		{
			Holder = GetComponent<iGUIElement>();
			if (infoButton != null)
			{
				infoButton.clickCallback += OnShowInfoClick;
			}
			if (titleButton != null)
			{
				titleButton.clickCallback += OnTitleClick;
			}

			var currentStyleController = titleButton.GetComponent<ui.common.ToggleStyleController>();
			if (currentStyleController)
			{
				currentStyleController.ColorsChanged += OnColorsChanged;
			}
			// Cached once so Initialize can refresh every child style after it changes the button
			// states.
			styleControllers = GetComponentsInChildren<ui.common.StyleController>();
		}

		void OnColorsChanged(Color textColor, Color backgroundColor)
		{
			if (contentHolder)
			{
				contentHolder.backgroundColor = backgroundColor;
			}
		}

		private void OnDestroy()
		{
			if (infoButton != null)
			{
				infoButton.clickCallback -= OnShowInfoClick;
			}
			if (titleButton != null)
			{
				titleButton.clickCallback -= OnTitleClick;
			}
		}

		/// <summary>
		/// Returns before touching anything when objectLink is null, so the row keeps whatever it
		/// showed before. Both callbacks are reset to no-ops, so listeners must subscribe after
		/// each call. State 1 marks the buttons selected and 0 unselected.
		/// </summary>
		public void Initialize(SceneBuilder.Obj objectLink, Guid Id, string title, bool isRoom, bool isSelected)
		{
			if (objectLink == null)
			{
				return;
			}
			this.IsRoom = isRoom;
			this.Id = Id;
			ObjectLink = objectLink;
			Descriptor = SceneBuilder.Instance.Obj_LoadProperties(objectLink);

			Title = title;
			if (titleLabel != null)
			{
				titleLabel.Value = Title;
			}
			gameObject.name = $"item";
			IsLayer = false;
			int state = 0;
			if (isSelected == true)
			{
				state = 1;
			}
			titleButton.CurrentState = state;
			infoButton.CurrentState = state;
			OnSelected = (a) => { };
			OnTeleport = (a) => { };
			if (styleControllers != null)
			{
				foreach (var sc in styleControllers)
				{
					sc.RefreshStyle();
				}
			}
		}

		public void Select()
		{
			Select(false);
		}

		public void Unselect()
		{
			if (infoButton)
			{
				infoButton.CurrentState = 0;
			}

			if (titleButton != null)
			{
				titleButton.CurrentState = 0;
			}
		}

		private void Select(bool needToTeleport)
		{
			if (infoButton)
			{
				infoButton.CurrentState = 1;
			}

			if (titleButton)
			{
				titleButton.CurrentState = 1;
			}

			if (needToTeleport)
			{
				Teleport();
			}
			OnSelected(this);
		}


		/// <summary>
		/// Only room rows add a RoomSelect statistic, but every teleport still raises OnTeleport.
		/// </summary>
		private void Teleport()
		{
			if (IsRoom)
			{
				Statistics.AddStat(StatActionType.RoomSelect);
			}
			OnTeleport(this);
		}

		/// <summary>
		/// Closes an open tooltip before selecting, unlike the info button, which opens one for the
		/// object.
		/// </summary>
		private void OnTitleClick()
		{
			if (ToolTip.Instance.IsActive)
			{
				ToolTip.Instance.IsActive = false;
			}
			Select(true);
		}

		public void OnShowInfoClick()
		{
			Select(true);
			ToolTip.Instance.SetSceneObject(ObjectLink, 0, false);
		}
	}
