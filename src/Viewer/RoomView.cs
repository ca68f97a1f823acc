/*
 * Pooled label for one room: Repaint sets the text, font size and anchored position and records
 * the rendered frame count, which the presenter compares to release views that were not drawn this
 * frame.
 */
using UnityEngine;
using UnityEngine.UI;
using aux;

[RequireComponent(typeof(RectTransform))]
public sealed class RoomView : MonoBehaviour
{
	[SerializeField]
	private Text titleElement;

	public int Id { get; private set; }

	public int WasRenderedInFrame { get; private set; }

	private string UnityObjectName
	{
		get
		{
			return base.name;
		}
		set
		{
			// The object name carries the id padded to three digits, such as "007: Lobby".
			base.name = $"{Id:000}: {value}";
		}
	}

	public void Repaint(int id, Vector2 position, string title, int fontSize)
	{
		Id = id;
		titleElement.text = title;
		titleElement.fontSize = fontSize;
		(base.transform as RectTransform).anchoredPosition = position;
		UnityObjectName = title;
		WasRenderedInFrame = Time.renderedFrameCount;
	}

	public void Release()
	{
		this.Recycle(true);
		UnityObjectName = "Room view pool object";
	}
}
