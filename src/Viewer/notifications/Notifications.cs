using System;
using aux;
using System.Collections.Generic;
using documents;
using UnityEngine;

namespace notifications
{
	/// <summary>A short message shown for a while in the notification area, with an optional action on click.</summary>
	public class NotificationModel
	{
		public string Text { get; }
		public Action OnClick { get; }
		public DateTime Created { get; }

		public NotificationModel(string text, Action onClick = null)
		{
			Text = text;
			OnClick = onClick;
			Created = DateTime.Now;
		}
	}

	/// <summary>Makes the notifications of the viewer's events.</summary>
	public class NotificationBuilder : MonoBehaviour
	{
		/// <summary>"Viewpoint X created".</summary>
		public NotificationModel BuildNewViewPointNotification(DocumentNode viewpoint)
		{
			var title = viewpoint != null ? viewpoint.Title : string.Empty;
			return new NotificationModel(string.Format(UserText.GetLocalizedString("Viewpoint \"{0}\" created"), title));
		}
	}

	/// <summary>
	/// Shows notifications one after another, each for showTime seconds (a click runs its action
	/// and dismisses it).
	/// </summary>
	public class NotificationViewer : MonoBehaviour
	{
		[SerializeField] Canvas canvas;
		[SerializeField] ZText label;
		[SerializeField] UnityEngine.UI.Button button;
		[SerializeField] float showTime = 3f;

		readonly Queue<NotificationModel> queue = new Queue<NotificationModel>();
		NotificationModel current;
		float shownAt;

		public NotificationModel Current => current;
		public int Pending => queue.Count;

		void Awake()
		{
			if (button != null)
				button.onClick.AddListener(HandleClick);
			canvas.enabled = false;
		}

		public void AddNotification(NotificationModel notification)
		{
			if (notification == null)
				return;
			queue.Enqueue(notification);
			if (current == null)
				ShowNext();
		}

		void Update()
		{
			if (current != null && Time.unscaledTime - shownAt >= showTime)
				ShowNext();
		}

		void HandleClick()
		{
			var action = current != null ? current.OnClick : null;
			ShowNext();
			action?.Invoke();
		}

		void ShowNext()
		{
			current = queue.Count > 0 ? queue.Dequeue() : null;
			canvas.enabled = current != null;
			if (current != null)
			{
				label.text = current.Text;
				shownAt = Time.unscaledTime;
			}
		}
	}
}
