using System;
using UnityEngine;
using UnityEngine.UI;

namespace zenrovex.messageBox
{
	/// <summary>A message with an optional action button, embedded in a screen or shown as a popup.</summary>
	public interface IMessageComponent
	{
		void Init(MessageComponent.DisplayMode displayMode, float width, float maxHeight, Vector2 pivot);
		void Refresh(MessageComponent.MessageType type, string text, MessageComponent.ButtonConfig buttonConfig = null);
		void Hide();
	}

	/// <summary>
	/// Shows a message (icon by type, text up to maxHeight, wrapped at width) and, when configured, a
	/// button running the config's action.
	/// </summary>
	public class MessageComponent : MonoBehaviour, IMessageComponent
	{
		public enum DisplayMode
		{
			Embedded,
			Popup,
		}

		public enum MessageType
		{
			Info,
			Warning,
			Error,
		}

		/// <summary>The label and action of a message's button.</summary>
		public class ButtonConfig
		{
			public string Text { get; }
			public Action Action { get; }

			public ButtonConfig(string text, Action action)
			{
				Text = text;
				Action = action;
			}

			public void Invoke()
			{
				Action?.Invoke();
			}
		}

		[SerializeField] RectTransform rect;
		[SerializeField] ZText messageLabel;
		[SerializeField] LayoutElement messageLayout;
		[SerializeField] GameObject infoIcon;
		[SerializeField] GameObject warningIcon;
		[SerializeField] GameObject errorIcon;
		[SerializeField] Button actionButton;
		[SerializeField] ZText actionButtonLabel;
		[SerializeField] GameObject popupBackground;

		DisplayMode displayMode;
		ButtonConfig buttonConfig;

		public DisplayMode Mode => displayMode;
		public MessageType Type { get; private set; }
		public string Text => messageLabel != null ? messageLabel.text : null;

		void Awake()
		{
			// The listener is added once. It reads buttonConfig at click time, so each Refresh can
			// replace the action.
			if (actionButton != null)
				actionButton.onClick.AddListener(HandleActionClick);
		}

		public void Init(DisplayMode displayMode, float width, float maxHeight, Vector2 pivot)
		{
			this.displayMode = displayMode;
			// Falls back to this object's own RectTransform when rect is not assigned.
			var r = rect != null ? rect : transform as RectTransform;
			if (r != null)
			{
				r.pivot = pivot;
				// Only the width is set; the current height is kept.
				r.sizeDelta = new Vector2(width, r.sizeDelta.y);
			}
			if (messageLayout != null)
				messageLayout.preferredHeight = maxHeight;
			if (popupBackground != null)
				popupBackground.SetActive(displayMode == DisplayMode.Popup);
		}

		public void Refresh(MessageType type, string text, ButtonConfig buttonConfig = null)
		{
			Type = type;
			this.buttonConfig = buttonConfig;
			if (messageLabel != null)
				messageLabel.text = text;
			if (infoIcon != null)
				infoIcon.SetActive(type == MessageType.Info);
			if (warningIcon != null)
				warningIcon.SetActive(type == MessageType.Warning);
			if (errorIcon != null)
				errorIcon.SetActive(type == MessageType.Error);
			if (actionButton != null)
				actionButton.gameObject.SetActive(buttonConfig != null);
			if (actionButtonLabel != null)
				actionButtonLabel.text = buttonConfig != null ? buttonConfig.Text : string.Empty;
			gameObject.SetActive(true);
		}

		public void Hide()
		{
			// Dropping the config makes a click that arrives after hiding do nothing.
			buttonConfig = null;
			gameObject.SetActive(false);
		}

		void HandleActionClick()
		{
			buttonConfig?.Invoke();
		}
	}
}
